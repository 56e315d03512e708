/*
 * Three enums name sign-in steps, creation steps and panels; each defaults to its first member,
 * such as Panel.None.
 */
namespace Pelnevik.Legacy.App.ViewModels;

public enum SignInStep { Email, Code, TwoStep }

public enum CreateStep { Goal, Taxonomy, Evidence, Done }

public enum Panel
{
    None, Select, Create, Sync, People, Places, Horizon, Recovery, PassedForward,
    Charter, Lessons, Timeline, Closing, Lanterns, Charts, Settings, Crossing, Costs, Archived
}
