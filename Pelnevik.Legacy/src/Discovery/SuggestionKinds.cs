/*
 * Fixed lowercase strings that name five suggestion kinds and three suggestion statuses, each
 * value matching its constant's own name.
 */
namespace Pelnevik.Legacy.Discovery;

public static class SuggestionKinds
{
    public const string Person = "person";
    public const string Event = "event";
    public const string Place = "place";
    public const string Position = "position";
    public const string Connection = "connection";
}

public static class SuggestionStatus
{
    public const string Open = "open";
    public const string Accepted = "accepted";
    public const string Declined = "declined";
}
