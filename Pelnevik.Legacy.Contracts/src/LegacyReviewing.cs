using System;

namespace Pelnevik.Legacy.Contracts;

/// <summary>A journey in the reviewing queue: its title so the row is scannable, and the counts.</summary>
public sealed record LegacyReviewing(Guid Journey, string Title, int Suggestions, int Offers);
