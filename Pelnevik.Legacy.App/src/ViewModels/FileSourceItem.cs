namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>What one copy is called, where it stands and how it was proved.</summary>
public sealed record FileSourceItem(string Key, string Name, string Linked, string Status, string Verified, bool Ready)
{
    /// <summary>
    /// Every row gets the check mark whatever Ready or Verified holds; "Report.pdf" shows as "✓
    /// Report.pdf".
    /// </summary>
    public string Shown => "✓ " + Name;
}

/// <summary>One entry in the source picker, with those not yet available marked "(Coming)".</summary>
public sealed record FileSourceChoice(string Key, string Name, bool Ready)
{
    /// <summary>
    /// Ready choices show their bare name.
    /// </summary>
    public string Label => Ready ? Name : Name + " (Coming)";
}
