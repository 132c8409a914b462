using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;
using Strongbox.Core;

namespace Strongbox.Ui;

/// <summary>Pictures for the preview and for thumbnails, decoded from memory.</summary>
public static partial class Preview
{
    /// <summary>
    /// A picture decrypted into memory and decoded there; nothing is written to the disk. <paramref name="maxPixels"/>
    /// caps the longer side (a thumbnail asks for 240), and 0 keeps the picture's own size. The result is frozen,
    /// so a background thread can hand it to the window. Null when the file is over <see cref="MaxImage"/> or
    /// does not decode as a picture; damage and read errors are thrown, as from Read.
    /// </summary>
    public static BitmapSource? DecodeImage(Session s, Node n, int maxPixels)
    {
        if (n.Size > MaxImage) return null;
        byte[] raw = Read(s, n, MaxImage);
        try
        {
            using var ms = new MemoryStream(raw, false);
            // Only the size is read here, to know which side to cap before the real decode.
            var frame = BitmapDecoder.Create(ms, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            int w = frame.PixelWidth, h = frame.PixelHeight;
            ms.Position = 0;
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes everything in EndInit, so the decrypted bytes can be wiped as soon as this returns.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            // Decoding straight to the smaller size keeps a thumbnail from costing the full picture's memory.
            if (maxPixels > 0 && Math.Max(w, h) > maxPixels)
            {
                if (w >= h) img.DecodePixelWidth = maxPixels;
                else img.DecodePixelHeight = maxPixels;
            }
            img.EndInit();
            BitmapSource result = img;
            // The preview shows pixels one to one and only ever shrinks them, so a picture that says it is
            // 300 dpi would come out at a third of its size; it is given 96 dpi, one pixel per point.
            if (maxPixels == 0 && (Math.Abs(img.DpiX - 96) > 0.5 || Math.Abs(img.DpiY - 96) > 0.5))
            {
                int stride = (img.PixelWidth * img.Format.BitsPerPixel + 7) / 8;
                var pixels = new byte[stride * img.PixelHeight];
                img.CopyPixels(pixels, stride, 0);
                result = BitmapSource.Create(img.PixelWidth, img.PixelHeight, 96, 96, img.Format, img.Palette, pixels, stride);
                CryptographicOperations.ZeroMemory(pixels);
            }
            result.Freeze();
            return result;
        }
        // Whatever the decoders throw for a file that is not a picture they can read; running out of memory is
        // left to the caller, which says so.
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }
}
