namespace Pelnevik.Legacy.Local;

/// <summary>The `local_sources.kind` strings this slice owns.</summary>
public static class LocalSourceKinds
{
    /// <summary>
    /// Stored kind string; changing it orphans rows already saved.
    /// </summary>
    public const string Microsoft365 = "microsoft365";
}
