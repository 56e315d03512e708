using System.Numerics;

namespace Pelnevik.Legacy.Sorting;

public static class PictureMath
{
    /// <summary>
    /// How far apart two shapes are: the number of their 64 bits that differ, 0 for the same
    /// frame and 64 for opposite ones.
    /// </summary>
    public static int Distance(ulong a, ulong b) => BitOperations.PopCount(a ^ b);
}
