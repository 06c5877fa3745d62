using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using StbImageSharp;
using StbImageWriteSharp;

namespace Rhythm.Core.Media
{
    /// <summary>
    /// Image files to RGBA and back. <c>media/Texture.cs</c> used to carry all of this itself, with
    /// its own file reader that knew PNG and nothing else, which is why cover art was always a PNG
    /// and why a Clone Hero album/background image (any image format, any size) just didn't show
    /// up. Now there is one decoder for pictures, and the song library's thumbnail cache is built
    /// on it: drawing a 512 pixel cover straight from source every frame streamed far too many
    /// bytes to the card per frame, and the library list is the screen that gets scrolled.
    /// </summary>
    public static class ArtImages
    {
        /// <summary>
        /// Any decodable format, as RGBA (alpha kept: if a theme paints transparency over an image
        /// that was asked for as opaque, the composition draw is what knows, and it forces it to 1).
        /// </summary>
        public static RgbaImage Decode(byte[] fileBytes)
        {
            var r = StbImageSharp.ImageResult.FromMemory(fileBytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            return new RgbaImage { Width = r.Width, Height = r.Height, Pixels = r.Data };
        }

        /// <summary>
        /// Centre-crop to a square, then resample to <paramref name="size"/>. An average per output
        /// pixel while shrinking, which is what art wants (a nearest-neighbour thumbnail aliases and
        /// shimmers as you scroll); a bilinear blend while enlarging.
        /// </summary>
        public static RgbaImage CoverSquare(RgbaImage src, int size)
        {
            // The crop side is the shorter edge, and the odd leftover pixel goes to the right or
            // bottom: a 640x480 source gives s = 480, left = 80, top = 0.
            int s = Math.Min(src.Width, src.Height);
            int left = (src.Width - s) / 2;
            int top = (src.Height - s) / 2;
            var dst = new RgbaImage { Width = size, Height = size, Pixels = new byte[size * size * 4] };
            // Source pixels per output pixel; 1 or more means shrinking (box average), under 1
            // means enlarging (bilinear).
            double scale = (double)s / size;
            if (scale >= 1) for (int y = 0; y < size; y++)
            {
                // Each output row averages source rows [y0, y1); the Max keeps at least one row,
                // so n below is never zero even when scale truncates to the same index. With s =
                // 480 and size 128, scale = 3.75 and row 0 covers source rows 0..2.
                int y0 = top + (int)(y * scale), y1 = Math.Max(y0 + 1, top + (int)((y + 1) * scale));
                for (int x = 0; x < size; x++)
                {
                    int x0 = left + (int)(x * scale), x1 = Math.Max(x0 + 1, left + (int)((x + 1) * scale));
                    // long sums cannot overflow: even a full-frame box of 255s stays far below the
                    // long range.
                    long r = 0, g = 0, b = 0, a = 0;
                    for (int yy = y0; yy < y1; yy++) for (int xx = x0; xx < x1; xx++)
                    {
                        int i = (yy * src.Width + xx) * 4;
                        r += src.Pixels[i]; g += src.Pixels[i + 1]; b += src.Pixels[i + 2]; a += src.Pixels[i + 3];
                    }
                    // Integer division truncates, so an average rounds down rather than to
                    // nearest.
                    int n = (y1 - y0) * (x1 - x0), o = (y * size + x) * 4;
                    dst.Pixels[o] = (byte)(r / n); dst.Pixels[o + 1] = (byte)(g / n);
                    dst.Pixels[o + 2] = (byte)(b / n); dst.Pixels[o + 3] = (byte)(a / n);
                }
            }
            else for (int y = 0; y < size; y++)
            {
                // Pixel-centre mapping: output centre y + 0.5 lands at (y + 0.5) * scale in source
                // space, minus 0.5 to get back to a source index. Clamped at 0 so the top edge
                // does not read row -1.
                double fy = Math.Max(0, (y + 0.5) * scale - 0.5);
                // y1 is clamped to the last row, so the bottom edge repeats its own row instead of
                // reading past the crop.
                int y0 = Math.Min((int)fy, s - 1), y1 = Math.Min(y0 + 1, s - 1);
                double ty = fy - y0;
                for (int x = 0; x < size; x++)
                {
                    double fx = Math.Max(0, (x + 0.5) * scale - 0.5);
                    int x0 = Math.Min((int)fx, s - 1), x1 = Math.Min(x0 + 1, s - 1);
                    double tx = fx - x0;
                    for (int c = 0; c < 4; c++)
                    {
                        // All four taps are offset by left/top so they stay inside the centred
                        // square, never the cropped margins.
                        double p00 = src.Pixels[((top + y0) * src.Width + left + x0) * 4 + c];
                        double p10 = src.Pixels[((top + y0) * src.Width + left + x1) * 4 + c];
                        double p01 = src.Pixels[((top + y1) * src.Width + left + x0) * 4 + c];
                        double p11 = src.Pixels[((top + y1) * src.Width + left + x1) * 4 + c];
                        double v = (p00 * (1 - tx) + p10 * tx) * (1 - ty) + (p01 * (1 - tx) + p11 * tx) * ty;
                        // Rounded, not truncated as in the shrink branch, so a blend of equal
                        // pixels returns the same value.
                        dst.Pixels[(y * size + x) * 4 + c] = (byte)Math.Round(v);
                    }
                }
            }
            return dst;
        }

        /// <summary>
        /// Top-down to bottom-up rows in place. The GL texture is uploaded bottom-up, and it is
        /// cheap to flip the thumbnail (it is already crop sized) once, before caching, instead of
        /// flipping the whole texture every frame the way the old uploader did.
        /// </summary>
        public static void FlipVertically(RgbaImage img)
        {
            int stride = img.Width * 4;
            var swap = new byte[stride];
            // Swaps row a with row b moving inward; the middle row of an odd height is left in
            // place.
            for (int a = 0, b = img.Height - 1; a < b; a++, b--)
            {
                Buffer.BlockCopy(img.Pixels, a * stride, swap, 0, stride);
                Buffer.BlockCopy(img.Pixels, b * stride, img.Pixels, a * stride, stride);
                Buffer.BlockCopy(swap, 0, img.Pixels, b * stride, stride);
            }
        }

        /// <summary>For thumbnail files: a busy thumbnail is a sharper result from a smaller file.</summary>
        public static byte[] EncodeJpeg(RgbaImage img, int quality = 90)
        {
            using var ms = new MemoryStream();
            // Four components go in; JPEG has no alpha, so transparency in the source is not kept
            // in the cached file.
            new ImageWriter().WriteJpg(img.Pixels, img.Width, img.Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            return ms.ToArray();
        }

        public static RgbaImage LoadSquare(string path, int size) =>
            CoverSquare(Decode(File.ReadAllBytes(path)), size);
    }

    /// <summary>
    /// The small square thumbnails the library list shows, one per distinct album art, kept as
    /// files so the next launch does not decode and resize a few thousand images again just to
    /// redraw a list. One quarter of the pixels of what it stands in for, so roughly an eighth of
    /// the bytes, so rows that scroll uploads quick, measured: the first visit to a page costs
    /// <c>rows x size²</c> texels of upload, and a fling repeats that page's draw rate many times over.
    /// </summary>
    public sealed class ThumbnailCache
    {
        public string Folder { get; }
        public int Size { get; }

        public ThumbnailCache(string folder, int size)
        {
            Folder = folder;
            Size = size;
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// The thumbnail for an image, decoding and resizing (and filling the cache) the first
        /// time; null if the file is not a readable image, which the caller treats exactly like a
        /// GPU upload failure (give up on it).
        /// </summary>
        public RgbaImage Get(string imagePath)
        {
            FileInfo src;
            try { src = new FileInfo(imagePath); if (!src.Exists) return null; }
            catch (Exception) { return null; }
            // The key folds in the source's length and write time, so a replaced image maps to a
            // new file name and the old thumbnail is just never read again.
            string file = Path.Combine(Folder, Key(imagePath, src.Length, src.LastWriteTimeUtc) + ".jpg");
            if (File.Exists(file)) try
            {
                var hit = ArtImages.Decode(File.ReadAllBytes(file));
                // A cached file of another size is ignored and rebuilt, so a changed Size never
                // serves a wrong-sized image.
                if (hit.Width == Size && hit.Height == Size) return hit;
            }
            catch (Exception) { /* unreadable: decode the source below */ }

            RgbaImage cover;
            try { cover = ArtImages.CoverSquare(ArtImages.Decode(File.ReadAllBytes(imagePath)), Size); }
            catch (Exception) { return null; }
            try
            {
                // Written to a unique temp name, then moved into place, so another run reading the
                // cache never sees a half-written JPEG.
                string tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(tmp, ArtImages.EncodeJpeg(cover));
                // If another writer got there first, its file is kept and ours discarded; Move
                // would throw on an existing target.
                if (File.Exists(file)) File.Delete(tmp); else File.Move(tmp, file);
            }
            catch (Exception) { /* a read-only home is still fine: this run just pays the decode */ }
            return cover;
        }

        /// <summary>
        /// The right thumbnail also follows the source image being replaced, so that part of the
        /// key is its size and time, and the rest of it is a cache version, so that changing what
        /// the thumbnail looks like invalidates every one cached even though no source changed.
        /// </summary>
        public string Key(string path, long length, DateTime modifiedUtc)
        {
            using var sha = SHA1.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                $"thumb-v1|{Size}|{path.Replace('\\', '/')}|{length}|{modifiedUtc.Ticks}"));
            var hex = new StringBuilder(40);
            foreach (byte b in hash) hex.Append(b.ToString("x2"));
            return hex.ToString();
        }
    }
}
