using System;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>One of the earlier workings, what the user said back, to be ruled on.</summary>
public sealed record HelpReviewItem(Guid Journey, string Title, string Line)
{
    /// <summary>
    /// Reads back as the title, a colon, then the line, so a screen reader gives the working's name
    /// before what was said.
    /// </summary>
    public string Said => $"{Title}: {Line}";
}

/// <summary>One line of the charter, with its kind, number, term and points.</summary>
public sealed record CharterLine(
    string Kind,
    string Text,
    string? Label = null,
    string? Head = null,
    System.Collections.Generic.IReadOnlyList<string>? Points = null)
{
    /// <summary>
    /// The kinds a line may have; a line of any other kind is not matched by these names.
    /// </summary>
    public const string Title = "title";
    public const string Note = "note";
    public const string Motto = "motto";
    public const string Section = "section";
    public const string Subheading = "subheading";
    public const string Paragraph = "paragraph";
    public const string Rule = "rule";
    public const string Term = "term";

    /// <summary>The points, or none at all for a line that carries none.</summary>
    public System.Collections.Generic.IReadOnlyList<string> PointsOrNone => Points ?? System.Array.Empty<string>();

    /// <summary>The number, as it is read back, or nothing for a line that has none.</summary>
    public string NumberSaid => Label is null ? "" : Label + "  ";

    /// <summary>The term, as it is read back, or nothing for a line that has none.</summary>
    public string HeadSaid => Head is null ? "" : Head + ": ";

    /// <summary>Whether there are any points to read out.</summary>
    public bool HasPoints => Points is { Count: > 0 };
}
