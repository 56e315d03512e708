/*
 * One-method contract that turns a path string into a PixelGrid.
 */
namespace Pelnevik.Legacy.Sorting;

public interface IPictureEye
{
    PixelGrid See(string path);
}
