/*
 * Immutable record holding two Guids, From and To, compared by value.
 */
using System;

namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyBecame(Guid From, Guid To);
