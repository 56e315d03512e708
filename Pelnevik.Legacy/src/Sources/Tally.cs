using System.Linq;

namespace Pelnevik.Legacy.Sources;

/// <summary>
/// Everything counted for one address: how many letters came to it and went from it,
/// when they started and stopped, and the names it was given.
/// </summary>
internal sealed class Tally
{
    /// <summary>
    /// Names are counted ordinally, so "Ann" and "ann" are counted apart.
    /// </summary>
    private readonly Dictionary<string, int> _names = new(StringComparer.Ordinal);

    public Tally(string address)
    {
        Address = address;
        // First starts at MaxValue and Last at MinValue, so the first letter recorded sets both.
        // Until a letter is recorded, First stays later than Last.
        First = DateTimeOffset.MaxValue;
        Last = DateTimeOffset.MinValue;
    }

    public string Address { get; }

    /// <summary>Letters that came to them.</summary>
    public int In { get; private set; }

    /// <summary>Letters they sent.</summary>
    public int Out { get; private set; }

    public int Letters => In + Out;

    public DateTimeOffset First { get; private set; }
    public DateTimeOffset Last { get; private set; }

    /// <summary>
    /// The name seen most often for this address, leaving out names that are
    /// themselves addresses. Empty when no such name was seen.
    /// </summary>
    public string Name =>
        _names.Where(n => !n.Key.Contains('@'))
              .OrderByDescending(n => n.Value)
              .ThenBy(n => n.Key, StringComparer.Ordinal)
              .Select(n => n.Key)
              .FirstOrDefault()
        ?? "";

    public void Saw(string name)
    {
        // Empty names are not counted, so they can never become the Name.
        if (name.Length > 0) _names[name] = _names.GetValueOrDefault(name) + 1;
    }

    public void Received(DateTimeOffset at) { In++; Span(at); }
    public void Sent(DateTimeOffset at) { Out++; Span(at); }

    /// <summary>
    /// Both bounds are checked, not else-if, so a single letter sets First and Last to the same
    /// moment.
    /// </summary>
    private void Span(DateTimeOffset at)
    {
        if (at < First) First = at;
        if (at > Last) Last = at;
    }
}
