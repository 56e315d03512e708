/*
 * Holds one lead invitation row, where Said repeats Says.
 */
namespace Pelnevik.Legacy.App.ViewModels;

public sealed record LeadInvitationItem(Guid Request, string Says, bool Mine)
{
    public string Said => Says;
}
