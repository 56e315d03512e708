/*
 * Two lowercase strings naming a caption's origin: photo or moment.
 */
namespace Pelnevik.Legacy.Sorting;

public static class CaptionOrigins
{
    public const string Photo = "photo";
    public const string Moment = "moment";
}
