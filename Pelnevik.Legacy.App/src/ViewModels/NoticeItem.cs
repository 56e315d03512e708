using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>
/// One notice waiting to be seen. It's a record so the list's changes can be told apart.
/// </summary>
public sealed record NoticeItem(LegacyNotice Notice)
{
    /// <summary>Field's phrase for it — the title, said together with the expedition.</summary>
    public string Title
    {
        // With no expedition the title stands alone, with nothing added after it.
        get => Notice.Expedition is { } e
            ? $"{Notice.Title}, in {e}"
            : Notice.Title;
    }

    /// <summary>When it was said — a plain date, in local time.</summary>
    public string When => Notice.At.ToLocalTime().ToString("MMMM d, yyyy");

    /// <summary>The lines Field says beneath the title. Empty says nothing.</summary>
    public IReadOnlyList<string> Lines => Notice.Lines;
}

/// <summary>One board to read — named as we say it, with its lines for Field to tell.</summary>
public sealed record HealthBoard(string Title, IReadOnlyList<string> Lines);
