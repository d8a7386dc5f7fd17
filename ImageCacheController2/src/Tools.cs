/*
 * Turns SkiaSharp bitmaps into strings: a lowercase hex SHA-512 digest of the PNG-encoded image,
 * or the PNG bytes in Base64, optionally as a data URI. Both return null for a null bitmap; only
 * the hash path catches and logs exceptions, returning null.
 */
using BarRaider.SdTools;
using SkiaSharp;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace ImageCacheController2
{
    public class Tools
    {
        private const string HEADER_PREFIX = @"data:image/png;base64,";
        public static string ImageToSHA512(SKBitmap image)
        {
            if (image == null)
            {
                return null;
            }
            try
            {
                using (var ms = new MemoryStream())
                {
                    // The digest covers the encoded PNG bytes, so it depends on encoder output as
                    // well as on the pixels.
                    image.Encode(ms, SKEncodedImageFormat.Png, 100);
                    return BytesToSHA512(ms.ToArray());
                }

            }
            catch (Exception e)
            {
                Logger.Instance.Log(TracingLevel.ERROR, $"Tools:ImageToSHA512 [Exception: {e}]", false);
            }
            return null;
        }

        private static string BytesToSHA512(byte[] byteStream)
        {
            try
            {
                using (SHA512 sha512Hash = SHA512.Create())
                {
                    byte[] bytesHashed = sha512Hash.ComputeHash(byteStream);
                    // BitConverter yields dash-separated pairs such as "AB-0F"; stripping the
                    // dashes and lowering gives "ab0f", so 64 hash bytes become 128 characters.
                    return BitConverter.ToString(bytesHashed).Replace("-", "").ToLowerInvariant();
                }
            }

            catch (Exception ex)
            {
                Logger.Instance.Log(TracingLevel.ERROR, $"Tools:BytesToSHA512 [Exception: {ex}]", false);
            }
            return null;
        }

        public static string ImageToBase64(SKBitmap image, bool addHeaderPrefix)
        {
            if (image == null)
            {
                return null;
            }

            using (SKPixmap pixmap = image.PeekPixels())
            {
                // No row filtering and compression level 1 favor encoding speed over output size.
                SKPngEncoderOptions options = new SKPngEncoderOptions(SKPngEncoderFilterFlags.None, 1);
                using (var data = pixmap.Encode(options))
                {
                    // A failed encode yields null, which is returned as is.
                    if (data == null)
                    {
                        return null;
                    }

                    string base64 = Convert.ToBase64String(data.AsSpan(), Base64FormattingOptions.None);
                    // With the prefix, the result is a complete PNG data URI.
                    return (addHeaderPrefix) ? $"{HEADER_PREFIX}{base64}" : base64;
                }
            }
        }

    }
}
