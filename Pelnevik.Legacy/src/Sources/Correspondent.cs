using System;
using System.IO.Compression;

namespace Pelnevik.Legacy.Sources;

/// <summary>
/// A person the mail said the owner wrote to or was written to by, with how
/// many letters went each way and when the first and last of them were.
/// </summary>
public sealed record Correspondent(
    string Address,
    string Name,
    int    WroteToYou,
    int    YouWrote,
    DateTimeOffset First,
    DateTimeOffset Last)
{
    /// <summary>Letters in either direction.</summary>
    public int Letters => WroteToYou + YouWrote;
}
