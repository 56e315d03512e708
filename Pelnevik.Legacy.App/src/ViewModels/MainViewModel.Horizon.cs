/*
 * Most commands here pack their inputs into a LegacyEdit and pass it, with an edit name, to Build,
 * clearing the related input only when the returned edit reports Ok. The remember, explore and
 * answer commands instead stage a Doorway through OpenDoorway. KeepDoorway later turns the staged
 * Doorway into an edit chosen by its Kind, so a Doorway must be opened before it can be kept.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private void RestThread(Guid id) => Build("horizon-rest", new Contracts.LegacyEdit(Thread: id));

    [RelayCommand]
    private void WakeThread(Guid id) => Build("wake", new Contracts.LegacyEdit(Thread: id));

    [RelayCommand]
    private void ReviveThread(Guid id)
    {
        // The pattern `is not { Ok: true }` returns early on a null result as well as a failed
        // one.
        var e = Build("unfinished", new Contracts.LegacyEdit(Thread: id, Kind: "revive"));
        if (e is not { Ok: true }) return;
        var th = _life.Threads.FirstOrDefault(t => t.Id == id);
        // The view refocuses only when the thread exists and Lifecycle.InKnot holds for its
        // current state; otherwise the successful edit changes nothing on screen.
        if (th is not null && Lifecycle.InKnot(th.State))
        {
            Panel = Panel.None;
            Focus(id);
            Tell(e.Said);
        }
    }

    [RelayCommand]
    private void ArchiveThread(Guid id) => Build("unfinished", new Contracts.LegacyEdit(Thread: id, Kind: "archive"));

    [RelayCommand]
    private void LeaveDormant(Guid id) => Build("unfinished", new Contracts.LegacyEdit(Thread: id, Kind: "rest"));

    [RelayCommand]
    private void LetGoThread(Guid id) => Build("let-go", new Contracts.LegacyEdit(Thread: id));

    [RelayCommand]
    private void AddToHorizon()
    {
        // Each call mints a new Guid, so adding the same name twice creates two entries. The
        // HorizonBeyond flag picks the kind "beyond", otherwise "possible".
        var e = Build("horizon-add", new Contracts.LegacyEdit(New: Guid.NewGuid(), Kind: HorizonBeyond ? "beyond" : "possible", Name: HorizonName));
        // The name and flag reset only on success, so after a failed add the typed name stays in
        // place.
        if (e is { Ok: true })
        {
            HorizonName = "";
            HorizonBeyond = false;
        }
    }

    [RelayCommand]
    private void AddPossible(string name) => Build("horizon-add", new Contracts.LegacyEdit(New: Guid.NewGuid(), Kind: "possible", Name: name));

    [RelayCommand]
    private void KeepLetter()
    {
        var e = Build("future-letter", new Contracts.LegacyEdit(New: Guid.NewGuid(), Body: LetterText));
        if (e is { Ok: true }) LetterText = "";
    }

    [RelayCommand]
    private void ExploreBeyond(HorizonCardView card)
    {
        // The card's Reflection becomes the doorway's question, and its thread is remembered for
        // the later explore edit.
        if (card is not null) OpenDoorway(new Doorway("explore", card.Reflection, Thread: card.Thread.Id));
    }

    [RelayCommand] private void RememberTrigger(string question)
    {
        // A blank or whitespace-only question opens nothing.
        if (!string.IsNullOrWhiteSpace(question)) OpenDoorway(new Doorway("remember", question));
    }

    [RelayCommand] private void RememberGap(ThinPeriod gap)
    {
        if (gap is not null) OpenDoorway(new Doorway("remember", gap.Question, When: gap.Label));
    }

    [RelayCommand] private void RememberLoose(LooseThread loose)
    {
        if (loose is not null) OpenDoorway(new Doorway("remember", loose.Ask, Thread: loose.Thread.Id));
    }

    [RelayCommand] private void RememberPerson(ForgottenOne one)
    {
        if (one is not null) OpenDoorway(new Doorway("remember", one.Prompt, Person: one.Id));
    }

    [RelayCommand] private void RememberPlace(ForgottenOne one)
    {
        if (one is not null) OpenDoorway(new Doorway("remember", one.Prompt, Place: one.Id));
    }

    [RelayCommand] private void AnswerQuestion(QuestionRow q)
    {
        if (q is not null) OpenDoorway(new Doorway("answer", q.Text, QuestionId: q.Id));
    }

    private void OpenDoorway(Doorway door)
    {
        // Opening replaces any doorway already staged, discarding its unsaved words. BuildSaid is
        // cleared so an earlier edit's message does not carry over.
        Doorway = door;
        DoorwayWords = "";
        BuildSaid = "";
    }

    [RelayCommand]
    private void CloseDoorway() => Doorway = null;

    [RelayCommand]
    private void KeepDoorway()
    {
        if (Doorway is null) return;
        Pelnevik.Legacy.Journey.LocalEdit e;
        // Only "explore" and "answer" get their own edits. "remember" and any other Kind fall to
        // the default, which passes every doorway field along.
        switch (Doorway.Kind)
        {
            case "explore":
                e = Build("explore", new Contracts.LegacyEdit(Thread: Doorway.Thread, New: Guid.NewGuid(), Body: DoorwayWords));
                break;
            case "answer":
                e = Build("answer", new Contracts.LegacyEdit(Question: Doorway.QuestionId, New: Guid.NewGuid(), Body: DoorwayWords));
                break;
            default:
                e = Build("remember", new Contracts.LegacyEdit(New: Guid.NewGuid(), Title: Doorway.Question, Body: DoorwayWords, When: Doorway.When,
                    Thread: Doorway.Thread, Person: Doorway.Person, Place: Doorway.Place));
                break;
        }
        // On failure the doorway and its typed words stay, so the text is not lost.
        if (!e.Ok) return;
        Doorway = null;
        DoorwayWords = "";
    }

    [RelayCommand]
    private void KeepCarriedQuestion()
    {
        // A blank question never reaches Build.
        if (string.IsNullOrWhiteSpace(CarriedQuestion)) return;
        var e = Build("question", new Contracts.LegacyEdit(New: Guid.NewGuid(), Body: CarriedQuestion));
        if (e is { Ok: true }) CarriedQuestion = "";
    }

    [RelayCommand]
    private void RestOrReopen(QuestionRow q)
    {
        if (q is null) return;
        // This toggles the status: for example, "resting" becomes a "reopen" edit, while any other
        // status, including null, becomes "rest".
        var mode = q.Status == "resting" ? "reopen" : "rest";
        Build(mode, new Contracts.LegacyEdit(Question: q.Id));
    }
}
