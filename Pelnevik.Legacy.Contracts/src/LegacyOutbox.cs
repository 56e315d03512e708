/*
 * Wraps a read-only LegacyChange list, and record equality compares that list by reference.
 */
using System.Collections.Generic;

namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyOutbox(IReadOnlyList<LegacyChange> Changes);
