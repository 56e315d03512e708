namespace Pelnevik.Legacy.Sorting;

/// <summary>
/// A picture as the eye hands it over: <paramref name="Width"/> by <paramref name="Height"/>
/// pixels in <paramref name="Rgb"/>, three bytes each (red, green, blue), row by row from the top
/// left.
/// </summary>
public sealed record PixelGrid(int Width, int Height, byte[] Rgb);
