/*
 * Sealed positional records holding timeline data (events, rows, segments and periods), each
 * compared by value and carrying no behavior of its own.
 */
namespace Pelnevik.Domain;

public sealed record TimelineEvent(int Year, string Title, Guid? ArtifactId, string Thread);

public sealed record TimelineRow(Guid Id, string Name, string State, string Temperature, int From, int To, bool Ongoing, double X1, double X2, double Y);

public sealed record TimelineSegment(int From, int To, double X, double Width, bool Unexplored, int Events, int Threads);

public sealed record TimelinePeriod(string Name, Guid? PlaceId, double X1, double X2);
