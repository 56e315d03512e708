namespace Pelnevik.Domain;

public sealed record ThinPeriod(string Label, string Note, int? From, int? To)
{
    public string Question => $"What comes to mind first when you think about {Label}?";
}

public sealed record LooseThread(ThreadRow Thread, string? Note, string? Question = null)
{
    /// <summary>
    /// A given Question is returned as is; only a null Question falls back to the prompt built from
    /// Thread.Name.
    /// </summary>
    public string Ask => Question ?? $"What do you remember about {Thread.Name}?";
}

public sealed record ForgottenOne(Guid Id, string Name, int Mentioned, int Stories, string? LastDiscussed, string Prompt)
{
    /// <summary>
    /// Uses "place" only when Mentioned is exactly 1, and adds the last-discussed clause only when
    /// LastDiscussed is non-null; Mentioned 3 with no LastDiscussed gives "Mentioned in 3 places."
    /// </summary>
    public string PersonSaid =>
        $"Mentioned in {Mentioned} {(Mentioned == 1 ? "place" : "places")}{(LastDiscussed == null ? "." : ". Last discussed " + LastDiscussed + ".")}";

    public string PlaceSaid =>
        $"Mentioned {Mentioned} {(Mentioned == 1 ? "time" : "times")}. Stories: {Stories}.";
}

public sealed record UnexpectedConnection(string Theme, IReadOnlyList<string> While)
{
    /// <summary>
    /// Lowercases Theme with the invariant culture, so the result does not change with the current
    /// culture.
    /// </summary>
    public string Said => "You mentioned " + Theme.ToLowerInvariant() + " while discussing:";
}

public sealed record RecoveryTrigger(string Kind, string Question);

public sealed record MemoryDoorway(string Kind, IReadOnlyList<string> Questions);
