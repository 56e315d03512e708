using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Pelnevik.Legacy.Chart;

/// <summary>One piece of chart — water, a lake, land, or a shoreline marking.</summary>
public sealed class ChartFeature
{
    /// <param name="minZoom">The lowest zoom at which the piece shows.</param>
    /// <param name="rank">Its scalerank, carried with it; 0 = no rank.</param>
    public ChartFeature(float minZoom, int rank, float west, float south, float east, float north, float[][] parts)
    {
        MinZoom = minZoom;
        Rank = rank;
        West = west;
        South = south;
        East = east;
        North = north;
        Parts = parts;
    }

    public float MinZoom { get; }

    public int Rank { get; }

    public float West { get; }

    public float South { get; }

    public float East { get; }

    public float North { get; }

    /// <summary>The piece's rings in projected coordinates, as x, y pairs.</summary>
    public float[][] Parts { get; }
}

/// <summary>One chart at one scale — 1:110m, 1:50m, or 1:10m.</summary>
public sealed class ChartLayer
{
    /// <param name="scale">The denominator of its scale — 110, 50 or 10.</param>
    /// <param name="kind">What it is.</param>
    public ChartLayer(int scale, ChartLayerKind kind, IReadOnlyList<ChartFeature> features)
    {
        Scale = scale;
        Kind = kind;
        Features = features;
    }

    /// <summary>The denominator of its scale — 110, 50 or 10.</summary>
    public int Scale { get; }

    /// <summary>What it is.</summary>
    public ChartLayerKind Kind { get; }

    public IReadOnlyList<ChartFeature> Features { get; }
}

/// <summary>The chart's projection — spherical Mercator, in radians.</summary>
public static class Mercator
{
    /// <summary>The northernmost latitude projected — latitudes past it project to infinity,
    /// so they are clamped there.</summary>
    public const double MaxLatitude = 85;

    /// <summary>Longitude to projected x.</summary>
    public static double X(double longitude) => longitude * Math.PI / 180;

    /// <summary>Latitude to projected y.</summary>
    public static double Y(double latitude)
    {
        var phi = Math.Clamp(latitude, -MaxLatitude, MaxLatitude) * Math.PI / 180;
        return Math.Log(Math.Tan(Math.PI / 4 + (phi / 2)));
    }

    /// <summary>Projected x back to longitude.</summary>
    public static double Longitude(double x) => x * 180 / Math.PI;

    /// <summary>Projected y back to latitude.</summary>
    public static double Latitude(double y) => ((2 * Math.Atan(Math.Exp(y))) - (Math.PI / 2)) * 180 / Math.PI;
}

/// <summary>The chart atlas carried as an embedded resource: its layers at three scales.</summary>
public sealed  class ChartAtlas
{
    /// <summary>The scales the atlas carries.</summary>
    public static readonly int[] Scales = [110, 50, 10];

    /// <summary>The credit Natural Earth asks for wherever its data is shown.</summary>
    public const string Credit = "Made with Natural Earth.";

    /// <summary>The atlas's resource name inside the assembly that carries it.</summary>
    public const string ResourceName = "Pelnevik.Legacy.Chart.chart.bin.gz";

    /// <summary>
    /// Serialises the first read so concurrent callers share one atlas.
    /// </summary>
    private static readonly object Gate = new();

    private static ChartAtlas? _shared;

    private ChartAtlas(IReadOnlyList<ChartLayer> layers) => Layers = layers;

    /// <summary>The chart layers, in the order the atlas keeps them.</summary>
    public IReadOnlyList<ChartLayer> Layers { get; }

    /// <summary>The atlas the assembly carries, read once and shared.</summary>
    public static ChartAtlas Load()
    {
        lock (Gate)
        {
            if (_shared is not null)
            {
                return _shared;
            }

            using var resource = typeof(ChartAtlas).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException($"{ResourceName} is not in the build.");
            return _shared = Read(resource);
        }
    }

