/*
 * Renders fader images for a dial display as SkiaSharp bitmaps, in a horizontal and a vertical
 * layout. Both methods choose background, VU, VU front, bar and handle images from the fader
 * configuration, with muted and fallback variants. They bring these images to a common size and
 * orientation, then paint them onto the background at positions derived from the state's
 * percentages. The horizontal path takes helper images from the shared cache and tracks which ones
 * it owns, disposing only those; the vertical path loads its own copies and disposes all of them.
 * Both return the finished background, or null after a logged exception.
 */
using System;
using DisplayController.Dial;
using SkiaSharp;

namespace DisplayController.Dial2
{
    internal class Dial_Fader_ImageController
    {
        /// <summary>
        /// Target height of the vertical image. The horizontal drawing also uses it as the divisor
        /// that turns a VU percentage into pixels.
        /// </summary>
        private const int DialFaderDefaultVerticalHeight = 100;
        private const int DialFaderDefaultVerticalWidth = 50;
        /// <summary>
        /// Together with the width below, this gives the 190 by 50 horizontal target size. Both
        /// layouts use a blank bitmap of this size when no background loads.
        /// </summary>
        private const int DialFaderDefaultHeight = 50;
        private const int DialFaderDefaultWidth = 190;
        #region DIAL Fader Images

        /// <summary>
        /// Returns null for a blank path or an image that fails to load. Otherwise white in the
        /// loaded image is replaced by the given color, with 50 passed as the last argument to
        /// ReplaceColor.
        /// </summary>
        public static SKBitmap GetFrameImage(string contextID, string position, string fullPath, SKColor color)
        {
            if (string.IsNullOrWhiteSpace(fullPath)) return null;

            var result = ImageCacheController2.ImageController.GetImage(contextID, position, fullPath, false);
            if (result == null) return null;

            result = ImageCacheController2.ImageController.ReplaceColor(result, SKColors.White, color, 50);

            return result;
        }
        /// <summary>
        /// Layers are painted in the order bar, VU, VU front and handle, so the handle always ends
        /// up on top of the others.
        /// </summary>
        public static SKBitmap GetHorizontalImage(string contextID, string position, Dial_FaderConfigurationItem faderConfiguration, Dial_FaderStateItem faderState)
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel3) 
                StreamDeckLogger.MyLogger.Log(StreamDeckLogger.MyLogger.MyTracingLevel.INFO,$"ImageController:GetDialFaderImage [{contextID} {position} start]");

            SKBitmap result = null;

