/*
 * Immutable records hold stars with a position, size and phase, and lines whose two endpoints are
 * Guid values.
 */
using System;

namespace Pelnevik.Legacy.Canvas;

public sealed record Star(
    Guid Id,
    string Kind,
    string Name,
    string World,
    double X,
    double Y,
    double Size,
    double Phase,
    string Detail);

public sealed record StarLine(Guid From, Guid To);
