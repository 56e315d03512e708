namespace Pelnevik.Legacy.App.Assets;

/// <summary>The App's own words for the moment before anything has happened.</summary>
public static class L
{
    public static class App
    {
        /// <summary>The status line when the window first opens.</summary>
        public const string Ready = "Ready.";

        /// <summary>What the update line says until a newer version has been prepared.</summary>
        public const string UpdateWaiting = "No update is waiting.";
    }
}
