/*
 * Bundles six read-only lists and a trigger into one record with init-only properties.
 */
namespace Pelnevik.Domain;

/// <summary>
/// Record equality compares list references, not list contents.
/// </summary>
public sealed record RecoveryView(
    IReadOnlyList<ThinPeriod> MissingYears,
    IReadOnlyList<LooseThread> LooseThreads,
    IReadOnlyList<ForgottenOne> People,
    IReadOnlyList<ForgottenOne> Places,
    IReadOnlyList<QuestionRow> Questions,
    IReadOnlyList<UnexpectedConnection> Connections,
    RecoveryTrigger Trigger
);
