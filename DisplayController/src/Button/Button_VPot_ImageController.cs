/*
 * Renders the images for a rotary pot button and for its LED ring. GetImage stacks several layers:
 * a background, a pie-masked ring from GetRingImage that marks the pot position, an optional fixed
 * direction image, and the knob image that GetRotatedImage turns to the position. Both angle
 * methods use one scale: 270 minus MaxAngle plus DegreesPerPercent times PositionPercent, with the
 * knob leaving out the 270. GetPotLedImage maps a mode and a value from 0 to 11 onto LED file
 * numbers through the lazily built PotImages table and names the composed image by a cache key. On
 * a cache miss it builds the image from a sprite sheet, from per-position files or from single LED
 * layers, and SplitImage cuts a sheet into the 12 cells the sheet branches need.
 */
using BarRaider.SdTools;
using Midi;
using SkiaSharp;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DisplayController.Button
{
    public class Button_VPot_ImageController
    {
        /// <summary>
        /// Built once when the class is first used; GetPotLedImage returns this same instance, not
        /// a new bitmap, whenever it has no base image path to fall back on.
        /// </summary>
        public static SKBitmap DefaultBackgroundImage = ImageCacheController2.ImageController.CreateWhiteImage(144,144);

        /// <summary>
        /// Backing store for PotImages; stays null until that property is first read.
        /// </summary>
        private static List<Data.PotImage> potImages;

        /// <summary>
        /// Returns the pie image displayed behind the 4x image
        /// </summary>
        /// <param name="contextID"></param>
        /// <param name="position"></param>
        /// <param name="VPotConfiguration"></param>
        /// <param name="VPotState"></param>
        /// <returns></returns>
        private static SKBitmap GetRingImage(string contextID, string position, Button_VPot_ConfigurationItem VPotConfiguration, Button_VPot_StateItem VPotState)
        {
            // None means the pot has no meter, so GetImage draws no ring layer.
            if (VPotConfiguration.PotType == Data.VPotItem.eType.None)
                return null;

            // A missing RingImage setting and an image that cannot be loaded both end in null, and
            // GetImage then skips the meter layer.
            using (SKBitmap ringIamge = !string.IsNullOrWhiteSpace(VPotConfiguration.RingImage) ? ImageCacheController2.ImageController.GetImage(contextID, position, VPotConfiguration.RingImage) : null)
            {
                if (ringIamge == null)
                    return null;

                // final_offsetAngle is where the pie mask starts and final_totalSpanAngle is how
                // far it sweeps; 270 minus MaxAngle is the start for 0 percent in every type but
                // Spread.
                float final_offsetAngle = 0;
                float final_totalSpanAngle = 0;
                // Centre of travel in percent, the point Pan grows its arc out from.
                var meterPosition = 50.0f;
                switch (VPotConfiguration.PotType)
                {
                    case Data.VPotItem.eType.Volume:
                        {
                            // Volume fills from the start of travel to the position; with MaxAngle
                            // 135, DegreesPerPercent 2.7 and 40 percent, the arc starts at 135 and
                            // sweeps 108.
                            final_offsetAngle = 270 - VPotConfiguration.MaxAngle;
                            final_totalSpanAngle = VPotConfiguration.DegreesPerPercent * VPotState.PositionPercent;
                            // An arc narrower than MinWidth is widened to MinWidth and shifted
                            // back by half the added width, so its centre stays put; with MinWidth
                            // 10 at 2 percent, the sweep of 5.4 becomes 10 starting at 132.7.
                            if (final_totalSpanAngle < VPotConfiguration.MinWidth)
                            {
                                final_offsetAngle -= (VPotConfiguration.MinWidth - final_totalSpanAngle) / 2;
                                final_totalSpanAngle = VPotConfiguration.MinWidth;
                            }
                            break;
                        }
                    case Data.VPotItem.eType.Pan:
                        {
                            // Pan draws between the centre and the position on whichever side it
                            // lies, so the smaller percentage gives the start and the larger one
                            // the end.
                            float smallolPosition = Math.Min(meterPosition, VPotState.PositionPercent);
                            float bigPosition = Math.Max(meterPosition, VPotState.PositionPercent);


                            // Start of a MinWidth arc centred on 50 percent, used when the
                            // position sits too close to the centre to show a visible arc of its
                            // own.
                            float alternateOffsetAngle = 270 - VPotConfiguration.MaxAngle + (VPotConfiguration.DegreesPerPercent * meterPosition) - (VPotConfiguration.MinWidth / 2);
                            // With MaxAngle 135 and DegreesPerPercent 2.7, 30 percent gives a
                            // start of 216 and a span of 54 up to the centre at 270.
                            float degreeOffset = 270 - VPotConfiguration.MaxAngle + (VPotConfiguration.DegreesPerPercent * smallolPosition);
                            float degreeSpan = VPotConfiguration.DegreesPerPercent * (bigPosition - smallolPosition);

                            final_offsetAngle = degreeOffset;
                            final_totalSpanAngle = degreeSpan;

                            // Only a span narrower than MinWidth is adjusted; with MinWidth 10 and
                            // the scale above, the arc centred on the midpoint starts at 265.
                            if (degreeSpan < VPotConfiguration.MinWidth)
                            {
                                // A position left of that centred arc keeps its own start and is
                                // widened to the right; 47 percent, with a start of 261.9, is an
                                // example.
                                if (degreeOffset < alternateOffsetAngle)
                                    final_totalSpanAngle = VPotConfiguration.MinWidth;
                                else if (smallolPosition == meterPosition && degreeSpan > VPotConfiguration.MinWidth / 2)
                                {
                                    // A position right of centre with more than half of MinWidth
                                    // to show moves its start back; at 52 percent the span 5.4
                                    // gives a start of 265.4, so the widened arc still ends at the
                                    // position.
                                    final_offsetAngle -= (VPotConfiguration.MinWidth - degreeSpan);
                                    final_totalSpanAngle = VPotConfiguration.MinWidth;
                                }
                                else
                                {
                                    // Positions just beside the centre, such as 49 or 51 percent,
                                    // show the MinWidth arc centred on 50 percent.
                                    final_offsetAngle = alternateOffsetAngle;
                                    final_totalSpanAngle = VPotConfiguration.MinWidth;

                                }
                                final_totalSpanAngle = VPotConfiguration.MinWidth;
                            }
                            break;
                        }
                    case Data.VPotItem.eType.Single:
                        {
                            final_totalSpanAngle = VPotConfiguration.MinWidth;
                            // Single shows a fixed MinWidth marker centred on the position angle
                            // rather than a filled arc.
                            final_offsetAngle = 270 - VPotConfiguration.MaxAngle + (VPotConfiguration.DegreesPerPercent * VPotState.PositionPercent) - (VPotConfiguration.MinWidth / 2);
                            break;
                        }
                    case Data.VPotItem.eType.Spread:
                        {
                            // Spread grows the arc from 270 out to both sides at half of
                            // DegreesPerPercent per side, so MaxAngle plays no part.
                            float degreesPerPercent = VPotConfiguration.DegreesPerPercent / 2;
                            // With DegreesPerPercent 2.7 and 40 percent, each side gets 54, so the
                            // arc starts at 216, sweeps 108 and stays centred on 270.
                            final_offsetAngle = 270 - (degreesPerPercent * VPotState.PositionPercent);
                            final_totalSpanAngle = (degreesPerPercent * VPotState.PositionPercent) * 2;
                            // Widened to MinWidth the same way as Volume, keeping its centre on
                            // 270.
                            if (final_totalSpanAngle < VPotConfiguration.MinWidth)
                            {
                                final_offsetAngle -= (VPotConfiguration.MinWidth - final_totalSpanAngle) / 2;
                                final_totalSpanAngle = VPotConfiguration.MinWidth;
                            }
                            break;
                        }
                }

                // The mask is made the same size as the ring image so the two line up when
                // MergePieAndRing combines them; the ring and the mask are disposed when their
                // blocks end, and the merged bitmap goes to the caller.
                using (SKBitmap maskBitmap = ImageCacheController2.ImageController.GetPieMask(final_offsetAngle, final_totalSpanAngle, ringIamge.Width, ringIamge.Height, SKColors.Blue))
                {
                    SKBitmap bmp = ImageCacheController2.ImageController.MergePieAndRing(ringIamge, maskBitmap);
                    return bmp;
                }
            }
        }

        public static SKBitmap GetImage(string contextID, string position, Button_VPot_ConfigurationItem VPotConfiguration, Button_VPot_StateItem VPotState)
        {
            // Layers are drawn straight onto this bitmap, which becomes the result; without a
            // BackgroundImage setting a 144x144 blank is used.
            SKBitmap resultBMP = !string.IsNullOrWhiteSpace(VPotConfiguration.BackgroundImage) ? ImageCacheController2.ImageController.GetImage(contextID, position, VPotConfiguration.BackgroundImage) : ImageCacheController2.ImageController.CreateBlankImage(144, 144);

                // A null bitmap is logged as a missing background image and then returned as is,
                // so callers must handle null.
                if (resultBMP != null)
                {
                    // Both layers are made before drawing starts and are disposed once the canvas
                    // work is done; either one can be null, and null layers are skipped.
                    using (var potImage = GetRotatedImage(contextID, position, VPotConfiguration, VPotState))
                    {
                        using (var ringImage = GetRingImage(contextID, position, VPotConfiguration, VPotState))
                        {
                            using (SKCanvas canvas = new SKCanvas(resultBMP))
                            {
                                //backgroundImage
                                if (string.IsNullOrWhiteSpace(VPotConfiguration.BackgroundImage))
                                {
                                    // A blank background is filled with opaque white so the ring
                                    // and the knob sit on a solid ground.
                                    using (SKPaint fillPaint = new SKPaint())
                                    {
                                        fillPaint.Color = SKColors.White;

                                        canvas.DrawRect(0, 0, resultBMP.Width, resultBMP.Height, fillPaint);
                                    }
                                }

                                //meter
                                if (ringImage != null)
                                {
                                    // Drawing order sets the stacking: white fill, ring, fixed
                                    // direction image, then the knob on top.
                                    canvas.DrawBitmap(ringImage, 0, 0);
                                }

                                //Fixed Image
                                if (VPotConfiguration.showFixedDirection)
                                {
                                    // The state's isCW picks the clockwise or the
                                    // counter-clockwise picture.
                                    var fixedImagePath = VPotState.isCW ? VPotConfiguration.FixedImageCW : VPotConfiguration.FixedImageCCW;

                                    // A path that is empty or cannot be loaded leaves this layer
                                    // out.
                                    using (SKBitmap fixedImage = ImageCacheController2.ImageController.GetImage(contextID, position, fixedImagePath, false))
                                    {
                                        if (fixedImage != null)
                                        {
                                            canvas.DrawBitmap(fixedImage, 0, 0);
                                        }
                                    }
                                }

                                //rotarty image
                                if (potImage != null)
                                {
                                    canvas.DrawBitmap(potImage, 0, 0);
                                }
                            }
                        }
                    }

                }
                else
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(MyLogger.MyTracingLevel.WARN, $"ImageController:GetRotaryImage [{contextID} {position} Rotary background image cannot be found. '{VPotConfiguration.BackgroundImage}']");
                }

                return resultBMP;
        }

        /// <summary>
        /// Loads the knob image, can stamp a direction overlay on it, and returns RotateImage's
        /// result for the position angle; returns null when no RotaryImage is set or it cannot be
        /// loaded.
        /// </summary>
        private static SKBitmap GetRotatedImage(string contextID, string position, Button_VPot_ConfigurationItem VPotConfiguration, Button_VPot_StateItem VPotState)
        {
            SKBitmap resultBMP = !string.IsNullOrWhiteSpace(VPotConfiguration.RotaryImage) ? ImageCacheController2.ImageController.GetImage(contextID, position, VPotConfiguration.RotaryImage) : null;
            if (resultBMP == null)
                return null;

            // The overlay is drawn onto the knob before rotation, so it turns with the knob.
            if (VPotConfiguration.showRotatingDirection)
            {
                var rotaterImagePath = VPotState.isCW ? VPotConfiguration.RotatingImageCW : VPotConfiguration.RotatingImageCCW;
                if (!string.IsNullOrWhiteSpace(rotaterImagePath))
                {
                    using (SKBitmap rotaterImage = ImageCacheController2.ImageController.GetImage(contextID, position, rotaterImagePath, false))
                    {
                        if (rotaterImage != null)
                        {
                            using (SKCanvas canvas = new SKCanvas(resultBMP))
                            {
                                canvas.DrawBitmap(rotaterImage, 0, 0);
                            }
                        }
                    }
                }
            }
            // Same scale as the ring without the 270 offset; with MaxAngle 135 and
            // DegreesPerPercent 2.7, 50 percent gives 0 and 0 percent gives -135.
            float pieChartDegrees =  -VPotConfiguration.MaxAngle + (VPotConfiguration.DegreesPerPercent * VPotState.PositionPercent);
            // Negative angles are moved into the range 0 to 360, so -135 becomes 225.
            if (pieChartDegrees < 0)
                pieChartDegrees += 360;

            var qqq = ImageCacheController2.ImageController.RotateImage(resultBMP, pieChartDegrees);
            // The unrotated source is disposed here because only the rotated bitmap is returned.
            resultBMP?.Dispose();
            return qqq;
        }

        /// <summary>
        /// Return Image for LEDs in Pots
        /// </summary>
        /// <param name="baseImagePath"></param>
        /// <param name="potImageFolder"></param>
        /// <param name="mode"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static SKBitmap GetPotLedImage(string contextID, string position, string baseImagePath, string potImageFolder, MCUVPot.eMode mode, int value)
        {
            // Without an LED folder there is nothing to compose, so the base image, or the shared
            // default, is shown as is.
            if (string.IsNullOrWhiteSpace(potImageFolder))
            {
                return string.IsNullOrWhiteSpace(baseImagePath) ? DefaultBackgroundImage : ImageCacheController2.ImageController.GetImage(contextID, position, baseImagePath);
            }

            // Only VolumeDot, BoostCut and WrapDot with values 0 to 11 have entries; any other
            // mode or value, such as 12, falls back to the base image.
            var potImage = PotImages.Where(p => p.Mode == mode && value == p.Position).FirstOrDefault();
            if (potImage == null)
            {
                return string.IsNullOrWhiteSpace(baseImagePath) ? DefaultBackgroundImage : ImageCacheController2.ImageController.GetImage(contextID, position, baseImagePath);
            }

            // Key format: '#', then the base path or the word DefaultBackgroundImage, then '|' and
            // the folder, then '|' and each lit LED number. BoostCut value 3 with no base and
            // folder F gives #DefaultBackgroundImage|F|3|4|5|6.
            StringBuilder sb = new StringBuilder();
            sb.Append('#').Append(string.IsNullOrWhiteSpace(baseImagePath) ? "DefaultBackgroundImage" : baseImagePath);
            sb.Append('|').Append(potImageFolder);
            foreach (var i in potImage.FileNumbers)
            {
                sb.Append('|').Append(i.ToString());
            }
            
            string cacheKey = sb.ToString();
            var retVal = ImageCacheController2.ImageController.GetImage(contextID, position, cacheKey);
            // When nothing comes back for the key, the image is built from the first source found
            // in the folder: LED_All.png, then FULL_All.png, then FULL0.png with FULLn.png files,
            // and otherwise separate LED layers.
            if (retVal == null)
            {
                // Check if image is sliceable
                var slicedPath = Path.Combine(potImageFolder, "LED_All.png");
                if (File.Exists(slicedPath))
                {
                    // One load of the sheet fills the cache for all 12 positions of this mode, so
                    // later values are served from the cache.
                    var sliced = SplitImage(contextID, position, slicedPath);
                    if (sliced?.Count == 12)
                    {
                        // Slice 0 is the unlit base, drawn under each of slices 0 to 11, so
                        // position 0 shows the base alone.
                        for (int idx = 0; idx < 12; idx++)
                        {
                            // Each position starts from a fresh copy so slice 0 is never drawn
                            // over and can serve as the base for every position; each slice in the
                            // sheet must therefore show a position's whole lit pattern, not a
                            // single LED.
                            using (SKBitmap bmp = sliced[0].Copy())
                            {
                                using (SKCanvas canvas = new SKCanvas(bmp))
                                {
                                    canvas.DrawBitmap(sliced[idx], 0, 0);
                                }

                                // The key for position idx is rebuilt in the same format as
                                // cacheKey, so the lookup after the loop finds the requested value
                                // among the 12 saved images.
                                sb = new StringBuilder();
                                sb.Append('#').Append(string.IsNullOrWhiteSpace(baseImagePath) ? "DefaultBackgroundImage" : baseImagePath);
                                sb.Append('|').Append(potImageFolder);
                                var potImageTmp = PotImages.Where(p => p.Mode == mode && p.Position == idx).FirstOrDefault();
                                if (potImageTmp != null)
                                {
                                    foreach (var i in potImageTmp.FileNumbers)
                                    {
                                        sb.Append('|').Append(i.ToString());
                                    }
                                }

                                var imageKey = sb.ToString();
                                ImageCacheController2.ImageController.SaveImageToCache(bmp, imageKey);
                            }
                        }
                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.DEBUG, $"ImageController:GetImage [{contextID} Image '{slicedPath}' sliced into 12 images]");
                        // The requested value is one of the 12 positions just saved, so this
                        // second lookup reads the freshly cached image.
                        retVal = ImageCacheController2.ImageController.GetImage(contextID, position, cacheKey);
                        foreach (var slice in sliced) slice.Dispose();
                        sliced = new List<SKBitmap>();
                    }
                    else
                    {
                        MyLogger.Log(TracingLevel.WARN, $"ImageController:GetImage [{contextID} {position} Image '{slicedPath}' could not be slices into 12 images]");
                        sliced?.ForEach(s => s.Dispose());
                    }

                }
                else
                {
                    var slicedPath2 = Path.Combine(potImageFolder, "FULL_All.png");
                    if (File.Exists(slicedPath2))
                    {
                        // FULL_All.png holds 12 finished images, so each slice is cached as it is,
                        // with no base drawn under it.
                        var sliced = SplitImage(contextID, position, slicedPath2);
                        if (sliced?.Count == 12)
                        {
                            for (int idx = 0; idx < 12; idx++)
                            {
                                using (var bmp = sliced[idx].Copy())
                                {
                                    sb = new StringBuilder();
                                    sb.Append('#').Append(string.IsNullOrWhiteSpace(baseImagePath) ? "DefaultBackgroundImage" : baseImagePath);
                                    sb.Append('|').Append(potImageFolder);
                                    var potImageTmp = PotImages.Where(p => p.Mode == mode && p.Position == idx).FirstOrDefault();
                                    if (potImageTmp != null)
                                    {
                                        foreach (var i in potImageTmp.FileNumbers)
                                        {
                                            sb.Append('|').Append(i.ToString());
                                        }
                                    }

                                    var imageKey = sb.ToString();
                                    ImageCacheController2.ImageController.SaveImageToCache(sliced[idx], imageKey);
                                }
                            }
                            if (MyLogger.ShouldILog)
                                MyLogger.Log(TracingLevel.DEBUG, $"ImageController:GetImage [{contextID} Image '{slicedPath2}' sliced into 12 images]");
                            retVal = ImageCacheController2.ImageController.GetImage(contextID, position, cacheKey);
                            sliced = new List<SKBitmap>();
                        }
                        else
                        {
                            MyLogger.Log(TracingLevel.WARN, $"ImageController:GetImage [{contextID} {position} Image '{slicedPath2}' could not be slices into 12 images]");
                        }
                    }
                    else
                    {
                        // The presence of FULL0.png selects this branch; the file for the
                        // requested value, such as FULL7.png, is then loaded and cached only if it
                        // is found.
                        var fieldName = Path.Combine(potImageFolder ?? string.Empty, $"FULL{value}.png");
                        if (File.Exists(Path.Combine(potImageFolder, "FULL0.png")))
                        {
                            retVal = ImageCacheController2.ImageController.GetImage(contextID, position, fieldName);
                            if (retVal != null)
                            {
                                ImageCacheController2.ImageController.SaveImageToCache(retVal, cacheKey);
                            }
                        }
                        else
                        {

                            // Layers in drawing order: the base first, LED0 as the unlit ring,
                            // then one LED file per lit number; WrapDot value 3 adds LED1 to LED3.
                            List<string> images = new List<string>();

                            //background first
                            images.Add(baseImagePath);
                            images.Add(Path.Combine(potImageFolder ?? string.Empty, $"LED0.png"));
                            foreach (var i in potImage.FileNumbers)
                            {
                                images.Add(Path.Combine(potImageFolder ?? string.Empty, $"LED{i}.png"));
                            }
                            // The combined bitmap is saved under the key so the next request for
                            // this mode and value skips the composition.
                            retVal = ImageCacheController2.ImageController.CombineImages(contextID, position, images, true);

                            if (retVal != null)
                            {
                                ImageCacheController2.ImageController.SaveImageToCache(retVal, cacheKey);
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Takes the image at the specified path (must consist of up to 12 equal images in a row), and divides it into [] images
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static List<SKBitmap> SplitImage(string contextID, string position, string path)
        {
            // Cuts a sheet into 12 equal cells, ordered row by row from the top left, so the cell
            // index is the row times the column count plus the column.
            List<SKBitmap> retVal = new List<SKBitmap>();

            using (var image = ImageCacheController2.ImageController.GetImage(contextID, position, path))
            {
                // 6 columns by 2 rows is used when no other layout matches.
                int xCount = 6;
                int yCount = 2;

                // Each test asks, using integer division, whether that grid gives square cells. A
                // 432x576 sheet gives 144 and 144, so it is read as 3 by 4; an 864x288 sheet
                // matches no test and stays 6 by 2 with 144x144 cells.
                if (image.Width / 3 == image.Height / 4)
                {
                    xCount = 3;
                    yCount = 4;
                }
                else if (image.Width / 4 == image.Height / 3)
                {
                    xCount = 4;
                    yCount = 3;
                }
                else if (image.Width / 2 == image.Height / 6)
                {
                    xCount = 2;
                    yCount = 6;
                }
                else if (image.Width == image.Height / 12)
                {
                    xCount = 1;
                    yCount = 12;
                }
                else if (image.Width / 12 == image.Height)
                {
                    xCount = 12;
                    yCount = 1;
                }

                // Integer division drops any leftover pixels at the right or bottom edge.
                var width = image.Width / xCount;
                var height = image.Height / yCount;

                for (var iY = 0; iY < yCount; iY++)
                {
                    for (var iX = 0; iX < xCount; iX++)
                    {

                        // Each slice is a new bitmap of cell size and belongs to the returned
                        // list, whose caller disposes it.
                        SKBitmap imageSlice = ImageCacheController2.ImageController.CreateBlankImage(width, height);
                        using (SKCanvas canvas = new SKCanvas(imageSlice))
                        {
                            // Copies the source rectangle of cell iX, iY onto the whole slice.
                            canvas.DrawImage(SKImage.FromBitmap(image), new SKRect(iX * width, iY * height, (iX + 1) * width, (iY + 1) * height), new SKRect(0, 0, width, height));
                        }
                        retVal.Add(imageSlice);
                    }
                }

            }

            return retVal;
        }

        /// <summary>
        /// Lazily built lookup from a mode and a position to the LED file numbers lit at that
        /// position.
        /// </summary>
        private static List<Data.PotImage> PotImages
        {
            get
            {
                if (potImages == null)
                {
                    InitPotLedImages();
                }

                return potImages;
            }
        }

        private static void InitPotLedImages()
        {
            potImages = new List<Data.PotImage>();
            // VolumeDot lights only the LED whose number equals the position.
            potImages.Add(new Data.PotImage(MCUVPot.eMode.VolumeDot, 0, new List<int> { 0 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.VolumeDot, 1, new List<int> { 1 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.VolumeDot, 2, new List<int> { 2 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.VolumeDot, 3, new List<int> { 3 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.VolumeDot, 4, new List<int> { 4 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.VolumeDot, 5, new List<int> { 5 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.VolumeDot, 6, new List<int> { 6 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.VolumeDot, 7, new List<int> { 7 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.VolumeDot, 8, new List<int> { 8 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.VolumeDot, 9, new List<int> { 9 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.VolumeDot, 10, new List<int> { 10 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.VolumeDot, 11, new List<int> { 11 }));

            // BoostCut treats LED 6 as the centre: below it the lit run goes from the position up
            // to 6, above it from 6 up to the position, and position 0 lights only LED 0.
            potImages.Add(new Data.PotImage(MCUVPot.eMode.BoostCut, 0, new List<int> { 0 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.BoostCut, 1, new List<int> { 1, 2, 3, 4, 5, 6 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.BoostCut, 2, new List<int> { 2, 3, 4, 5, 6 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.BoostCut, 3, new List<int> { 3, 4, 5, 6 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.BoostCut, 4, new List<int> { 4, 5, 6 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.BoostCut, 5, new List<int> { 5, 6 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.BoostCut, 6, new List<int> { 6 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.BoostCut, 7, new List<int> { 6, 7 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.BoostCut, 8, new List<int> { 6, 7, 8 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.BoostCut, 9, new List<int> { 6, 7, 8, 9 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.BoostCut, 10, new List<int> { 6, 7, 8, 9, 10 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.BoostCut, 11, new List<int> { 6, 7, 8, 9, 10, 11 }));

            // WrapDot fills from LED 1 up to the position, so position 5 lights LEDs 1 to 5;
            // position 0 lights only LED 0.
            potImages.Add(new Data.PotImage(MCUVPot.eMode.WrapDot, 0, new List<int> { 0 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.WrapDot, 1, new List<int> { 1 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.WrapDot, 2, new List<int> { 1, 2 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.WrapDot, 3, new List<int> { 1, 2, 3 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.WrapDot, 4, new List<int> { 1, 2, 3, 4 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.WrapDot, 5, new List<int> { 1, 2, 3, 4, 5 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.WrapDot, 6, new List<int> { 1, 2, 3, 4, 5, 6 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.WrapDot, 7, new List<int> { 1, 2, 3, 4, 5, 6, 7 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.WrapDot, 8, new List<int> { 1, 2, 3, 4, 5, 6, 7, 8 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.WrapDot, 9, new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.WrapDot, 10, new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }));
            potImages.Add(new Data.PotImage(MCUVPot.eMode.WrapDot, 11, new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 }));
        }
    }
}
