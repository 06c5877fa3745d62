namespace Rhythm.Core.Media;

/// <summary>Pixels with an unmultiplied alpha channel, row-major, top left first.</summary>
public sealed class RgbaImage
{
    /// <summary>
    /// Pixels holds Width * Height * 4 bytes, R, G, B, A per pixel.
    /// </summary>
    public int Width, Height;
    public byte[] Pixels = null!;
}
