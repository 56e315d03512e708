/*
 * Row models for a navigator's steps and questions. A step is immutable and reads as its number
 * and text. A question formats its answers and header up front and keeps an editable draft.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Domain;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed record NavStepItem(Guid Id, int Number, string Text,
                                 string? RestsOn, bool CanUp, bool CanDown)
{
    /// <summary>
    /// For example, number 2, text "Call" and RestsOn "step 1" read "2. Call (step 1)".
    /// </summary>
    public string Said => RestsOn is null ? $"{Number}. {Text}" : $"{Number}. {Text} ({RestsOn})";
}

public sealed partial class NavQuestionItem : ObservableObject
{
    public NavQuestionItem(string kind, string question,
                           IReadOnlyList<NavigatorAnswer> answers, string? draft)
    {
        Kind = kind;
        Question = question;
        Header = NavigatorRules.Answered(question, answers.Count);
        // Each answer becomes its text, a middle dot, and its time in local time as a month-name
        // date.
        Answers = answers.Select(a => $"{a.Text} · {a.At.ToLocalTime():MMMM d, yyyy}").ToList();
        _draft = draft;
    }

    public string Kind { get; }
    public string Question { get; }
    public string Header { get; }
    public IReadOnlyList<string> Answers { get; }
    public bool HasAnswers => Answers.Count > 0;

    [ObservableProperty] private string? _draft;
}
