/*
 * Immutable value record of a file's provider, name, content type, length, SHA-256 and
 * verification time.
 */
using System;

namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyLinkedFile(
    string Provider,
    string FileName,
    string ContentType,
    long Length,
    string Sha256,
    DateTimeOffset VerifiedAt);
