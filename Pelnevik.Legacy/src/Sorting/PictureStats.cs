namespace Pelnevik.Legacy.Sorting;

/// <summary>
/// What a picture's look comes down to: a 64-bit shape of its frame, how sharp, bright, coloured
/// and contrasted it is, each from 0 up, and its size in pixels.
/// </summary>
public sealed record PictureStats(
    ulong Shape,
    double Sharpness,
    double Brightness,
    double Colour,
    double Contrast,
    int Width,
    int Height);
