using System;

namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyLinkTarget(string Page, Guid? Id);

/// <summary>
/// The links a person pastes into a book so the reader of the book can follow
/// from a printed sentence to the evidence behind it, inside Legacy.
///
/// A link names a place in Legacy; it is a plain address rather than a signed token,
/// and what it buys is stability: a book printed quickly still points at the right
/// thing after the work behind it has changed.
/// </summary>
public static class LegacyLinks
{
    public const string Scheme = "pelnevik-legacy";

    public const string Knot = "knot";
    public const string Thread = "thread";
    public const string People = "people";
    public const string Places = "places";
    public const string Expeditions = "expeditions";

    /// <summary>The address of a place in Legacy, or null for one that is not there.</summary>
    public static string? For(string? sitePage)
    {
        var target = Target(sitePage);
        // The id is written in the "D" form, hyphenated and lowercase, so one target always gives
        // the same address text.
        return target is null ? null : $"{Scheme}://{target.Page}" + (target.Id is { } id ? $"/{id:D}" : "");
    }

    /// <summary>Ours or not, and where it says to go.</summary>
    public static LegacyLinkTarget? Read(string? link)
    {
        // The length is capped before trimming, and Target caps the page part at 100 characters.
        if (string.IsNullOrWhiteSpace(link) || link.Length > 120) return null;
        var value = link.Trim();
        if (!value.StartsWith($"{Scheme}:", System.StringComparison.OrdinalIgnoreCase)) return null;
        return Target(value[(Scheme.Length + 1)..].TrimStart('/'));
    }

    private static LegacyLinkTarget? Target(string? page)
    {
        if (string.IsNullOrWhiteSpace(page) || page.Length > 100) return null;
        // A query, a fragment, a backslash or a space rejects the whole link rather than being cut
        // off.
        if (page.IndexOfAny(new[] { '?', '#', '\\', ' ' }) >= 0) return null;
        var parts = page.Trim('/').Split('/');
        var kind = parts[0].ToLowerInvariant();
        Guid? id = null;
        if (parts.Length == 2)
        {
            // An empty GUID is refused, so an id, when present, always names something.
            if (!System.Guid.TryParse(parts[1], out var given) || given == System.Guid.Empty) return null;
            id = given;
        }
        else if (parts.Length != 1)
        {
            return null;
        }
        // A knot link never carries an id and a thread link always needs one, while the list pages
        // take either form.
        return kind switch
        {
            Knot => id is { } ? null : new LegacyLinkTarget(Knot, null),
            Thread => id is { } ? new LegacyLinkTarget(Thread, id) : null,
            People or Places or Expeditions => new LegacyLinkTarget(kind, id),
            _ => null,
        };
    }
}
