using BarRaider.SdTools;
using Newtonsoft.Json;
using StreamDeckLogger;
using System;
using System.Linq;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Key version of the v-pot drawing. It loads pictures through GetImage144, and it can add
    /// direction overlays.
    /// </summary>
    internal class VPot_Display
    {

        #region V-Pot Ring paint
        /// <summary>
        /// Same angle rules as the dial ring in ImageController. Changes to one should be made to
        /// both.
        /// </summary>
        private static SkiaSharp.SKBitmap GetButtonRingImage(string contextID , string position, DisplayController.Data.VPotItem item, int value127)
        {
            if (item.PotType == DisplayController.Data.VPotItem.eType.NoMarker) return null;

            using (SkiaSharp.SKBitmap ringImage = !string.IsNullOrWhiteSpace(item.RingImage) ? ImageCacheController2.ImageController.GetImage144(contextID, position, item.RingImage) : null)
            {
                if (ringImage == null) return null;
                float startAngle = 0;
                float sweepAngle = 0;
                // The zero line is north (up), midSteps defines where the middles is on the dial is
                float midStep = item.MidiSteps / 2;
                
                switch (item.PotType)
                {
                    case DisplayController.Data.VPotItem.eType.BarFromStart:
                        // Example: v-pot has 15 steps and max angle is 140 degrees. 140/15 = 9.3333 degrees per midi step
                        startAngle = 270 - item.MaxAngle;
                        sweepAngle = item.DegreesPerMidiStep * value127;
                        // ensure the horizontal bar has a minimum width
                        if (sweepAngle < item.MinWidth)
                        {
                            // The bar is widened equally on both sides to reach the minimum width.
                            startAngle -= (item.MinWidth - sweepAngle) / 2;
                            sweepAngle = item.MinWidth;
                        }
                        break;
                    case DisplayController.Data.VPotItem.eType.BarInDirection:
                        // Shows a movable bar between the center and the position value
                        // End position is always east in my code. There is no test for west.
                        // So to keep it simple always make east the max position
                        float min = Math.Min(midStep, value127);
                        float max = Math.Max(midStep, value127);
                        float centreAngle = 270 - item.MaxAngle + item.DegreesPerMidiStep * midStep - item.MinWidth / 2f;
                        startAngle = 270 - item.MaxAngle + item.DegreesPerMidiStep * min;
                        sweepAngle = item.DegreesPerMidiStep * (max - min);
                        // Ensure the bar has a minimum width 
                        if (sweepAngle < item.MinWidth)
                        {
                            if (startAngle < centreAngle) sweepAngle = item.MinWidth;
                            else if (min == midStep && sweepAngle > item.MinWidth / 2f)
                            {
                                startAngle -= item.MinWidth - sweepAngle;
                                sweepAngle = item.MinWidth;
                            }
                            else
                            {
                                startAngle = centreAngle;
                                sweepAngle = item.MinWidth;
                            }
                            // Every branch above already sets MinWidth, so the width is always
                            // MinWidth here.
                            sweepAngle = item.MinWidth;
                        }
                        break;
                    case DisplayController.Data.VPotItem.eType.Pointer:
                        // Shows a movable pointer. See MinWidth in the above example
                        sweepAngle = item.MinWidth;
                        startAngle = 270 - item.MaxAngle + item.DegreesPerMidiStep * value127 - item.MinWidth / 2f;
                        break;
                    case DisplayController.Data.VPotItem.eType.BarOutFromCenter:
                        float anglePerStep = item.DegreesPerMidiStep / 2f;
                        // Grows symmetrically from 270, half a step to each side.
                        startAngle = 270 - anglePerStep * value127;
                        sweepAngle = anglePerStep * value127 * 2;
                        if (sweepAngle < item.MinWidth)
                        {
                            startAngle = 270 - item.MinWidth / 2f;
                            sweepAngle = item.MinWidth;
                        }
                        break;
                }
                using (SkiaSharp.SKBitmap pieBitmap = ImageCacheController2.ImageController.GetPieMask(startAngle, sweepAngle, ringImage.Width, ringImage.Height, SkiaSharp.SKColors.Blue))
                {
                    SkiaSharp.SKBitmap ret = ImageCacheController2.ImageController.MergePieAndRing(ringImage, pieBitmap);
                    return ret;
                }
            }
        }
        #endregion

        #region V-Pot Image merge
        /// <summary>
        /// Drawing order is the ring, the rotated knob, the fixed direction icon, then the rotated
        /// knob again, so the knob ends up above the fixed icon.
        /// </summary>
        public static SkiaSharp.SKBitmap GetButtonVpotImage(string contextID, string position, DisplayController.Data.VPotItem item, int value, bool shownRotatingDirection = false, bool showFixedDirection = false, bool isCW= true)
        {
            if (item == null) return null;
            SkiaSharp.SKBitmap ret = string.IsNullOrWhiteSpace(item.BackgroundImage) ? ImageCacheController2.ImageController.CreateBlankImage(144, 144) : ImageCacheController2.ImageController.GetImage144(contextID, position, item.BackgroundImage);
            if (ret != null)
            {
                using (SkiaSharp.SKBitmap rotatedItem = GetRotatedButtonVpotImage(contextID, position, item, value, shownRotatingDirection, isCW))
                {
                    using (SkiaSharp.SKBitmap ringItem = GetButtonRingImage(contextID, position, item, value))
                    {
                        using (SkiaSharp.SKCanvas canvas = new SkiaSharp.SKCanvas(ret))
                        {
                            if (ringItem != null)
                            {
                                canvas.DrawBitmap(ringItem, 0, 0);
                            }

                            if (rotatedItem != null)
                            {
                                canvas.DrawBitmap(rotatedItem, 0, 0);
                            }

                            if (showFixedDirection)
                            {
                                string image = isCW ? item.FixedImageCW : item.FixedImageCCW;

                                // A fixed icon that is missing or fails to load is skipped.
                                using (SkiaSharp.SKBitmap fixedImage = ImageCacheController2.ImageController.GetImage(contextID, position, image, false))
                                {
                                    if (fixedImage != null)
                                    {
                                        canvas.DrawBitmap(fixedImage, 0, 0);
                                    }

                                }
                            }

                            if (rotatedItem != null)
                            {
                                canvas.DrawBitmap(rotatedItem, 0, 0);
                            }


                        }

                    }
                }
            }
            else
            {
                // Reached only when a background path was given but GetImage144 returned null.
                if (MyLogger.ShouldILog) MyLogger.Log(StreamDeckLogger.MyLogger.MyTracingLevel.ERROR, $"ImageController:GetRotaryImage [{contextID} {position} Rotary background image cannot be found. '{item.BackgroundImage}']");
            }
            return ret; 
        }
        #endregion

        #region Rotating V-Pot
        /// <summary>
        /// The direction overlay is painted onto the knob picture before rotating, so it turns with
        /// the knob.
        /// </summary>
        private static SkiaSharp.SKBitmap GetRotatedButtonVpotImage(string contextID, string position, DisplayController.Data.VPotItem item, int value, bool shownRotatingDirection = false, bool isCW = true)
        {
            // Select rotary image

            SkiaSharp.SKBitmap foreGroundBmp = string.IsNullOrWhiteSpace(item.RotaryImage) ? null : ImageCacheController2.ImageController.GetImage144(contextID, position, item.RotaryImage);


            if (foreGroundBmp == null) return null;
            if (shownRotatingDirection)
            {
                string rotatingDirection = isCW ? item.RotatingImageCW : item.RotatingImageCCW;
                if( !string.IsNullOrWhiteSpace(rotatingDirection))
                {
                    using (SkiaSharp.SKBitmap rotatingDirectionImage = ImageCacheController2.ImageController.GetImage144(contextID, position, rotatingDirection))
                    {
                        if (rotatingDirectionImage != null)
                        {
                            using (SkiaSharp.SKCanvas canvas = new SkiaSharp.SKCanvas(foreGroundBmp))
                            {
                                canvas.DrawBitmap(rotatingDirectionImage, 0, 0);
                            }
                        }
                    }

                }
            }


            float startAngle = -item.MaxAngle + item.DegreesPerMidiStep * value;
            // Brings negative angles into 0..360 before the rotation.
            if (startAngle < 0) startAngle += 360;

            SkiaSharp.SKBitmap bmp = ImageCacheController2.ImageController.RotateImage(foreGroundBmp, startAngle);
            if (bmp != foreGroundBmp) foreGroundBmp.Dispose();
            return bmp;
        }
        #endregion

    }
}
