using System.Buffers.Binary;
using System.Security.Cryptography;
using Pelnevik.Legacy.Sources;

namespace Pelnevik.Legacy.Sorting;

/// <summary>
/// Looking at photographs: which still need a look, and what one look makes of a picture's pixels.
/// </summary>
public static class Looking
{
    private static readonly byte[] PngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// The photos with no look kept yet, or with a look taken when the file had another size or
    /// modification time, in the order given.
    /// </summary>
    public static IReadOnlyList<IndexedFile> Needed(IReadOnlyList<IndexedFile> files, IReadOnlyDictionary<string, PhotoLook> looks) =>
        files.Where(f => f.Kind == "photo"
            && !(looks.TryGetValue(f.Path, out var look) && look.Size == f.Size && look.Modified == f.Modified))
            .ToList();

    /// <summary>
    /// One look at a photo through the eye, kept against the file's path, size and modification
    /// time; null when the eye can't read the picture, so it is looked at again another time.
    /// </summary>
    public static PhotoLook? Eyes(IndexedFile file, IPictureEye eye)
    {
        try
        {
            var grid = eye.See(file.Path);
            var (width, height) = PngSize(file.Path) ?? (grid.Width, grid.Height);
            return new PhotoLook(file.Path, file.Size, file.Modified,
                Convert.ToHexString(SHA256.HashData(grid.Rgb)), Stats(grid, width, height));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// What the pixels come down to, over grey = (0.299 R + 0.587 G + 0.114 B) / 255:
    /// Brightness is the mean grey; Contrast the standard deviation of grey; Colour the mean of
    /// (largest − smallest channel) / 255; Sharpness the mean absolute Laplacian of grey
    /// (4 × a pixel − its four neighbours, inner pixels only) over the contrast, 0 when either is
    /// 0; Shape the 8×8 average of grey, bit (row × 8 + column) set where a cell is brighter than
    /// the mean of the 64 cells.
    /// </summary>
    private static PictureStats Stats(PixelGrid grid, int width, int height)
    {
        int w = grid.Width, h = grid.Height, n = w * h;
        var grey = new double[n];
        double colour = 0;
        for (var i = 0; i < n; i++)
        {
            int r = grid.Rgb[3 * i], g = grid.Rgb[3 * i + 1], b = grid.Rgb[3 * i + 2];
            grey[i] = (0.299 * r + 0.587 * g + 0.114 * b) / 255;
            colour += (Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b))) / 255.0;
        }
        var brightness = grey.Average();
        var contrast = Math.Sqrt(grey.Average(v => (v - brightness) * (v - brightness)));

        double edges = 0;
        var inner = 0;
        for (var y = 1; y < h - 1; y++)
            for (var x = 1; x < w - 1; x++, inner++)
            {
                var at = y * w + x;
                edges += Math.Abs(4 * grey[at] - grey[at - 1] - grey[at + 1] - grey[at - w] - grey[at + w]);
            }
        var sharpness = inner == 0 || contrast == 0 ? 0 : edges / inner / contrast;

        var cells = new double[64];
        var counts = new int[64];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var cell = y * 8 / h * 8 + x * 8 / w;
                cells[cell] += grey[y * w + x];
                counts[cell]++;
            }
        for (var c = 0; c < 64; c++) cells[c] = counts[c] == 0 ? 0 : cells[c] / counts[c];
        var mean = cells.Average();
        ulong shape = 0;
        for (var c = 0; c < 64; c++) if (cells[c] > mean) shape |= 1UL << c;

        return new PictureStats(shape, sharpness, brightness, colour / n, contrast, width, height);
    }

    /// <summary>The picture's own width and height, as a PNG's header gives them; null when the file is not a PNG.</summary>
    private static (int, int)? PngSize(string path)
    {
        var head = new byte[24];
        using (var file = File.OpenRead(path))
            if (file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) < head.Length) return null;
        if (!head.AsSpan(0, 8).SequenceEqual(PngSignature) || !head.AsSpan(12, 4).SequenceEqual("IHDR"u8)) return null;
        return (BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)));
    }
}
