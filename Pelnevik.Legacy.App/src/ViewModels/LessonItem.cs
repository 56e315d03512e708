/*
 * Wraps a lesson card for display. It builds the card's fact list once. It also holds two editable
 * bindings: the words, which start filled in only when the lesson is suggested, and who sees the
 * lesson, which reports back when it moves away from the stored visibility.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class LessonItem : ObservableObject
{
    private readonly Action<LessonItem>? seenChosen;

    public LessonItem(LessonCardView card, bool suggested, Action<LessonItem>? seenChosen = null)
    {
        this.seenChosen = seenChosen;
        Card = card;
        // Each optional fact is added only when its card value is non-null, so the list holds two
        // to five entries in a fixed order.
        Facts = [
            ..card.FirstAppearance is { } first ? new[] { new LegacyFact("First appearance", first) } : [],
            ..card.StrengthenedSaid is { } strengthened ? new[] { new LegacyFact("Strengthened by", strengthened) } : ([]),
            new LegacyFact("Current relevance", card.Relevance),
            new LegacyFact("Kind", card.KindName),
            ..card.StoriesSaid is { } stories ? new[] { new LegacyFact("Backed by", stories) } : []];
        words = suggested ? card.Lesson.Text : "";
        // Setting the field directly skips OnSeenChanged, so building the item never fires the
        // callback.
        seen = card.Lesson.Visibility;
    }

    // The card this view stands on.
    public LessonCardView Card { get; }

    public Guid Id => Card.Lesson.Id;
    public string Text => Card.Lesson.Text;
    public bool StillHolds => Card.Lesson.StillHolds;
    public IReadOnlyList<LegacyFact> Facts { get; }

    [ObservableProperty] private string words;

    // The reader's choice of who sees this lesson; choosing anything other
    // than the lesson's current visibility is reported back.
    [ObservableProperty] private string seen;

    partial void OnSeenChanged(string value)
    {
        // Empty values and a return to the stored visibility are ignored, and with no callback
        // nothing happens.
        if (!string.IsNullOrEmpty(value) && value != Card.Lesson.Visibility)
            seenChosen?.Invoke(this);
    }
}
