/*
 * Holds many optional values in one immutable record, so a caller sets only the named arguments it
 * needs and every other field stays null, or false for the two flags.
 */
using System;
using System.Collections.Generic;

namespace Pelnevik.Legacy.Contracts;

/// <summary>
/// Record equality compares the list fields by reference, so two instances holding equal but
/// separate lists are not equal.
/// </summary>
public sealed record LegacyEdit(
    Guid? Thread = null, Guid? Person = null, Guid? Place = null, Guid? Question = null, Guid? New = null,
    string? Kind = null, string? Title = null, string? Body = null, string? When = null, string? Url = null,
    string? Name = null, string? Detail = null, bool Gone = false, string? Temperature = null,
    IReadOnlyList<string>? Worlds = null, IReadOnlyList<Guid>? People = null, IReadOnlyList<Guid>? Places = null,
    int? Year = null, LegacyPosition? Position = null, Guid? Lesson = null, IReadOnlyList<Guid>? Threads = null, int? Count = null,
    bool Anonymous = false, Guid? Suggestion = null, Guid? Request = null, Guid? Other = null, Guid? Relation = null, Guid? Item = null,
    LegacySourceInput? Source = null, Guid? Claim = null, Guid? Citation = null, LegacyPlacementInput? Placement = null,
    IReadOnlyList<string>? Ticked = null, LegacyLookAgain? LookAgain = null,
    LegacyPublicationInput? Publication = null, LegacyLinkedFile? Linked = null);
