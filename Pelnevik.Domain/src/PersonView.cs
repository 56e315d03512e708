using System.Collections.Generic;

namespace Pelnevik.Domain;

/// <summary>
/// The data about one person: the person row, the holder facts, the gathered rows,
/// the questions, their lineage, what they flow through, the threads featuring them,
/// and their family.
/// </summary>
public sealed record PersonView(
    PersonRow Person,
    HolderFacts Facts,
    IReadOnlyList<GatheredRow> Gathered,
    IReadOnlyList<QuestionRow> Questions,
    IReadOnlyList<PersonRow> Lineage,
    IReadOnlyList<string> FlowingThrough,
    IReadOnlyList<ThreadRow> MyThreads,
    IReadOnlyList<(PersonRow Person, string Kind)> Family);