            // The muted background is used only when the fader is muted and both mute display
            // flags are set. If the muted path fails to load, the normal background is used
            // instead.
            if (faderState.IsMuted && faderConfiguration.Fader_MuteState_Show && faderConfiguration.Fader_MuteState_Background)
            {
                if (!string.IsNullOrWhiteSpace(faderConfiguration.BackgroundImage_Dial_Muted))
                    result = ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.BackgroundImage_Dial_Muted);
                if (result == null && !string.IsNullOrWhiteSpace(faderConfiguration.BackgroundImage_Dial))
                    result = ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.BackgroundImage_Dial);
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(faderConfiguration.BackgroundImage_Dial))
                    result = ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.BackgroundImage_Dial);
            }

            // A blank 190 by 50 bitmap stands in when no background loaded, so a fader with only a
            // handle or bar still draws.
            if (result == null)
                result = new SKBitmap(DialFaderDefaultWidth, DialFaderDefaultHeight);

            // These flags record whether each helper is still the cached shared instance, and the
            // finally block disposes only those that are not. frameImageIsShared tracks
            // vuFrontImage and fillImageIsShared tracks handleImage.
            var vuImageIsShared = false;
            var frameImageIsShared = false;
            var barImageIsShared = false;
            var fillImageIsShared = false;

            SKBitmap vuImage = null;
            // VU images are fetched only when there is a level to show.
            if (faderState.VUPercent > 0 && !string.IsNullOrWhiteSpace(faderConfiguration.VUImage_Dial))
            {
                vuImage = ImageCacheController2.ImageController.GetImageShared(contextID, position, faderConfiguration.VUImage_Dial);
                vuImageIsShared = vuImage != null;
            }

            SKBitmap vuFrontImage = null;
            if (faderState.VUPercent > 0 && !string.IsNullOrWhiteSpace(faderConfiguration.VUImage_DialFront))
            {
                vuFrontImage = ImageCacheController2.ImageController.GetImageShared(contextID, position, faderConfiguration.VUImage_DialFront);
                frameImageIsShared = vuFrontImage != null;
            }

            SKBitmap lineImage = null;
            if (!string.IsNullOrWhiteSpace(faderConfiguration.HandleBarImage_Dial))
            {
                lineImage = ImageCacheController2.ImageController.GetImageShared(contextID, position, faderConfiguration.HandleBarImage_Dial);
                barImageIsShared = lineImage != null;
            }

            var handleImage = (SKBitmap)null;
            // When muted with handle display on, the muted handle is tried first; otherwise the
            // vertical handle path is tried first. Both branches fall back to the regular handle.
            if (faderState.IsMuted && faderConfiguration.Fader_MuteState_Show && faderConfiguration.Fader_MuteState_Handle)
            {
                if (!string.IsNullOrWhiteSpace(faderConfiguration.HandleImage_Dial_Muted))
                {
                    handleImage = ImageCacheController2.ImageController.GetImageShared(contextID, position, faderConfiguration.HandleImage_Dial_Muted);
                    fillImageIsShared = handleImage != null;
                }

                if (handleImage == null && !string.IsNullOrWhiteSpace(faderConfiguration.HandleImage_Dial))
                {
                    handleImage = ImageCacheController2.ImageController.GetImageShared(contextID, position, faderConfiguration.HandleImage_Dial);
                    fillImageIsShared = handleImage != null;
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(faderConfiguration.HandleImage_VerticalDial))
                {
                    handleImage = ImageCacheController2.ImageController.GetImageShared(contextID, position, faderConfiguration.HandleImage_VerticalDial);
                    fillImageIsShared = handleImage != null;
                }

                if (handleImage == null && !string.IsNullOrWhiteSpace(faderConfiguration.HandleImage_Dial))
                {
                    handleImage = ImageCacheController2.ImageController.GetImageShared(contextID, position, faderConfiguration.HandleImage_Dial);
                    fillImageIsShared = handleImage != null;
                }
            }

            // The recolored handle is treated as owned, so its shared flag is cleared and it is
            // disposed at the end.
            if (faderState.IsMuted && faderConfiguration.Fader_MuteState_Show && faderConfiguration.Fader_MuteState_Colorize && handleImage != null)
            {
                handleImage = ImageCacheController2.ImageController.ReColor(handleImage, faderConfiguration.Fader_MuteState_Color);
                fillImageIsShared = false;
            }

            try
            {
                // The background is brought to 190 by 50. The loaded bitmap is disposed only if
                // the resize returned a new one.
                result = ReplaceOwnedBitmap(result, ImageCacheController2.ImageController.ResizeImage(result, DialFaderDefaultWidth, DialFaderDefaultHeight));

                // The handle is scaled to 50 pixels high, keeping its aspect ratio. For example,
                // an 80 by 100 handle becomes 40 by 50.
                if (handleImage != null && handleImage.Height != result.Height)
                {
                    var tmp = ImageCacheController2.ImageController.ResizeImage(handleImage, Convert.ToInt32(handleImage.Width * (Convert.ToDouble(DialFaderDefaultHeight) / Convert.ToDouble(handleImage.Height))), DialFaderDefaultHeight);
                    
                    //If it is not the same, a new instance was created which has to be disposed afterwards
                    if (tmp != handleImage)
                    {
                        // A shared original is left to the cache, while an owned one is released
                        // before the scaled copy replaces it.
                        if (!fillImageIsShared) handleImage.Dispose();
                        handleImage = tmp;
                        fillImageIsShared = false;
                    }
                }

                if (vuImage != null)
                {
                    // The original came from the shared cache, so it is replaced without being
                    // disposed, and the new copy is marked as owned.
                    var tmp = ImageCacheController2.ImageController.ResizeImage(vuImage, DialFaderDefaultWidth, DialFaderDefaultHeight);
                    
                    //If it is not the same, a new instance was created which has to be disposed afterwards
                    if (tmp != vuImage)
                    {
                        vuImage = tmp;
                        vuImageIsShared = false;
                    }
                }

                if (vuFrontImage != null)
                {
                    var tmp = ImageCacheController2.ImageController.ResizeImage(vuFrontImage, DialFaderDefaultWidth, DialFaderDefaultHeight);
                    
                    //If it is not the same, a new instance was created which has to be disposed afterwards
                    if (tmp != vuFrontImage)
                    {
                        vuFrontImage = tmp;
                        frameImageIsShared = false;
                    }
                }

                if (lineImage != null)
                {
                    var tmp = ImageCacheController2.ImageController.ResizeImage(lineImage, DialFaderDefaultWidth, DialFaderDefaultHeight);
                    
                    //If it is not the same, a new instance was created which has to be disposed afterwards
                    if (tmp!=lineImage)
                    {
                        lineImage = tmp;
                        barImageIsShared = false; 
                    }
                }

                // The handle's visual center sets the left inset of the track. A 40 pixel handle
                // with no configured center gives an inset of 20, while a configured center of 10
                // gives an inset of 10.
                var handleImageWidth = handleImage?.Width ?? 0; 
                //Fader imagine visual center
                var handleVisualCenter = faderConfiguration.HandleImageVisualCenter ?? handleImageWidth / 2;
                var BackgroundPaddingLeft = handleImageWidth / 2;
                var BackgroundPaddingRight = BackgroundPaddingLeft;
                // A configured center is clamped to the handle width, and the other side gets the
                // remaining width.
                if (BackgroundPaddingLeft != handleVisualCenter)
                {
                    BackgroundPaddingLeft = handleVisualCenter;
                    BackgroundPaddingLeft = Tools.LimitToRange(BackgroundPaddingLeft, 0, handleImageWidth);
                    BackgroundPaddingRight = handleImageWidth - BackgroundPaddingLeft;
                    BackgroundPaddingRight = Tools.LimitToRange(BackgroundPaddingRight, 0,handleImageWidth);
                }
                // newWidth is how far the handle's left edge travels: x 0 at 0% and x newWidth at
                // 100%. With a centered 40 pixel handle that is 190 - 40 = 150, so the handle's
                // right edge reaches 190 at full position.
                var newWidth = DialFaderDefaultWidth - (BackgroundPaddingLeft * 2);

                using (var canvas = new SKCanvas(result))
                {
                    if (lineImage != null)
                    {
                        // The rightmost mutedWidth columns of the bar image are drawn starting at
                        // the left inset. Example: a track of 150 at 40% gives 60, so the last 60
                        // source columns land at x 20 to 80, which ends at the handle's center.
                        var mutedWidth = Convert.ToInt32(newWidth * faderState.PositionPercent / 100.00);
                        var sourceRect = new SKRect(lineImage.Width - mutedWidth, 0, lineImage.Width, lineImage.Height);
                        var destRect = new SKRect(BackgroundPaddingLeft, 0, BackgroundPaddingLeft + mutedWidth, DialFaderDefaultHeight);

                        using (var lineSkImage = SKImage.FromBitmap(lineImage))
                            canvas.DrawImage(lineSkImage, sourceRect, destRect);
                    }

                    if (vuImage != null && faderState.VUPercent > 0)
                    {
                        // The percentage is scaled over the 190 pixel width. For example, 30%
                        // gives 57, and the result is capped at 190.
                        var vuSize = ((DialFaderDefaultWidth * faderState.VUPercent) / DialFaderDefaultVerticalHeight);
                        var vuRect = new SKRect(0, 0, Math.Min(vuSize, DialFaderDefaultWidth), DialFaderDefaultHeight);
                        // The VU image's left part is drawn in place, while the same left part of
                        // the front image goes into the rightmost span of equal width. At 57
                        // pixels that span is x 133 to 190.
                        var vuFrontRect = new SKRect(DialFaderDefaultWidth - vuRect.Width, 0, DialFaderDefaultWidth, vuRect.Height);

                        using (var vuSkImage = SKImage.FromBitmap(vuImage))
                            canvas.DrawImage(vuSkImage, vuRect, vuRect);

                        if (vuFrontImage != null)
                        {
                            using (var vuFrontSkImage = SKImage.FromBitmap(vuFrontImage))
                                canvas.DrawImage(vuFrontSkImage, vuRect, vuFrontRect);
                        }
                    }

                    if (handleImage != null)
                    {
                        var positionX = Convert.ToInt32(newWidth * faderState.PositionPercent / 100.00);  //positionX is 0 if the level is at  the lowest, and there is width - handleImage.width, if the level is at highest
                        var positionY = (result.Height / 2) - (handleImage.Height / 2);   //Center Y
                        var destRectHandle = new SKRect(positionX, positionY, positionX + handleImage.Width, positionY + handleImage.Height);
                        var srcRect = new SKRect(0, 0, handleImage.Width, handleImage.Height);
                        using (var imgPaint = new SKPaint())
                        {
                            // When a shadow filter is configured it is applied while drawing the
                            // handle; otherwise the handle is drawn without one.
                            if (faderConfiguration.HandleShadow_Dial != null)
                                imgPaint.ImageFilter = faderConfiguration.HandleShadow_Dial;

                            using (var handleSkImage = SKImage.FromBitmap(handleImage))
                                canvas.DrawImage(handleSkImage, srcRect, destRectHandle, imgPaint);
                        }
                    }
                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel3) 
                    StreamDeckLogger.MyLogger.Log(StreamDeckLogger.MyLogger.MyTracingLevel.INFO,$"ImageController:GetDialFaderImage [{contextID} {position} End]");
                return result;
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the method then returns null after the finally
                // block has released the owned helpers.
                StreamDeckLogger.MyLogger.Log(StreamDeckLogger.MyLogger.MyTracingLevel.ERROR,$"ImageController:GetDialFaderImage [{contextID} {position} Exception:{ex}]");
            }
            finally
            {
                // Only owned helper bitmaps are disposed. The background is left alone, since it
                // is the returned image.
                if (handleImage!=null && !fillImageIsShared) handleImage.Dispose();
                if (vuImage != null && !vuImageIsShared) vuImage.Dispose();
                if (vuFrontImage != null && !frameImageIsShared) vuFrontImage.Dispose();
                if(lineImage != null && !barImageIsShared) lineImage.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Unlike the horizontal path, every helper here is fetched with GetImage and treated as
        /// owned, so the finally block disposes all of them. The output is verticalWidth wide and
        /// 100 high.
        /// </summary>
        internal static SKBitmap GetVerticalImage(string contextID, string position, Dial_FaderConfigurationItem faderConfiguration, Dial_FaderStateItem faderState, int verticalWidth)
        {
            SKBitmap result = null;

            // A dedicated vertical background takes priority, and the mute flags are consulted
            // only when its path is blank.
            if (!string.IsNullOrWhiteSpace(faderConfiguration.BackgroundImage_VerticalDial))
            {
                result = ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.BackgroundImage_VerticalDial);
            }
            else
            {
                if (faderState.IsMuted && faderConfiguration.Fader_MuteState_Show && faderConfiguration.Fader_MuteState_Background)
                {
                    if (!string.IsNullOrWhiteSpace(faderConfiguration.BackgroundImage_Dial_Muted))
                        result = ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.BackgroundImage_Dial_Muted);
                    if (result == null)
                        result = !string.IsNullOrWhiteSpace(faderConfiguration.BackgroundImage_Dial) ? ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.BackgroundImage_Dial) : null;
                }
                else
                    result = !string.IsNullOrWhiteSpace(faderConfiguration.BackgroundImage_Dial) ? ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.BackgroundImage_Dial) : null;
            }

            // The blank fallback is 190 by 50, which is landscape, so it goes through the same
            // rotation and resize as a horizontal background.
            if (result == null)
                result = new SKBitmap(DialFaderDefaultWidth, DialFaderDefaultHeight);

            SKBitmap vuImage = null;
            SKBitmap vuFrontImage = null;
            // A vertical VU image is preferred, with the horizontal one as fallback. The front
            // image has no vertical variant.
            if (faderState.VUPercent > 0)
            {
                vuImage = !string.IsNullOrWhiteSpace(faderConfiguration.VUImage_VerticalDial) ? ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.VUImage_VerticalDial) : null;
                if (vuImage == null)
                    vuImage = !string.IsNullOrWhiteSpace(faderConfiguration.VUImage_Dial) ? ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.VUImage_Dial) : null;

                vuFrontImage = !string.IsNullOrWhiteSpace(faderConfiguration.VUImage_DialFront) ? ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.VUImage_DialFront) : null;
            }

            SKBitmap handleImage = null;
            // Same handle choice as the horizontal path: the muted handle first when muted with
            // handle display on, otherwise the vertical handle, and the regular handle as fallback
            // in both cases.
            if (faderState.IsMuted && faderConfiguration.Fader_MuteState_Show && faderConfiguration.Fader_MuteState_Handle)
            {
                if (!string.IsNullOrWhiteSpace(faderConfiguration.HandleImage_Dial_Muted))
                    handleImage = ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.HandleImage_Dial_Muted);
                if (handleImage == null)
                    handleImage = !string.IsNullOrWhiteSpace(faderConfiguration.HandleImage_Dial) ? ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.HandleImage_Dial) : null;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(faderConfiguration.HandleImage_VerticalDial))
                    handleImage = ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.HandleImage_VerticalDial);
                if (handleImage == null)
                    handleImage = !string.IsNullOrWhiteSpace(faderConfiguration.HandleImage_Dial) ? ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.HandleImage_Dial) : null;
            }

            if (faderState.IsMuted && faderConfiguration.Fader_MuteState_Show && faderConfiguration.Fader_MuteState_Colorize)
            {
                // The recolored bitmap replaces the handle, and the one before recoloring is
                // disposed if a new instance came back.
                handleImage = ReplaceOwnedBitmap(handleImage, ImageCacheController2.ImageController.ReColor(handleImage, faderConfiguration.Fader_MuteState_Color));
            }

            //Patch, until all implementaitons are 100% shared
            var barImage = !string.IsNullOrWhiteSpace(faderConfiguration.HandleBarImage_Dial) ? ImageCacheController2.ImageController.GetImage(contextID, position, faderConfiguration.HandleBarImage_Dial) : null;

            try
            {
                // A background wider than it is tall is treated as a horizontal design. It is
                // turned by -90 degrees together with the handle so that the two stay aligned.
                var backgroundIsLandscape = result.Width > result.Height;
                if (backgroundIsLandscape)
                {
                    //Base, convert current state 
                    result = ReplaceOwnedBitmap(result, ImageCacheController2.ImageController.RotateDialImage(result, -90));
                    handleImage = ReplaceOwnedBitmap(handleImage, ImageCacheController2.ImageController.RotateDialImage(handleImage, -90));
                }

                // Each VU layer is rotated according to its own shape, not the background's.
                if (vuImage?.Width > vuImage?.Height)
                    vuImage = ReplaceOwnedBitmap(vuImage, ImageCacheController2.ImageController.RotateDialImage(vuImage, -90));

                if (vuFrontImage?.Width > vuFrontImage?.Height)
                    vuFrontImage = ReplaceOwnedBitmap(vuFrontImage, ImageCacheController2.ImageController.RotateDialImage(vuFrontImage, -90));

                // This check uses the background orientation from before the rotation above.
                if (backgroundIsLandscape)
                    barImage = ReplaceOwnedBitmap(barImage, ImageCacheController2.ImageController.RotateDialImage(barImage, -90));


                // The handle is adjusted before the background is resized, because these checks
                // compare against the background's current size. A handle as wide as the
                // background is stretched to verticalWidth. A handle as tall as the background is
                // scaled to height 100 keeping its aspect, so 38 by 190 becomes 20 by 100.
                if (result.Width != verticalWidth || result.Height != DialFaderDefaultVerticalHeight)
                {
                    if (handleImage?.Width == result.Width)
                    {
                        handleImage = ReplaceOwnedBitmap(handleImage, ImageCacheController2.ImageController.ResizeImage(handleImage, verticalWidth, handleImage.Height));
                    }
                    else if (handleImage?.Height == result.Height)
                    {
                        handleImage = ReplaceOwnedBitmap(handleImage, ImageCacheController2.ImageController.ResizeImage(handleImage, Convert.ToInt32(handleImage.Width * (Convert.ToDouble(DialFaderDefaultVerticalHeight) / Convert.ToDouble(handleImage.Height))), DialFaderDefaultVerticalHeight));
                    }

                    result = ReplaceOwnedBitmap(result, ImageCacheController2.ImageController.ResizeImage(result, verticalWidth, DialFaderDefaultVerticalHeight));
                }

                // The VU, front and bar images always go to verticalWidth by 100, so they line up
                // pixel for pixel with the background.
                vuImage = ReplaceOwnedBitmap(vuImage, ImageCacheController2.ImageController.ResizeImage(vuImage, verticalWidth, DialFaderDefaultVerticalHeight));
                vuFrontImage = ReplaceOwnedBitmap(vuFrontImage, ImageCacheController2.ImageController.ResizeImage(vuFrontImage, verticalWidth, DialFaderDefaultVerticalHeight));
                barImage = ReplaceOwnedBitmap(barImage, ImageCacheController2.ImageController.ResizeImage(barImage, verticalWidth, DialFaderDefaultVerticalHeight));

                //Fader imagine visual center
                var handleImageHeight = handleImage?.Height ?? 0;
                // The top inset comes from the visual center, clamped to the handle height, and
                // the bottom inset is the remainder. The bar drawing below offsets its top edge by
                // the bottom inset.
                var handleVisualCenter = faderConfiguration.HandleImageVisualCenter ?? handleImageHeight / 2;
                var BackgroundPaddingTop = handleImageHeight / 2;
                var BackgroundPaddingBottom = BackgroundPaddingTop;
                if (BackgroundPaddingTop != handleVisualCenter)
                {
                    BackgroundPaddingTop = handleVisualCenter;
                    BackgroundPaddingTop = Tools.LimitToRange(BackgroundPaddingTop, 0, handleImageHeight);
                    BackgroundPaddingBottom = handleImageHeight - BackgroundPaddingTop;
                    BackgroundPaddingBottom = Tools.LimitToRange(BackgroundPaddingBottom, 0, handleImageHeight);
                }
                var newHeight = DialFaderDefaultVerticalHeight - (BackgroundPaddingTop * 2);

                using (var canvas = new SKCanvas(result))
                {
                    if (barImage != null)
                    {
                        // The bar's height grows with position. Example: a handle 20 high, a
                        // bottom inset of 10 and position 75 give 80 × 25 / 100 = 20, plus 10 =
                        // 30, so bar rows 0 to 70 are drawn at y 30 to 100.
                        var unmutedHeight = Convert.ToInt32((DialFaderDefaultVerticalHeight - handleImageHeight) * (100f - faderState.PositionPercent) / 100f) + BackgroundPaddingBottom;
                        var sourceRect = new SKRect(0, 0, verticalWidth, DialFaderDefaultVerticalHeight - unmutedHeight);
                        var destRect = new SKRect(0, unmutedHeight, verticalWidth, DialFaderDefaultVerticalHeight);
                        using (var barSkImage = SKImage.FromBitmap(barImage))
                            canvas.DrawImage(barSkImage, sourceRect, destRect);
                    }

                    if (vuImage != null && faderState.VUPercent > 0)
                    {
                        // The VU top edge sits at 100 minus the percent, so 40% gives a rect from
                        // y 60 to 100. Both VU layers use the same source and destination rect, so
                        // their bottom rows appear unscaled.
                        var vuHeight = DialFaderDefaultVerticalHeight * (DialFaderDefaultVerticalHeight - faderState.VUPercent) / DialFaderDefaultVerticalHeight;
                        var vuRect = new SKRect(0, vuHeight, verticalWidth, DialFaderDefaultVerticalHeight);

                        using (var vuSkImage = SKImage.FromBitmap(vuImage))
                            canvas.DrawImage(vuSkImage, vuRect, vuRect);
                        if (vuFrontImage != null)
                            using (var vuFrontSkImage = SKImage.FromBitmap(vuFrontImage))
                                canvas.DrawImage(vuFrontSkImage, vuRect, vuRect);
                    }

                    if (handleImage != null)
                    {
                        // The handle is centered horizontally. Its top is at 0 for 100% and at 100
                        // minus its height for 0%, so a handle 20 high at 75% sits at y 20.
                        var handleWidthDiff = (result.Width / 2) - (handleImage.Width / 2);
                        var handleHeightPos = Convert.ToInt32((DialFaderDefaultVerticalHeight - handleImage.Height) * (100f - faderState.PositionPercent) / 100f);

                        using (var handleSkImage = SKImage.FromBitmap(handleImage))
                            canvas.DrawImage(handleSkImage, handleWidthDiff, handleHeightPos);
                    }
                }

                return result;

            }
            catch (Exception ex)
            {
                // The error is logged, and null is returned after the finally block has disposed
                // the helpers.
                StreamDeckLogger.MyLogger.Log(StreamDeckLogger.MyLogger.MyTracingLevel.ERROR,$"ImageController:GetDialFaderImage [{contextID} {position} Exception:{ex.ToString()}]");
            }
            finally
            {
                // Every helper in this path is owned, so each one is released here. The background
                // is left for the caller.
                handleImage?.Dispose();
                vuImage?.Dispose();
                vuFrontImage?.Dispose();
                barImage?.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Disposes the original only when a transform returned a different instance, then returns
        /// the replacement; a null original just passes the replacement through. Callers must
        /// assign the result back, because the old reference may now be disposed.
        /// </summary>
        private static SKBitmap ReplaceOwnedBitmap(SKBitmap original, SKBitmap replacement)
        {
            if (original != null && !ReferenceEquals(original, replacement))
                original.Dispose();
            return replacement;
        }
        #endregion
    }
}
