/*
 * Immutable record describing one suggestion; FirstStarted is nullable, and Watching defaults to
 * false when the constructor omits it.
 */
using System;


namespace Pelnevik.Legacy.Contracts;


public sealed record LegacySuggestion(
	System.Guid Id,
	string      Branch,
	string      Title,
	string      Sort,
	string      Says,
	int         Watchers,
	int         Started,
	System.Guid? FirstStarted,
	string      FirstStartedTitle,
	System.DateTimeOffset CreatedAt,
	bool        Watching = false
);
