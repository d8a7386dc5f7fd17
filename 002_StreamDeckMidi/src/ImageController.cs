using BarRaider.SdTools;
using Newtonsoft.Json;
using SkiaSharp;
using StreamDeckLogger;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Builds the bitmaps for keys and dials by loading user-chosen pictures through
    /// ImageCacheController2 and drawing overlays onto them. Methods return null when a required
    /// picture is missing, so callers must handle null.
    /// </summary>
    internal class ImageController
    {
        /// <summary>
        /// Used as the 0..100 percent scale in every position formula here as well as the vertical
        /// dial height in pixels. Changing it alters both meanings at once.
        /// </summary>
        private const int DialFaderDefaultVerticalHeight = 100;
        private const int DialFaderDefaultVerticalWidth = 50;
        public enum eFaderButtonType
        {
            Single,
            SplitUpper,
            SplitLower
        }
        /// <summary>
        /// Never assigned in the shown code, so it adds 0 to the split volume offsets.
        /// </summary>
        private static int OverloadHeight = 0;

        const int DialFaderDefaultHeight = 50;
        const int DialFaderDefaultWidth = 190;

        /// <summary>
        /// Shared 144 x 144 blank bitmap, the key size the other defaults also use.
        /// </summary>
        public static SKBitmap DefaultBackgroundImage = ImageCacheController2.ImageController.CreateBlankImage(144, 144);
        public static SKBitmap GetDialFrameImage(string contextID, string position, string fullPath, SKColor color)
        {

            // No path means no frame; callers get null instead of a blank image.
            if (string.IsNullOrWhiteSpace(fullPath)) return null;
            SKBitmap image = ImageCacheController2.ImageController.GetImage(contextID, position, fullPath, false);
            
            if (image == null) return null;
            // Pixels that are white in the frame picture are swapped for the requested color.
            image = ImageCacheController2.ImageController.ReplaceColor(image, SKColors.White, color, DialFaderDefaultHeight);
            return image;
        }

        #region vertical moving fader

        /// <summary>
        /// Create a background image with a horizontal bar of the specified width
        /// </summary>
        /// <param name="baseImagePath"></param>
        /// <param name="sliderHeight"></param>
        /// <param name="widthPercent"></param>
        /// <returns></returns>
        public static SKBitmap GetHorizontalSliderImage(string contextID, string position, string baseImagePath, int sliderHeight, int widthPercent, bool isCentered = false)
        {
            // A blank 144 x 144 stands in when no base path is given. A path that fails to load
            // yields null, which is returned unchanged.
            SKBitmap baseImage = string.IsNullOrWhiteSpace(baseImagePath) ? ImageCacheController2.ImageController.CreateBlankImage(144, 144) : ImageCacheController2.ImageController.GetImage(contextID, position, baseImagePath, false);
            if (baseImage != null)
            {
                using (SKCanvas canvas = new SKCanvas(baseImage))
                {
                    // Divides by 100, so widthPercent is a percentage. Example: width 144 at 50
                    // gives 72.
                    int sliderWidth = baseImage.Width * widthPercent / DialFaderDefaultVerticalHeight;
                    int sliderTop = sliderHeight;
                    int x = isCentered ? baseImage.Width / 2 - sliderWidth / 2 : 0;
                    // Centres the bar vertically. Example: height 144 and bar 20 gives y = 62.
                    int y = baseImage.Height / 2 - sliderTop / 2;
                    canvas.DrawRect(x, y, sliderWidth, sliderTop, new SKPaint() { Color = SKColors.Black });
                    // Inner gray fill inset by 4 pixels inside the black outline. Uncentred bars
                    // are inset only on the left and top.
                    canvas.DrawRect(x + (isCentered ? 4 : 0), y + 4, sliderWidth - (isCentered ? 8 : 4), sliderTop - 8, new SKPaint() { Color = SKColors.DarkGray });
                }
            }

            return baseImage;
        }

        #endregion

        #region cycle buttons

        /// <summary>
        /// Create a background image with a cycle handler icon (arrows) set in the forward or backward position.
        /// </summary>
        /// <param name="baseImage"></param>
        /// <param name="forwardImage"></param>
        /// <param name="backwardImage"></param>
        /// <param name="isForward"></param>
        /// <returns></returns>
        public static SKBitmap GetCycleImage(string contextID, string position, string baseImage, string forwardImage, string backwardImage, bool isForward = true)
        {
            // Forward and backward icons are drawn at 0,0 over this base, so they should match its
            // size.
            SKBitmap ret = string.IsNullOrWhiteSpace(baseImage) ? ImageCacheController2.ImageController.CreateBlankImage(144, 144) : ImageCacheController2.ImageController.GetImage(contextID, position, baseImage, false);
            // With neither icon set, the base is returned even if it is null, and no warning is
            // logged.
            if (string.IsNullOrWhiteSpace(forwardImage) && string.IsNullOrWhiteSpace(backwardImage))
            {
                // don't create a cycle image if not specified
                return ret;
            }
            if (ret != null)
            {
                // Only the icon for the current direction is loaded. A missing path for that
                // direction leaves the base undrawn upon.
                using (SKBitmap cycleImage = isForward ?
                    string.IsNullOrWhiteSpace(forwardImage) ? null : ImageCacheController2.ImageController.GetImage(contextID, position, forwardImage, false) :
                    string.IsNullOrWhiteSpace(backwardImage) ? null : ImageCacheController2.ImageController.GetImage(contextID, position, backwardImage, false)
                    )
                {
                    using (SKCanvas canvas = new SKCanvas(ret))
                    {
                        if (cycleImage != null)
                        {
                            canvas.DrawImage(SKImage.FromBitmap(cycleImage), 0, 0);
                        }
                    }
                }
            }
            else
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"ImageController:GetCycleImage [{contextID} {position} Cycle background image cannot be found. '{baseImage}']");
            }
            return ret;
        }
        #endregion

        #region V-Pot Ring paint
        /// <summary>
        /// Builds the value ring: a pie mask covering the arc for the value is merged with the ring
        /// picture. NoMarker and a missing ring picture both give null.
        /// </summary>
        private static SKBitmap GetRingImage(string contextID, string position, DisplayController.Data.VPotItem item, int value127)
        {
            if (item.PotType == DisplayController.Data.VPotItem.eType.NoMarker) return null;

            using (SKBitmap ringImage = !string.IsNullOrWhiteSpace(item.RingImage) ? ImageCacheController2.ImageController.GetImage(contextID, position, item.RingImage, false) : null)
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
                            // A bar below the minimum width is widened equally on both sides
                            // around its centre. Example: MinWidth 10 and sweep 4 move the start
                            // back by 3.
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
                        // Angle of the middle step minus half the minimum width, so a
                        // minimum-width bar placed here is centred on the middle.
                        float centreAngle = 270 - item.MaxAngle + item.DegreesPerMidiStep * midStep - item.MinWidth / 2f;
                        startAngle = 270 - item.MaxAngle + item.DegreesPerMidiStep * min;
                        sweepAngle = item.DegreesPerMidiStep * (max - min);
                        // Ensure the bar has a minimum width 
                        if (sweepAngle < item.MinWidth)
                        {
                            // For values below the middle the bar keeps its start and is only
                            // widened.
                            if (startAngle < centreAngle) sweepAngle = item.MinWidth;
                            else if (min == midStep && sweepAngle > item.MinWidth / 2f)
                            {
                                // When the value is just above the middle, the bar is extended
                                // backwards so its end stays at the value.
                                startAngle -= item.MinWidth - sweepAngle;
                                sweepAngle = item.MinWidth;
                            }
                            else
                            {
                                startAngle = centreAngle;
                                sweepAngle = item.MinWidth;
                            }
                            // Every branch above ends with the minimum width, so the sweep is
                            // always MinWidth here.
                            sweepAngle = item.MinWidth;
                        }
                        break;
                    case DisplayController.Data.VPotItem.eType.Pointer:
                        // Shows a movable pointer. See MinWidth in the above example
                        sweepAngle = item.MinWidth;
                        // Centres a pointer of width MinWidth on the angle of the value.
                        startAngle = 270 - item.MaxAngle + item.DegreesPerMidiStep * value127 - item.MinWidth / 2f;
                        break;
                    case DisplayController.Data.VPotItem.eType.BarOutFromCenter:
                        // Half a step on each side, so the bar grows symmetrically from 270.
                        // Example: 10 degrees per step at value 3 gives start 255 and sweep 30.
                        float anglePerStep = item.DegreesPerMidiStep / 2f;
                        startAngle = 270 - anglePerStep * value127;
                        sweepAngle = anglePerStep * value127 * 2;
                        // A widened bar stays centred on 270.
                        if (sweepAngle < item.MinWidth)
                        {
                            startAngle = 270 - item.MinWidth / 2f;
                            sweepAngle = item.MinWidth;
                        }
                        break;
                }
                using (SKBitmap pieBitmap = ImageCacheController2.ImageController.GetPieMask(startAngle, sweepAngle, ringImage.Width, ringImage.Height, SKColors.Blue))
                {
                    SKBitmap ret = ImageCacheController2.ImageController.MergePieAndRing(ringImage, pieBitmap);
                    return ret;
                }
            }
        }
        #endregion

        #region V-Pot Image merge
        /// <summary>
        /// Draws the ring first and the rotated knob on top of it, so the knob covers the ring
        /// where they overlap.
        /// </summary>
        public static SKBitmap GetDialKnobImage(string contextID , string position, DisplayController.Data.VPotItem item, int value127)
        {
            if (item == null) return null;
            // Uses BackgroundImage_Dial, while the warning below reports BackgroundImage.
            SKBitmap ret = string.IsNullOrWhiteSpace(item.BackgroundImage_Dial) ? ImageCacheController2.ImageController.CreateBlankImage(144, 144) : ImageCacheController2.ImageController.GetImage(contextID, position, item.BackgroundImage_Dial, false);
            if ( ret != null)
            {
                using (SKBitmap rotatedItem = GetRotatedDialImage(contextID, position, item, value127))
                {
                    using (SKBitmap ringItem = GetRingImage(contextID, position, item, value127))
                    {
                        using (SKCanvas canvas = new SKCanvas(ret))
                        {
                            if (ringItem != null)
                            {
                                canvas.DrawImage(SKImage.FromBitmap(ringItem), 0, 0);
                            }
                            if (rotatedItem != null)
                            {
                                canvas.DrawImage(SKImage.FromBitmap(rotatedItem), 0, 0);
                            }
                        }

                    }
                }
            }
            else
            {
                // Reached only when a background path was given but could not be loaded.
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"ImageController:GetRotaryImage [{contextID} {position} Rotary background image cannot be found. '{item.BackgroundImage}']");
            }
            return ret; 
        }
        #endregion

        #region Rotating V-Pot
        /// <summary>
        /// Rotates the knob picture by an angle measured from the dial's minimum. Example: MaxAngle
        /// 140 at the value where the step angle reaches 140 gives 0.
        /// </summary>
        private static SKBitmap GetRotatedDialImage(string contextID, string position, DisplayController.Data.VPotItem item, int value127)
        {
            SKBitmap foreGroundBmp = string.IsNullOrWhiteSpace(item.RotaryImage) ? null : ImageCacheController2.ImageController.GetImage(contextID, position, item.RotaryImage, false);
            if (foreGroundBmp == null) return null;
            float startAngle = -item.MaxAngle + item.DegreesPerMidiStep * value127;
            // Brings negative angles into 0..360. A single add is enough while MaxAngle is 360 or
            // less.
            if (startAngle < 0) startAngle += 360;

            SKBitmap bmp = ImageCacheController2.ImageController.RotateImage(foreGroundBmp, startAngle);
            if (bmp != foreGroundBmp) foreGroundBmp.Dispose();
            return bmp;
        }
        #endregion

        #region Vertical Dial Fader

        /// <summary>
        /// Create a background image with a vertical moving handle at the specified position
        /// </summary>
        /// <param name="baseImagePath"></param>
        /// <param name="sliderWidth"></param>
        /// <param name="heightPercent"></param>
        /// <returns></returns>
        public static SKBitmap GetVerticalSliderImage(string contextID, string position, string baseImagePath, int sliderWidth, int heightPercent)
        {
            // Same fallback as the horizontal slider: a blank image for no path, and null for a
            // path that fails to load.
            SKBitmap baseImage = string.IsNullOrWhiteSpace(baseImagePath) ? ImageCacheController2.ImageController.CreateBlankImage(144, 144) : ImageCacheController2.ImageController.GetImage(contextID, position, baseImagePath, false);
            if (baseImage != null)
            {
                using (SKCanvas canvas = new SKCanvas(baseImage))
                {
                    int x = baseImage.Width / 2 - sliderWidth / 2;
                    // The handle grows upward from the bottom. Example: height 144 at 25 percent
                    // gives y = 108 and height 36.
                    int y = baseImage.Height * (DialFaderDefaultVerticalHeight - heightPercent) / DialFaderDefaultVerticalHeight;
                    int width = sliderWidth;
                    int height = baseImage.Height * heightPercent / DialFaderDefaultVerticalHeight;
                    canvas.DrawRect(x, y, width, height, new SKPaint() { Color = SKColors.Black });
                    // The gray fill is inset 4 on the left, right and top but only trimmed 4 in
                    // total height, so it reaches the bottom edge.
                    canvas.DrawRect(x + 4, y + 4, width - 8, height - 4, new SKPaint() { Color = SKColors.DarkGray });
                }
            }

            return baseImage;
        }

        /// <summary>
        /// Create a background image with a custom vertical moving handle and overlay images at the specified heights
        /// </summary>
        public static SKBitmap GetCustomSliderImage(string contextID, string position, string baseImagePath, string sliderImagePath, int positionPercent, eFaderButtonType FaderButtonType, int paddingTop, int paddingBottom, string volumeImagePath = "",
                                               int volumePercent = 0, bool overLoad = false)
        {
            //Default image
            SKBitmap ret = string.IsNullOrWhiteSpace(baseImagePath) ? ImageCacheController2.ImageController.CreateBlankImage(144, 144) : ImageCacheController2.ImageController.GetImage(contextID, position, baseImagePath, false);
            // A failed base load still gets a blank image, so the null checks on ret below only
            // guard against the resize.
            if (ret == null) ret = ImageCacheController2.ImageController.CreateBlankImage(144, 144);
            SKBitmap volumeBmp = string.IsNullOrWhiteSpace(volumeImagePath) ? null : ImageCacheController2.ImageController.GetImage(contextID, position, volumeImagePath, false);
            SKBitmap sliderBmp = string.IsNullOrWhiteSpace(sliderImagePath) ? null : ImageCacheController2.ImageController.GetImage(contextID, position, sliderImagePath, false);

            //Slider image
            try
            {
                if (ret != null && sliderBmp != null)
                {
                    // Ensure images are 144 x 144
                    if (ret.Width != 144 || ret.Height != 144)
                    {
                        // The slider is scaled with the same axis as the base so it keeps its
                        // proportions. Example: a 72 x 20 slider on a 72-wide base becomes 144 x
                        // 40.
                        if (sliderBmp.Width == ret.Width) sliderBmp = ImageCacheController2.ImageController.ResizeImage(sliderBmp, 144, 144 * sliderBmp.Height / sliderBmp.Width);
                        else
                        if (sliderBmp.Height == ret.Height) sliderBmp = ImageCacheController2.ImageController.ResizeImage(sliderBmp, 144 * sliderBmp.Width / sliderBmp.Height, 144);
                        ret = ImageCacheController2.ImageController.ResizeImage(ret, 144, 144);
                    }
                    // Fader handle area

                    using (SKCanvas canvas = new SKCanvas(ret))
                    {
                        int x = ret.Width / 2 - sliderBmp.Width / 2;
                        //Hålla sig inom 144 - bottompadding - topppadding - sliderbmp.height
                        int y = (144 - paddingTop - paddingBottom - sliderBmp.Height) * (DialFaderDefaultVerticalHeight - positionPercent) / DialFaderDefaultVerticalHeight + paddingTop;

                        //Volume Image
                        if (volumeBmp != null && volumePercent > 0)
                        {

                            SKRect destRect;
                            // Sliders that are wider than tall move vertically, and the volume
                            // overlay is cut off from the top. Otherwise both move horizontally.
                            if (sliderBmp.Width > sliderBmp.Height)
                            {
                                switch (FaderButtonType)
                                {
                                    case eFaderButtonType.SplitUpper:
                                        // The split types treat two stacked keys as one 288-pixel
                                        // track. The upper key shows the top half, and the lower
                                        // key is shifted up by 144.
                                        y = ((144*2) - paddingTop - paddingBottom) * (DialFaderDefaultVerticalHeight - volumePercent) / DialFaderDefaultVerticalHeight + paddingTop + OverloadHeight;
                                        break;
                                    case eFaderButtonType.SplitLower:
                                        y = ((144*2) - paddingTop - paddingBottom) * (DialFaderDefaultVerticalHeight - volumePercent) / DialFaderDefaultVerticalHeight - 144 + paddingTop + OverloadHeight;
                                        break;
                                    default:
                                        y = (144 - paddingTop - paddingBottom) * (DialFaderDefaultVerticalHeight - volumePercent) / DialFaderDefaultVerticalHeight + paddingTop;
                                        break;
                                }
                               
                                // Same source and destination rectangle, so the volume picture is
                                // revealed in place from y down to the bottom.
                                destRect = SKRect.Create(0, y , 144, 144-y); ;
                                canvas.DrawBitmap(volumeBmp, destRect, destRect);
                            }
                            else
                            {
                                switch (FaderButtonType)
                                {
                                    case eFaderButtonType.SplitUpper:
                                        x = ((144*2) * (volumePercent) / DialFaderDefaultVerticalHeight) - 144;
                                        break;
                                    case eFaderButtonType.SplitLower:
                                        x = (144*2) * volumePercent / DialFaderDefaultVerticalHeight;
                                        break;
                                    default:
                                        x = 144 * volumePercent / DialFaderDefaultVerticalHeight;
                                        break;
                                }
                                // Caps the revealed width at the key width. A negative x from the
                                // upper half is not clamped here.
                                destRect = SKRect.Create(0, 0, Math.Min(x, 144), 144);
                                canvas.DrawBitmap(volumeBmp, destRect, destRect);
                            }

                        }

                        if (sliderBmp.Width > sliderBmp.Height)
                        {
                            x = ret.Width / 2 - sliderBmp.Width / 2;
                            //Hålla sig inom 100
                            switch (FaderButtonType)
                            {
                                case eFaderButtonType.SplitUpper:
                                    // The handle uses the same 288-pixel split track as the volume
                                    // overlay, with the handle height subtracted so it stays
                                    // inside the track.
                                    y = ((144*2) - paddingTop - paddingBottom - sliderBmp.Height) * (DialFaderDefaultVerticalHeight - (positionPercent)) / DialFaderDefaultVerticalHeight + paddingTop;
                                    break;
                                case eFaderButtonType.SplitLower:
                                    y = ((144*2) - paddingTop - paddingBottom - sliderBmp.Height) * (DialFaderDefaultVerticalHeight - (positionPercent)) / DialFaderDefaultVerticalHeight - 144 + paddingTop;
                                    break;
                                default:
                                    y = (144 - paddingTop - paddingBottom - sliderBmp.Height) * (DialFaderDefaultVerticalHeight - positionPercent) / DialFaderDefaultVerticalHeight + paddingTop;
                                    break;
                            }
                           

                            canvas.DrawBitmap(sliderBmp, x, y);

                        }
                        else
                        {
                            // Else shows an image or part of an image moving from left to right

                            y = ret.Height / 2 - sliderBmp.Height / 2;
                            //Hålla sig inom 100
                            switch (FaderButtonType)
                            {
                                case eFaderButtonType.SplitUpper:
                                    x = ((144*2) * (positionPercent) / DialFaderDefaultVerticalHeight) - 144;
                                    break;
                                case eFaderButtonType.SplitLower:
                                    x = (144*2) * positionPercent / DialFaderDefaultVerticalHeight;
                                    break;
                                default:
                                    // Adds a quarter of the slider width as a fixed offset to the
                                    // linear position.
                                    x = ((144 - sliderBmp.Width) * positionPercent / DialFaderDefaultVerticalHeight + sliderBmp.Width/4);
                                    break;
                            }
                            canvas.DrawBitmap(sliderBmp, x, y);
                        }



                    }


                }
                return ret;
            }
            catch (Exception ex)
            {
                MyLogger.Log(TracingLevel.ERROR, $"ImageController:GetCustomSliderImage [{contextID} {position} Exception:{ex.ToString()}]");

            }
            finally
            {
                // The slider and volume bitmaps are disposed here.
                if (sliderBmp != null) sliderBmp.Dispose();
                if (volumeBmp != null) volumeBmp.Dispose();
            }

            // Reached only when an exception was caught and logged.
            return null;
        }
        /// <summary>
        /// Composes a vertical dial fader: the background, the handle bar, the VU meter and the
        /// handle, in that drawing order. A muted state can swap the background and handle pictures
        /// and recolor the handle.
        /// </summary>
        public static SKBitmap GetVerticalDialFaderImage(string contextID, string position, DisplayController.Data.FaderItem fitem, DialShowStatus dState, int verticalWidth)
        {

            // Get the item's state
            int valuePercent = dState.PositionPercent;
            int vuValue = dState.VUValue;
            bool isMuted = dState.IsMuted;

            SKBitmap ret = null;
            // Background image
            if( !string.IsNullOrWhiteSpace(fitem.BackgroundImage_VerticalDial))
            {
                ret = ImageCacheController2.ImageController.GetImage(contextID, position, fitem.BackgroundImage_VerticalDial, false);

            }
            else
            {
                // A muted background applies only when no vertical background is set. When its
                // load fails, it falls back to the normal dial background.
                if (isMuted && dState.Fader_MuteState_Show && dState.Fader_MuteState_Background)
                {
                    if (!string.IsNullOrWhiteSpace(fitem.BackgroundImage_Dial_Muted)) ret = ImageCacheController2.ImageController.GetImage(contextID, position, fitem.BackgroundImage_Dial_Muted, false);
                    if (ret == null) ret = !string.IsNullOrWhiteSpace(fitem.BackgroundImage_Dial) ? ImageCacheController2.ImageController.GetImage(contextID, position, fitem.BackgroundImage_Dial, false) : null;
                }
                else ret = !string.IsNullOrWhiteSpace(fitem.BackgroundImage_Dial) ? ImageCacheController2.ImageController.GetImage(contextID, position, fitem.BackgroundImage_Dial, false) : null;
            }
            
            // Falls back to a 190 x 50 blank image. It is wider than tall, so the rotation below
            // turns it upright.
            if (ret == null) ret = ImageCacheController2.ImageController.CreateBlankImage(DialFaderDefaultWidth, DialFaderDefaultHeight);

            SKBitmap vuBmp = null;
            SKBitmap vuBmpFront = null;
            // VU pictures are loaded only while there is a level to show. The vertical one is
            // preferred, then the horizontal dial one.
            if (vuValue > 0)
            {
                vuBmp = string.IsNullOrWhiteSpace(fitem.VUImage_VerticalDial) ? null :  ImageCacheController2.ImageController.GetImage(contextID, position, fitem.VUImage_VerticalDial, false);
                if (vuBmp == null) vuBmp = !string.IsNullOrWhiteSpace(fitem.VUImage_Dial) ? ImageCacheController2.ImageController.GetImage(contextID, position, fitem.VUImage_Dial, false) : null;
                vuBmpFront = !string.IsNullOrWhiteSpace(fitem.VUImage_DialFront) ? ImageCacheController2.ImageController.GetImage(contextID, position, fitem.VUImage_DialFront, false) : null;
            }
            
            // Handle image
            SKBitmap hbmp = null;
            if (isMuted && dState.Fader_MuteState_Show && dState.Fader_MuteState_Handle)
            {
                if (!string.IsNullOrWhiteSpace(fitem.HandleImage_Dial_Muted)) hbmp = ImageCacheController2.ImageController.GetImage(contextID, position, fitem.HandleImage_Dial_Muted, false);
                if (hbmp == null) hbmp = !string.IsNullOrWhiteSpace(fitem.HandleImage_Dial) ? ImageCacheController2.ImageController.GetImage(contextID, position, fitem.HandleImage_Dial, false) : null;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(fitem.HandleImage_VerticalDial)) hbmp = ImageCacheController2.ImageController.GetImage(contextID, position, fitem.HandleImage_VerticalDial, false);
                if (hbmp == null) hbmp = !string.IsNullOrWhiteSpace(fitem.HandleImage_Dial) ? ImageCacheController2.ImageController.GetImage(contextID, position, fitem.HandleImage_Dial, false) : null;
            }
            if (isMuted && dState.Fader_MuteState_Show && dState.Fader_MuteState_Colorize)
            {
                // Recolors the handle only when all three mute flags are set.
                hbmp = ImageCacheController2.ImageController.ReColor(hbmp, dState.Fader_MuteState_Color);
            }

            SKBitmap hbarbmp = !string.IsNullOrWhiteSpace(fitem.HandleBarImage_Dial) ? ImageCacheController2.ImageController.GetImage(contextID, position, fitem.HandleBarImage_Dial, false) : null;

            try
            {
                if (ret != null)
                {
                    if (ret.Width > ret.Height)
                    {

                        // A landscape background is treated as a horizontal design. It is turned a
                        // quarter turn along with its handle so both match the vertical layout.
                        ret = ImageCacheController2.ImageController.RotateDialImage(ret, -90);
                        hbmp = ImageCacheController2.ImageController.RotateDialImage(hbmp, -90);

                    }

                    if (vuBmp?.Width > vuBmp?.Height) vuBmp = ImageCacheController2.ImageController.RotateDialImage(vuBmp, -90);
                    if (vuBmpFront?.Width > vuBmpFront?.Height) vuBmpFront = ImageCacheController2.ImageController.RotateDialImage(vuBmpFront, -90);
                    if (hbarbmp?.Width > hbarbmp?.Height) hbarbmp = ImageCacheController2.ImageController.RotateDialImage(hbarbmp, -90);

                    //Resize images
                    if (ret.Width != verticalWidth || ret.Height != DialFaderDefaultVerticalHeight)
                    {
                        //Resize horizontal images
                        if (hbmp?.Width == ret.Width)
                        {
                            hbmp = ImageCacheController2.ImageController.ResizeImage(hbmp, verticalWidth, hbmp.Height);
                        }
                        else if (hbmp?.Height == ret.Height)
                        {
                            // Scales the handle to the full dial height and keeps its aspect
                            // ratio.
                            hbmp = ImageCacheController2.ImageController.ResizeImage(hbmp, Convert.ToInt32(hbmp?.Width * (Convert.ToDouble(DialFaderDefaultVerticalHeight) / Convert.ToDouble(hbmp?.Height))), DialFaderDefaultVerticalHeight);
                        }
                        //Resize background image
                        ret = ImageCacheController2.ImageController.ResizeImage(ret, verticalWidth, DialFaderDefaultVerticalHeight);
                    }
                    //Resize text image
                    vuBmp = ImageCacheController2.ImageController.ResizeImage(vuBmp, verticalWidth, DialFaderDefaultVerticalHeight);
                    vuBmpFront= ImageCacheController2.ImageController.ResizeImage(vuBmpFront, verticalWidth, DialFaderDefaultVerticalHeight);
                    hbarbmp = ImageCacheController2.ImageController.ResizeImage(hbarbmp, verticalWidth, DialFaderDefaultVerticalHeight);

                    // Fader handle area
                    int handleHeight = hbmp != null ? hbmp.Height : 0;
                    // HandleImageVisualCenter lets the visual middle of a handle picture differ
                    // from its geometric centre. Without it, half the height is used.
                    int handleImageVisualCenter = fitem.HandleImageVisualCenter ?? handleHeight / 2;
                    int handleTop = handleHeight / 2;
                    int handleBottom = handleTop;
                    if (handleTop != handleImageVisualCenter)
                    {
                        int lendSize = 0;
                        handleTop = handleImageVisualCenter;
                        // lendSize is 0, so these clamps keep both halves within 0..handleHeight.
                        handleTop = Tools.LimitToIntRange(handleTop, lendSize, handleHeight - lendSize);
                        handleBottom = (handleHeight - lendSize) - handleTop;
                        handleBottom = Tools.LimitToIntRange(handleBottom, lendSize, handleHeight - lendSize);
                    }
                    int sliderHeight = DialFaderDefaultVerticalHeight - handleTop * 2;

                    using (SKCanvas canvas = new SKCanvas(ret))
                    {
                        if (hbarbmp != null)
                        {
                            // Uses the same travel as the handle but adds handleBottom, so the bar
                            // starts below the handle's visual centre.
                            int offsetTop = (DialFaderDefaultVerticalHeight - handleHeight) * (DialFaderDefaultVerticalHeight - valuePercent) / DialFaderDefaultVerticalHeight + handleBottom;
                            canvas.DrawBitmap(hbarbmp, new SKPoint(0, offsetTop));
                        }

                        if (vuBmp != null && vuValue > 0)
                        {
                            // Simplifies to 100 - vuValue, so the meter picture is pushed down and
                            // shows only its top vuValue pixels from the bottom up.
                            int offsetTopVu = DialFaderDefaultVerticalHeight * (DialFaderDefaultVerticalHeight - vuValue) / DialFaderDefaultVerticalHeight;
                            canvas.DrawBitmap(vuBmp, new SKPoint(0, offsetTopVu));
                            if (vuBmpFront != null) canvas.DrawBitmap(vuBmpFront, new SKPoint(0, offsetTopVu));
                        }

                        if (hbmp != null)
                        {
                            int offsetLeft = ret.Width / 2 - hbmp.Width / 2;
                            // 100 percent puts the handle at the top, and 0 puts it flush with the
                            // bottom.
                            int offsetTop = (DialFaderDefaultVerticalHeight - hbmp.Height) * (DialFaderDefaultVerticalHeight - valuePercent) / DialFaderDefaultVerticalHeight;

                            using (SKPaint paint = new SKPaint())
                            {
                                if (fitem.HandleShadow_Dial != null)
                                {
                                    paint.ImageFilter = fitem.HandleShadow_Dial;
                                }
                                canvas.DrawImage(SKImage.FromBitmap(hbmp), new SKPoint(offsetLeft, offsetTop), paint);
                                
                            }


                        }
  

                    }
                }
                return ret;
            }
            catch (Exception ex)
            {
                MyLogger.Log(TracingLevel.ERROR, $"ImageController:GetDialFaderImage [{contextID} {position} Exception:{ex.ToString()}]");

            }
            finally
            {
                // The handle and overlay bitmaps are released on every path, including errors.
                if (hbmp != null) hbmp.Dispose();
                if (vuBmp != null) vuBmp.Dispose();
                if (vuBmpFront != null) vuBmpFront.Dispose();
                if (hbarbmp != null) hbarbmp.Dispose();
            }

            // Reached only after a logged exception.
            return null;
        }
        #endregion

        #region helpers

        /// <summary>
        /// Checks if the fader image is wider than it is high
        /// </summary>
        /// <param name="faderImageFullPath"></param>
        /// <returns></returns>
        internal static bool IsfaderVertical(string contextID, string position, string faderImageFullPath)
        {
            // Returns true for landscape pictures. Missing paths and load errors give false.
            if (!string.IsNullOrWhiteSpace(faderImageFullPath))
            {
                try
                {
                    using (SKBitmap image = ImageCacheController2.ImageController.GetImage(contextID, position, faderImageFullPath, false))
                    {
                        return (image.Width > image.Height);
                    }
                }
                catch { }
            }
            return false;
        }

        #endregion
    }
}
