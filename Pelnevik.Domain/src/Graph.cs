/*
 * Immutable positional records with value-based equality that hold timeline, key figure,
 * relationship, cluster and landmark data.
 */
using System;
using System.Collections.Generic;

namespace Pelnevik.Domain;

public sealed record TimelineEntry(int Year, int? End, string Title, string Thread);

public sealed record KeyFigure(
    string Name,
    string? Relation,
    int Sources,
    bool Known,
    Guid? ThreadId,
    Guid? ArtifactId,
    string Evidence);

public sealed record Relationship(string A, string B, string Says);

/// <summary>
/// Record equality compares Titles by reference, so two clusters whose titles match but sit in
/// separate lists are unequal.
/// </summary>
public sealed record Cluster(string Name, IReadOnlyList<string> Titles);

public sealed record Landmark(string Title, int? Year, string Why);
