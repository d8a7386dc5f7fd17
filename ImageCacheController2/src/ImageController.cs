using BarRaider.SdTools;
using SkiaSharp;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;

namespace ImageCacheController2
{
    /// <summary>
    /// Image cache shared by all keys and dials. Files are cached per path and loaded again when their
    /// write time or size changes; keys starting with '#' hold images stored with SaveImageToCache.
    /// GetImage returns a copy the caller owns, GetImageShared the cached bitmap, which callers must
    /// neither draw on nor dispose.
    /// </summary>
    public static class ImageController
    {
        private class CacheItem
        {
            public SKBitmap Image;
            public DateTime WriteTime;
            public long Length;
        }

        private static readonly Dictionary<string, CacheItem> cache = new Dictionary<string, CacheItem>();
        private static readonly object cacheLock = new object();

        public static SKBitmap GetImage(string contextID, string position, string path, bool addBorder = false)
        {
            lock (cacheLock)
            {
                return GetImageShared(contextID, position, path, addBorder)?.Copy();
            }
        }

        public static SKBitmap GetImageShared(string contextID, string position, string path, bool addBorder = false)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            lock (cacheLock)
            {
                if (path.StartsWith("#"))
                    return cache.TryGetValue(path, out CacheItem saved) ? saved.Image : null;

                string key = addBorder ? path + "|border" : path;
                try
                {
                    string file = Environment.ExpandEnvironmentVariables(path);
                    if (file.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                        file = new Uri(file).LocalPath;
                    var info = new FileInfo(file);
                    if (!info.Exists)
                    {
                        cache.Remove(key);
                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.WARN, $"ImageController:GetImage [{contextID} {position} Image not found '{path}']");
                        return null;
                    }

                    if (cache.TryGetValue(key, out CacheItem item) && item.WriteTime == info.LastWriteTimeUtc && item.Length == info.Length)
                        return item.Image;

                    // A replaced image is not disposed: callers may still hold the shared bitmap.
                    SKBitmap image;
                    using (var codec = SKCodec.Create(file))
                    {
                        image = codec == null ? null : SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
                    }
                    if (image == null)
                    {
                        MyLogger.Log(TracingLevel.WARN, $"ImageController:GetImage [{contextID} {position} Image cannot be decoded '{path}']");
                        return null;
                    }

                    if (addBorder)
                    {
                        using (var canvas = new SKCanvas(image))
                        using (var paint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 1 })
                        {
                            canvas.DrawRect(0.5f, 0.5f, image.Width - 1, image.Height - 1, paint);
                        }
                    }

                    cache[key] = new CacheItem { Image = image, WriteTime = info.LastWriteTimeUtc, Length = info.Length };
                    return image;
                }
                catch (Exception ex)
                {
                    MyLogger.Log(TracingLevel.ERROR, $"ImageController:GetImage [{contextID} {position} '{path}' Exception: {ex}]");
                    return null;
                }
            }
        }

        public static SKBitmap GetImage144(string contextID, string position, string path)
        {
            SKBitmap image = GetImage(contextID, position, path);
            SKBitmap ret = ResizeImage(image, 144, 144);
            if (ret != image)
                image.Dispose();
            return ret;
        }

        /// <summary>
        /// Stores a copy under the key, so the caller may dispose its bitmap.
        /// </summary>
        public static void SaveImageToCache(SKBitmap image, string key)
        {
            if (image == null || string.IsNullOrWhiteSpace(key))
                return;
            lock (cacheLock)
            {
                cache[key] = new CacheItem { Image = image.Copy() };
            }
        }

        /// <summary>
        /// Layers the images in list order on a copy of the first one. Blank paths are skipped, and
        /// so are missing images when skipMissing is set; otherwise a missing image gives null.
        /// </summary>
        public static SKBitmap CombineImages(string contextID, string position, List<string> paths, bool skipMissing)
        {
            SKBitmap result = null;
            foreach (string path in paths)
            {
                if (string.IsNullOrWhiteSpace(path))
                    continue;
                lock (cacheLock)
                {
                    SKBitmap image = GetImageShared(contextID, position, path);
                    if (image == null)
                    {
                        if (skipMissing)
                            continue;
                        result?.Dispose();
                        return null;
                    }
                    if (result == null)
                    {
                        result = image.Copy();
                        continue;
                    }
                    using (var canvas = new SKCanvas(result))
                    {
                        canvas.DrawBitmap(image, 0, 0);
                    }
                }
            }
            return result;
        }

        public static void Cleanup()
        {
            lock (cacheLock)
            {
                foreach (CacheItem item in cache.Values)
                    item.Image?.Dispose();
                cache.Clear();
            }
        }

        public static SKBitmap CreateBlankImage(int width, int height)
        {
            var image = new SKBitmap(width, height);
            image.Erase(SKColors.Transparent);
            return image;
        }

        public static SKBitmap CreateWhiteImage(int width, int height)
        {
            var image = new SKBitmap(width, height);
            image.Erase(SKColors.White);
            return image;
        }

        /// <summary>
        /// Returns the same bitmap when it already has the size, else a new one; the source is kept.
        /// </summary>
        public static SKBitmap ResizeImage(SKBitmap image, int width, int height)
        {
            if (image == null || (image.Width == width && image.Height == height))
                return image;
            return image.Resize(new SKImageInfo(width, height, image.ColorType, image.AlphaType), new SKSamplingOptions(SKCubicResampler.Mitchell));
        }

        public static SKBitmap StretchVerticalImage144_288(SKBitmap image)
        {
            return ResizeImage(image, 144, 288);
        }

        /// <summary>
        /// Scaled copy as a PNG data URI (thumbnails for the property inspector).
        /// </summary>
        public static string ScaleDownImage(SKBitmap image, int width, int height)
        {
            using (SKBitmap small = image == null ? null : image.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)))
            {
                return Tools.ImageToBase64(small, true);
            }
        }

        /// <summary>
        /// Turns the image about its centre, keeping its size.
        /// </summary>
        public static SKBitmap RotateImage(SKBitmap image, float degrees)
        {
            if (image == null)
                return null;
            SKBitmap ret = CreateBlankImage(image.Width, image.Height);
            using (var canvas = new SKCanvas(ret))
            using (var paint = new SKPaint { IsAntialias = true })
            {
                canvas.Translate(image.Width / 2f, image.Height / 2f);
                canvas.RotateDegrees(degrees);
                canvas.Translate(-image.Width / 2f, -image.Height / 2f);
                canvas.DrawBitmap(image, 0, 0, paint);
            }
            return ret;
        }

        /// <summary>
        /// Turns the image by quarter turns (clockwise for positive degrees); width and height swap
        /// for an odd number of quarters.
        /// </summary>
        public static SKBitmap RotateDialImage(SKBitmap image, int degrees)
        {
            if (image == null)
                return null;
            bool swap = Math.Abs(degrees) % 180 == 90;
            SKBitmap ret = CreateBlankImage(swap ? image.Height : image.Width, swap ? image.Width : image.Height);
            using (var canvas = new SKCanvas(ret))
            {
                canvas.Translate(ret.Width / 2f, ret.Height / 2f);
                canvas.RotateDegrees(degrees);
                canvas.DrawBitmap(image, -image.Width / 2f, -image.Height / 2f);
            }
            return ret;
        }

        /// <summary>
        /// A quarter turn clockwise: a vertical fader part becomes horizontal with its bottom on the
        /// left.
        /// </summary>
        public static SKBitmap RotateFlipImage(SKBitmap image)
        {
            return RotateDialImage(image, 90);
        }

        /// <summary>
        /// New bitmap with every pixel in the colour, keeping the image's alpha.
        /// </summary>
        public static SKBitmap ReColor(SKBitmap image, SKColor color)
        {
            if (image == null)
                return null;
            SKBitmap ret = CreateBlankImage(image.Width, image.Height);
            using (var canvas = new SKCanvas(ret))
            using (var paint = new SKPaint { ColorFilter = SKColorFilter.CreateBlendMode(color, SKBlendMode.SrcIn) })
            {
                canvas.DrawBitmap(image, 0, 0, paint);
            }
            return ret;
        }

        /// <summary>
        /// Replaces, in place, pixels whose red, green and blue are each within tolerance of
        /// oldColor by newColor, keeping their alpha.
        /// </summary>
        public static SKBitmap ReplaceColor(SKBitmap image, SKColor oldColor, SKColor newColor, int tolerance)
        {
            if (image == null)
                return null;
            SKColor[] pixels = image.Pixels;
            for (int i = 0; i < pixels.Length; i++)
            {
                SKColor p = pixels[i];
                if (Math.Abs(p.Red - oldColor.Red) <= tolerance && Math.Abs(p.Green - oldColor.Green) <= tolerance && Math.Abs(p.Blue - oldColor.Blue) <= tolerance)
                    pixels[i] = newColor.WithAlpha((byte)(p.Alpha * newColor.Alpha / 255));
            }
            image.Pixels = pixels;
            return image;
        }

        /// <summary>
        /// Pie from the centre, angles in degrees clockwise from east (270 is up), filled with color on
        /// a transparent bitmap.
        /// </summary>
        public static SKBitmap GetPieMask(float startAngle, float sweepAngle, int width, int height, SKColor color)
        {
            SKBitmap ret = CreateBlankImage(width, height);
            float r = (float)Math.Sqrt(width * width + height * height) / 2;
            using (var canvas = new SKCanvas(ret))
            using (var paint = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Fill })
            {
                canvas.DrawArc(new SKRect(width / 2f - r, height / 2f - r, width / 2f + r, height / 2f + r), startAngle, sweepAngle, true, paint);
            }
            return ret;
        }

        /// <summary>
        /// New bitmap holding the ring only where the pie mask is drawn.
        /// </summary>
        public static SKBitmap MergePieAndRing(SKBitmap ring, SKBitmap pie)
        {
            SKBitmap ret = CreateBlankImage(ring.Width, ring.Height);
            using (var canvas = new SKCanvas(ret))
            using (var paint = new SKPaint { BlendMode = SKBlendMode.DstIn })
            {
                canvas.DrawBitmap(ring, 0, 0);
                canvas.DrawBitmap(pie, 0, 0, paint);
            }
            return ret;
        }

        /// <summary>
        /// Copy with the image squeezed between a top band of top pixels and a bottom band of bottom
        /// pixels, size pixels high in all. Blank colours leave a band transparent.
        /// </summary>
        public static SKBitmap MakeSpaceForPadding(SKBitmap image, int top, int bottom, string topColor, string bottomColor, int size)
        {
            if (image == null)
                return null;
            SKBitmap ret = CreateBlankImage(image.Width, size);
            using (var canvas = new SKCanvas(ret))
            {
                FillBand(canvas, new SKRect(0, 0, image.Width, top), topColor);
                FillBand(canvas, new SKRect(0, size - bottom, image.Width, size), bottomColor);
                canvas.DrawBitmap(image, new SKRect(0, top, image.Width, size - bottom));
            }
            return ret;
        }

        /// <summary>
        /// Copy with the image squeezed above a bottom band of padding pixels. Given both colours,
        /// the band's left half (lower key) takes leftColor and its right half (upper key) rightColor.
        /// </summary>
        public static SKBitmap MakeSpaceForHorizontalPadding(SKBitmap image, int padding, string leftColor = null, string rightColor = null)
        {
            if (image == null)
                return null;
            int w = image.Width, h = image.Height;
            SKBitmap ret = CreateBlankImage(w, h);
            using (var canvas = new SKCanvas(ret))
            {
                if (rightColor == null)
                    FillBand(canvas, new SKRect(0, h - padding, w, h), leftColor);
                else
                {
                    FillBand(canvas, new SKRect(0, h - padding, w / 2, h), leftColor);
                    FillBand(canvas, new SKRect(w / 2, h - padding, w, h), rightColor);
                }
                canvas.DrawBitmap(image, new SKRect(0, 0, w, h - padding));
            }
            return ret;
        }

        private static void FillBand(SKCanvas canvas, SKRect rect, string color)
        {
            if (string.IsNullOrWhiteSpace(color) || rect.Height <= 0)
                return;
            using (var paint = new SKPaint { Color = GetColorFromARGB(color) })
            {
                canvas.DrawRect(rect, paint);
            }
        }

        /// <summary>
        /// The upper key's 144 pixels of a two-key image: the top of a tall one, the right of a wide one.
        /// </summary>
        public static SKBitmap GetUpper144(SKBitmap image)
        {
            return image.Width > image.Height ? Crop(image, SKRectI.Create(image.Width - 144, 0, 144, image.Height)) : Crop(image, SKRectI.Create(0, 0, image.Width, 144));
        }

        public static SKBitmap GetLower144(SKBitmap image)
        {
            return image.Width > image.Height ? Crop(image, SKRectI.Create(0, 0, 144, image.Height)) : Crop(image, SKRectI.Create(0, image.Height - 144, image.Width, 144));
        }

        public static SKBitmap GetUpperHalf(SKBitmap image)
        {
            return Crop(image, SKRectI.Create(0, 0, image.Width, image.Height / 2));
        }

        private static SKBitmap Crop(SKBitmap image, SKRectI rect)
        {
            SKBitmap ret = CreateBlankImage(rect.Width, rect.Height);
            using (var canvas = new SKCanvas(ret))
            {
                canvas.DrawBitmap(image, rect, new SKRect(0, 0, rect.Width, rect.Height));
            }
            return ret;
        }

        /// <summary>
        /// "#AARRGGBB", "#RRGGBB" (the '#' may be left out); blank or unreadable text gives transparent.
        /// </summary>
        public static SKColor GetColorFromARGB(string argb)
        {
            return SKColor.TryParse(argb?.Trim() ?? string.Empty, out SKColor color) ? color : SKColors.Transparent;
        }

        /// <summary>
        /// "#RRGGBBAA" or "#RRGGBB" as the settings' colour pickers write them.
        /// </summary>
        public static SKColor GetColorFromRGBA(string rgba)
        {
            string hex = rgba?.Trim().TrimStart('#') ?? string.Empty;
            if (hex.Length == 8)
                hex = hex.Substring(6) + hex.Substring(0, 6);
            return GetColorFromARGB(hex);
        }
    }
}
