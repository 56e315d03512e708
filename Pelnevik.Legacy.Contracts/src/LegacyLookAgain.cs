/*
 * Bundles readings, each a source Guid with hash and reading text, with one reconstruction string.
 */
using System;
using System.Collections.Generic;

namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyReadingInput(
    Guid Source,
    string Hash,
    string Reading);

public sealed record LegacyLookAgain(
    IReadOnlyList<LegacyReadingInput> Readings,
    string Reconstruction);
