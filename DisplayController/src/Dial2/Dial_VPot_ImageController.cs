/*
 * Draws a V-Pot dial image made of a background, a ring image clipped to a pie segment that
 * reflects the pot's type and position, and a rotary arrow turned to match the position. GetImage
 * loads the images and asks ComputeRingAngles for the segment, which may widen it through
 * EnsureMinWidth. The arrow's rotation angle is brought into range by NormalizeAngle.
 */
using System;
using DisplayController.Dial;
using SkiaSharp;

namespace DisplayController.Dial2
{
    internal class Dial_VPot_ImageController
    {
        #region DIAL V-Pot Images

        /// <summary>
        /// Draws the V-Pot image with background pie chart and rotary arrow.
        /// </summary>
        public static SKBitmap GetImage(string contextID, string position, Dial_VPotConfigurationItem cfg, Dial_VPotStateItem state)
        {
            // A blank background path produces a 144 by 144 blank image instead. A path that fails
            // to load logs a warning and returns null.
            if (cfg == null) return null;

            // Background
            var result = !string.IsNullOrWhiteSpace(cfg.BackgroundImage_Dial) ? ImageCacheController2.ImageController.GetImage(contextID, position, cfg.BackgroundImage_Dial) : ImageCacheController2.ImageController.CreateBlankImage(144,144);
            if (result == null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) 
                    StreamDeckLogger.MyLogger.Log(StreamDeckLogger.MyLogger.MyTracingLevel.WARN,$"Dial_VPot_ImageController:GetImage [{contextID} {position}] Background missing '{cfg.BackgroundImage_Dial}'");
                return null;
            }

            // Ring images
            var rotaryImage = !string.IsNullOrWhiteSpace(cfg.RotaryImage) ? ImageCacheController2.ImageController.GetImageShared(contextID, position, cfg.RotaryImage) : null;
            var ringImage = !string.IsNullOrWhiteSpace(cfg.RingImage) ? ImageCacheController2.ImageController.GetImageShared(contextID, position, cfg.RingImage) : null;

            // Compute pie angles for ring
            var angles = ComputeRingAngles(cfg, state);
            var startAngle = angles.startAngle;
            var sweepAngle = angles.sweepAngle;

            // The ring is skipped when its image is missing or the sweep is practically zero, as
            // it is for type None.
            var doPies = ringImage != null && sweepAngle > 0.01f;

            using (var canvas = new SKCanvas(result))
            {
                // Draw ring with pie mask
                if (doPies)
                {
                    using (var pieMask = ImageCacheController2.ImageController.GetPieMask(startAngle, sweepAngle, ringImage.Width, ringImage.Height, SKColors.Blue))
                    {
                        // The merged bitmap is created on each call and disposed right after
                        // drawing, while the mask is released by its using block.
                        var updated = ImageCacheController2.ImageController.MergePieAndRing(ringImage, pieMask);
                        using (var updatedImage = SKImage.FromBitmap(updated))
                            canvas.DrawImage(updatedImage, 0, 0);
                        updated.Dispose();
                    }
                }

                // Draw rotary arrow
                if (rotaryImage != null)
                {
                    // Example with MaxAngle 135 and 2.7 degrees per percent: 0% gives -135,
                    // normalized to 225; 50% gives 0; 100% gives 135.
                    var rotaryAngle = NormalizeAngle(-cfg.MaxAngle + (cfg.DegreesPerPercent * state.PositionPercent));

                    canvas.Save();
                    // The arrow rotates around the background's center, with the arrow image
                    // centered on that point.
                    canvas.Translate(result.Width / 2f, result.Height / 2f);
                    canvas.RotateDegrees(rotaryAngle);
                    canvas.Translate(-rotaryImage.Width / 2f, -rotaryImage.Height / 2f);
                    using (var rotarySkImage = SKImage.FromBitmap(rotaryImage))
                        canvas.DrawImage(rotarySkImage, 0, 0);
                    canvas.Restore();
                }
            }

            return result;
        }

