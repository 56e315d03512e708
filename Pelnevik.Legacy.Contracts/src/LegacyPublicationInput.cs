/*
 * Immutable record pairing a Guid and an integer with a snapshot string.
 */
using System;
namespace Pelnevik.Legacy.Contracts;
public sealed record LegacyPublicationInput(Guid Id, int Number, string Snapshot);
