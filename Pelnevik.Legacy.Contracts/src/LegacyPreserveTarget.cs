/*
 * Immutable record of an artifact Guid, URL, header map, key, SHA-256 string and Until time.
 */
using System;
using System.Collections.Generic;

namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyPreserveTarget(
    Guid Artifact,
    string Url,
    IReadOnlyDictionary<string, string> Headers,
    string Key,
    string Sha256,
    DateTimeOffset Until);
