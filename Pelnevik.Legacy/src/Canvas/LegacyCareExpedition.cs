/*
 * Immutable records carry one expedition's text, counts and flags, together with a shape built
 * from weighted, labelled stars and the lines between them.
 */
using System;
using System.Collections.Generic;

namespace Pelnevik.Legacy.Canvas;

public sealed record LegacyCareExpedition(
    Guid Id,
    string Title,
    string About,
    string World,
    string WorldName,
    string Care,
    string Facts,
    IReadOnlyList<string> Reaches,
    bool Sees,
    int Sources,
    int Threads,
    IReadOnlyList<LegacyShapeStar> Stars,
    IReadOnlyList<LegacyShapeLine> Lines,
    bool Yours);

public sealed record LegacyShapeStar(string Key, string Label, string Kind, int Weight);

/// <summary>
/// A and B are plain integers, and nothing here ties them to entries in Stars.
/// </summary>
public sealed record LegacyShapeLine(int A, int B);
