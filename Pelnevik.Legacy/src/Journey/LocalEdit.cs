/*
 * Bundles a LifeRows value with a success flag and a message string.
 */
using Pelnevik.Domain;

namespace Pelnevik.Legacy.Journey;

public sealed record LocalEdit(LifeRows Rows, bool Ok, string Said);
