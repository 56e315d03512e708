/*
 * Three immutable records, each overriding ToString so that converting one to text gives a short
 * label instead of the default listing of every member.
 */
namespace Pelnevik.Legacy.App.ViewModels;

public sealed record RecordItem(string TypeName, string Text, string Source, string When, bool Waiting)
{
    /// <summary>
    /// Only TypeName and Text appear, so TypeName "Note" and Text "hi" give "Note: hi".
    /// </summary>
    public override string ToString() => $"{TypeName}: {Text}";
}

public sealed record RecordKind(string Key, string Name, string Prompt)
{
    public override string ToString() => Name;
}

public sealed record WorldChoice(string Key, string Name)
{
    public override string ToString() => Name;
}
