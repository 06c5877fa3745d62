/*
 * Checks the art image helpers on a tiny PNG whose pixel values make each result predictable:
 * decoding, cropping to a centred square while resizing, and flipping in place. It also checks a
 * thumbnail cache that writes one file per source and returns null for files it can't decode or
 * find.
 */
using Rhythm.Core.Media;
using StbImageWriteSharp;

namespace Rhythm.Core.Tests;

public class ArtImagesTests
{
    // 4x2 pixels: red is 60 per column, green 100 on the second row.
    private static byte[] Png()
    {
        // RGBA with four bytes per pixel in row-major order, the same offsets Pixel reads.
        var pixels = new byte[4 * 2 * 4];
        for (int y = 0; y < 2; y++)
            for (int x = 0; x < 4; x++)
                new byte[] { (byte)(x * 60), (byte)(y * 100), 10, 255 }.CopyTo(pixels, (y * 4 + x) * 4);
        using var stream = new MemoryStream();
        new ImageWriter().WritePng(pixels, 4, 2, ColorComponents.RedGreenBlueAlpha, stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Copies the four channels at (x, y), using the image's own width as the row stride.
    /// </summary>
    private static byte[] Pixel(RgbaImage image, int x, int y) => image.Pixels.AsSpan((y * image.Width + x) * 4, 4).ToArray();

    [Fact]
    public void DecodesCropsResizesAndFlips()
    {
        var image = ArtImages.Decode(Png());
        Assert.Equal((4, 2), (image.Width, image.Height));

        // The centre square is columns 1 and 2: shrinking averages them, enlarging blends them.
        Assert.Equal(new byte[] { 90, 50, 10, 255 }, Pixel(ArtImages.CoverSquare(image, 1), 0, 0));
        // At size 4 the 2x2 centre is enlarged. (0,0) keeps column 1's red of 60, (1,0) blends
        // toward column 2 to give 75, and (3,3) reaches column 2 on the green row, 120 and 100.
        var large = ArtImages.CoverSquare(image, 4);
        Assert.Equal(new byte[] { 60, 0, 10, 255 }, Pixel(large, 0, 0));
        Assert.Equal(new byte[] { 75, 0, 10, 255 }, Pixel(large, 1, 0));
        Assert.Equal(new byte[] { 120, 100, 10, 255 }, Pixel(large, 3, 3));

        // The flip happens in place, so the green row (100) moves to row 0 while column 3 keeps
        // its red of 180.
        ArtImages.FlipVertically(image);
        Assert.Equal(new byte[] { 180, 100, 10, 255 }, Pixel(image, 3, 0));
        Assert.Equal(new byte[] { 180, 0, 10, 255 }, Pixel(image, 3, 1));
    }

    [Fact]
    public void ThumbnailCacheWritesOnceAndReadsBack()
    {
        using var dir = new TempDir();
        string art = Path.Combine(dir.Path, "album.png"), junk = Path.Combine(dir.Path, "album.txt");
        File.WriteAllBytes(art, Png());
        File.WriteAllText(junk, "not an image");
        // The 2 is the thumbnail size, which is why both results below are 2x2.
        var cache = new ThumbnailCache(Path.Combine(dir.Path, "thumbs"), 2);

        var first = cache.Get(art);
        // The same length and time keep the key, so garbage in the source shows the second read is the cache's.
        var written = File.GetLastWriteTimeUtc(art);
        // These are zero bytes of the same length, which would not decode, so a non-null second
        // result has to come from the stored thumbnail.
        File.WriteAllBytes(art, new byte[new FileInfo(art).Length]);
        File.SetLastWriteTimeUtc(art, written);
        var second = cache.Get(art);

        Assert.Equal((2, 2), (first.Width, first.Height));
        // A single file after two reads shows that the second read wrote nothing new.
        Assert.Single(Directory.GetFiles(cache.Folder));
        Assert.NotNull(second);
        Assert.Equal((2, 2), (second.Width, second.Height));
        Assert.Null(cache.Get(junk));
        Assert.Null(cache.Get(Path.Combine(dir.Path, "missing.png")));
    }
}
