using Pelnevik.Domain;

namespace Pelnevik.Legacy.Journey;

/// <summary>One related entry the writer holds in mind (held.related) — the
/// entry's Title, the line said of it, and, for the reverse — the entries
/// related TO the one in front, served with Of — the Relation to draw it
/// under, and the Note said of that relation. The record mirrors
/// held.related.{id,title,line,relation,note}.</summary>
public sealed record HoldsRelated(
    Guid Id,
    string Title,
    string Line,
    Guid? Relation = null,
    string? Note = null,
    string? Of = null)
{
    /// <summary>What one hears this line say aloud — the title, the line,
    /// then the note.</summary>
    public string Said => Note is null ? Title + ". " + Line : $"{Title}. {Line}. {Note}";

    /// <summary>
    /// Without Of the related-to name is passed as an empty string, so forward entries still get a
    /// label from LeadRules.Unrelate built from Title alone.
    /// </summary>
    public string UnrelateLabel => LeadRules.Unrelate(Of ?? "", Title);
}