    /// <summary>The atlas out of its gzip stream.</summary>
    public static ChartAtlas Read(Stream gzip)
    {
        using var unzip = new GZipStream(gzip, CompressionMode.Decompress);
        using var buffer = new BufferedStream(unzip, 65536);
        using var reader = new BinaryReader(buffer);

        // A zigzag-encoded varint.
        int Signed()
        {
            // Zigzag maps 0, 1, 2, 3 to 0, −1, 1, −2; the uint cast keeps the shift logical.
            var v = unchecked((uint)reader.Read7BitEncodedInt());
            return unchecked((int)(v >> 1) ^ -(int)(v & 1));
        }

        var magic = new string(reader.ReadChars(4));
        if (magic != "JCH1")
        {
            throw new InvalidDataException("This is not Legacy's chart.");
        }

        var layers = new List<ChartLayer>();
        var count = reader.Read7BitEncodedInt();
        for (var i = 0; i < count; i++)
        {
            // The scale is stored in one byte, which fits 110, 50 and 10.
            var denominator = reader.ReadByte();
            var kind = (ChartLayerKind)reader.ReadByte();
            var features = new ChartFeature[reader.Read7BitEncodedInt()];
            for (var f = 0; f < features.Length; f++)
            {
                // Zoom is stored in tenths: a byte of 35 means zoom 3.5.
                var minZoom = reader.ReadByte() / 10f;
                var rank = reader.ReadByte();
                // Coordinates are stored as thousandths of a degree.
                var west = Signed() / 1000.0;
                var south = Signed() / 1000.0;
                var east = Signed() / 1000.0;
                var north = Signed() / 1000.0;
                var parts = new float[reader.Read7BitEncodedInt()][];
                for (var p = 0; p < parts.Length; p++)
                {
                    var pointCount = reader.Read7BitEncodedInt();
                    var ring = new float[pointCount * 2];
                    int lon = 0, lat = 0;
                    for (var j = 0; j < pointCount; j++)
                    {
                        // Ring points are deltas from the previous point, summed before converting
                        // to degrees and projecting.
                        lon += Signed();
                        lat += Signed();
                        ring[j * 2] = (float)Mercator.X(lon / 1000.0);
                        ring[(j * 2) + 1] = (float)Mercator.Y(lat / 1000.0);
                    }

                    parts[p] = ring;
                }

                // Bounds are projected like the rings so the box test in OnLand compares the same
                // units.
                features[f] = new(minZoom, rank, (float)Mercator.X(west), (float)Mercator.Y(south), (float)Mercator.X(east), (float)Mercator.Y(north), parts);
            }

            layers.Add(new(denominator, kind, features));
        }

        return new(layers);
    }

    /// <summary>The chart at <paramref name="scale"/> (denominator).</summary>
    public IEnumerable<ChartLayer> At(int scale) => Layers.Where(l => l.Scale == scale);

    public ChartLayer? Layer(int scale, ChartLayerKind kind) => Layers.FirstOrDefault(l => l.Scale == scale && l.Kind == kind);

    /// <summary>Whether a spot on the ground is on the chart's land and not in a lake.</summary>
    public bool OnLand(double latitude, double longitude, int scale)
    {
        var x = (float)Mercator.X(longitude);
        var y = (float)Mercator.Y(latitude);
        bool Covers(ChartLayerKind kind)
        {
            var layer = Layer(scale, kind);
            // The cheap bounding-box test runs before the ring walk.
            return layer is not null && layer.Features.Any(f => x >= f.West && x <= f.East && y >= f.South && y <= f.North && Contains(f, x, y));
        }

        return Covers(ChartLayerKind.Land) && !Covers(ChartLayerKind.Lake);
    }

    private static bool Contains(ChartFeature f, float x, float y)
    {
        var inside = false;
        foreach (var ring in f.Parts)
        {
            var n = ring.Length / 2;
            // Even-odd ray cast over all rings together, so a ring inside another counts as a
            // hole. j trails i, closing each ring from the last point back to the first.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                float xi = ring[i * 2], yi = ring[(i * 2) + 1], xj = ring[j * 2], yj = ring[(j * 2) + 1];
                // The unequal-side test ensures yj ≠ yi whenever the division runs.
                if (yi > y != yj > y && x < ((xj - xi) * (y - yi) / (yj - yi)) + xi)
                {
                    inside = !inside;
                }
            }
        }

        return inside;
    }

    /// <summary>The distance from a spot to the nearest line of a layer at one scale, in
    /// kilometres: the nearest segment in projected units, scaled by the earth's radius and the
    /// cosine of the latitude; <see cref="double.MaxValue"/> when no feature is near.</summary>
    public double KilometresToLine(double latitude, double longitude, int scale, ChartLayerKind kind)
    {
        var x = Mercator.X(longitude);
        var y = Mercator.Y(latitude);
        var best = double.MaxValue;
        foreach (var f in this.Layer(scale, kind)?.Features ?? Array.Empty<ChartFeature>())
        {
            // Features whose bounds, widened by 0.05 projected units, miss the spot are skipped.
            if (x < f.West - 0.05 || x > f.East + 0.05 || y < f.South - 0.05 || y > f.North + 0.05)
            {
                continue;
            }

            foreach (var ring in f.Parts)
            {
                // Each step takes consecutive points as a segment; the ring is not closed back to
                // its first point here.
                for (var j = 0; j + 3 < ring.Length; j += 2)
                {
                    double ax = ring[j], ay = ring[j + 1], bx = ring[j + 2], by = ring[j + 3], dx = bx - ax, dy = by - ay;
                    var d2 = (dx * dx) + (dy * dy);
                    // A zero-length segment is measured to its start point.
                    var t = d2 == 0 ? 0 : Math.Clamp((((x - ax) * dx) + ((y - ay) * dy)) / d2, 0, 1);
                    best = Math.Min(best, Math.Sqrt(Math.Pow(ax + (t * dx) - x, 2) + Math.Pow(ay + (t * dy) - y, 2)));
                }
            }
        }

        // Projected distance is scaled by the earth's mean radius and the cosine of the latitude,
        // undoing Mercator's stretch at that latitude.
        return best == double.MaxValue ? best : best * ChartCamera.EarthKm * Math.Cos(latitude * Math.PI / 180);
    }
}