        /// <summary>
        /// Computes start angle and sweep angle for the ring based on V-Pot type.
        /// </summary>
        private static (float startAngle, float sweepAngle) ComputeRingAngles(Dial_VPotConfigurationItem cfg, Dial_VPotStateItem state)
        {
            // Type None returns a zero sweep, and so does any type without a case below.
            if (cfg.PotType == DisplayController.Data.VPotItem.eType.None)
                return (0f, 0f);

            var sa = 0f;
            var sw = 0f;

            switch (cfg.PotType)
            {
                case DisplayController.Data.VPotItem.eType.Volume:
                    // Single sweep starting at the lowest angle
                    sa = 270 - cfg.MaxAngle;
                    sw = cfg.DegreesPerPercent * state.PositionPercent;
                    EnsureMinWidth(ref sa, ref sw, cfg);
                    break;

                case DisplayController.Data.VPotItem.eType.Pan:
                    var midpoint = 50f;
                    var a = Math.Min(midpoint, state.PositionPercent);
                    var b = Math.Max(midpoint, state.PositionPercent);
                    // mw is the start of a MinWidth band centered on the midpoint's angle. The
                    // segment then runs from the lower of midpoint and position up to the higher
                    // one.
                    var mw = (270 - cfg.MaxAngle) + (cfg.DegreesPerPercent * midpoint) - (cfg.MinWidth / 2f);

                    sa = (270 - cfg.MaxAngle) + (cfg.DegreesPerPercent * a);
                    sw = cfg.DegreesPerPercent * (b - a);

                    // Example with MaxAngle 135, 2.7 degrees per percent and MinWidth 10, which
                    // makes mw 265. At 50% the sweep is 0, so the band from 265 to 275 is used. At
                    // 52% the start is 270 with sweep 5.4, so the start moves to 265.4 and the end
                    // stays at 275.4. At 48% the start of 264.6 lies below mw, so the sweep is
                    // widened to 10 from there.
                    if (sw < cfg.MinWidth)
                    {
                        if (sa < mw)
                            sw = cfg.MinWidth;
                        else if (a == midpoint && sw > (cfg.MinWidth / 2f))
                        {
                            sa = sa - (cfg.MinWidth - sw);
                            sw = cfg.MinWidth;
                        }
                        else
                        {
                            sa = mw;
                            sw = cfg.MinWidth;
                        }
                    }
                    break;

                case DisplayController.Data.VPotItem.eType.Single:
                    // Draws a fixed MinWidth segment centered on the angle for the current
                    // position.
                    sw = cfg.MinWidth;
                    sa = (270 - cfg.MaxAngle) + (cfg.DegreesPerPercent * state.PositionPercent) - (cfg.MinWidth / 2f);
                    break;

                case DisplayController.Data.VPotItem.eType.Spread:
                    // The segment grows symmetrically around 270. For example, 40% at 2.7 degrees
                    // per percent gives a start of 216 and a sweep of 108.
                    var halfAnglePerPercent = cfg.DegreesPerPercent / 2f;
                    sa = 270 - (halfAnglePerPercent * state.PositionPercent);
                    sw = halfAnglePerPercent * state.PositionPercent * 2;
                    EnsureMinWidth(ref sa, ref sw, cfg);
                    break;
            }

            return (sa, sw);
        }

        /// <summary>
        /// Widens the sweep to the minimum width, keeping it centered.
        /// </summary>
        private static void EnsureMinWidth(ref float startAngle, ref float sweepAngle, Dial_VPotConfigurationItem cfg)
        {
            // Example: a sweep of 4 with MinWidth 10 moves the start back by 3 and sets the sweep
            // to 10, so the center stays in place.
            if (sweepAngle < cfg.MinWidth)
            {
                startAngle = startAngle - ((cfg.MinWidth - sweepAngle) / 2);
                sweepAngle = cfg.MinWidth;
            }
        }

        /// <summary>
        /// Normalizes angle to 0-359 range.
        /// </summary>
        private static float NormalizeAngle(float angle)
        {
            // The C# remainder keeps the sign, so negative results are shifted up: -135 becomes
            // 225, and 370 becomes 10. The result is at least 0 and below 360.
            angle %= 360;
            if (angle < 0) angle += 360;
            return angle;
        }

        #endregion
    }
}
