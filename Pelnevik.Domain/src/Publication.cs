using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pelnevik.Domain;

/// <summary>One expedition's book: the set of sections, each holding its entries, with the
/// expedition it describes and its closing totals.</summary>
public sealed record PublicationSnapshot(
    int Framework,
    PublicationIdentity Identity,
    IReadOnlyList<PublicationSection> Sections,
    PublicationStats Stats)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so ToJson output reads back
    /// through Read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    public static PublicationSnapshot? Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Malformed JSON yields null rather than throwing; other exceptions still propagate.
        try { return JsonSerializer.Deserialize<PublicationSnapshot>(json, Options); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Entry keys from every section, first occurrence kept, compared ordinal so keys differing
    /// only in case both stay.
    /// </summary>
    public IReadOnlyList<string> Keys() => Sections.SelectMany(s => s.Items).Select(i => i.Key).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>The lowercase hex SHA-256 digest of the given JSON.</summary>
    public static string Hash(string json) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();

    /// <summary>Why this snapshot cannot be honored for the expedition and number it was asked
    /// after; null when it can.</summary>
    public string? Problem(Guid expedition, int number)
    {
        // Only framework 1 is accepted.
        if (Framework != PublicationRules.Framework) return "bookshelf.example could not keep that book.";
        // All of these checks give the same message, so a caller cannot tell which one failed.
        if (Identity.ExpeditionId != expedition || Identity.Number != number || number < 0) return "bookshelf.example could not keep that book.";
        // Sections must match PublicationRules.Sections one for one, in the same order and with
        // the same keys; a reordered or renamed section fails even when the count matches.
        if (Sections.Count != PublicationRules.Sections.Count || Sections.Select(s => s.Key).Where((k, i) => k != PublicationRules.Sections[i].Key).Any()) return "bookshelf.example could not keep that book.";
        // Every entry needs a non-blank key and a kind listed in PublicationRules.Kinds.
        if (Sections.SelectMany(s => s.Items).Any(i => string.IsNullOrWhiteSpace(i.Key) || !PublicationRules.Kinds.Contains(i.Kind))) return "bookshelf.example could not keep that book.";
        return null;
    }
}

/// <summary>One section of one book: its key and the entries it holds.</summary>
public sealed record PublicationSection(string Key, IReadOnlyList<PublicationItem> Items);

/// <summary>One expedition and the journal's own words about it, with its founders, stewards
/// and contributors.</summary>
public sealed record PublicationIdentity(
    Guid ExpeditionId,
    int? ExpeditionNumber,
    string Title,
    string World,
    int Number,
    DateTimeOffset PublishedAt,
    IReadOnlyList<string> Founders,
    IReadOnlyList<string> Stewards,
    IReadOnlyList<string> Contributors);

/// <summary>The closing totals of one publication.</summary>
public sealed record PublicationStats(int Threads, int Sources, int Read, int Claims, int Citations, int Voices);

/// <summary>One section's own words: its number, key, title and purpose.</summary>
public sealed record PublicationSectionWords(int Number, string Key, string Title, string Purpose);
