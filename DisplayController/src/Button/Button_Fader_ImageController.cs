/*
 * Renders the 144-pixel key image of an audio-fader button with SkiaSharp. There are four layouts:
 * a single key, or one half of a two-key fader, each either vertical or horizontal.
 * GetButtonFaderImage picks the layout method. Each method loads a background it can draw on and
 * prepares the handle, bar, VU and state-icon bitmaps through ImageController, adding room for
 * padding strips. It then draws in a fixed order on one canvas: bar, VU back and front, value
 * text, configured scale texts, handle with optional shadow, state icon. The two-key layouts draw
 * on a 288-pixel canvas and return the upper or lower 144-pixel part according to IsUpper.
 */
using DisplayController.Data;
using ImageCacheController2;
using Newtonsoft.Json;
using SkiaSharp;

namespace DisplayController.Button
{
    /// <summary>
    /// Holds no state of its own. The only state shared across calls is ImageController's image
    /// cache, which GetSingleHorizontal also writes a rotated background into.
    /// </summary>
    public class Button_Fader_ImageController
    {
        /// <summary>
        /// Edge length in pixels of one key. Every handle is resized to this width, and configured
        /// text positions are given on this 144 scale.
        /// </summary>
        private const int Size = 144;
        /// <summary>
        /// Long side of the combined canvas in the two-key layouts, later cut down to one
        /// Size-pixel key.
        /// </summary>
        private const int DualSize = 288;

        /// <summary>
        /// Always renders the single vertical layout, whatever IsSingle and IsVertical say. It then
        /// hands the bitmap to ImageController.ScaleDownImage for a 16×16 result. The full-size
        /// bitmap is disposed on return by the using declaration.
        /// </summary>
        public static string GetThumbnail(
            string contextId,
            string buttonPosition,
            Button_Fader_ConfigurationItem faderConfiguration,
            Button_Fader_StateItem faderState)
        {
            using SKBitmap bmp = GetSingleVertical(contextId, buttonPosition, faderConfiguration, faderState);
            return ImageController.ScaleDownImage(bmp, 16, 16);
        }


        /// <summary>
        /// Returns null only for a null configuration. The state is not null-checked, so a null
        /// state throws in the layout method as soon as its fields are read.
        /// </summary>
        public static SKBitmap? GetButtonFaderImage(string contextID, string pos, Button_Fader_ConfigurationItem cfg, Button_Fader_StateItem state)
        {
            if (cfg == null) return null;

            // IsSingle chooses one key versus half of a two-key fader; IsVertical chooses the axis
            // the handle moves along.
            if (cfg.IsSingle)
                return cfg.IsVertical
                    ? GetSingleVertical(contextID, pos, cfg, state)
                    : GetSingleHorizontal(contextID, pos, cfg, state);
            else
                return cfg.IsVertical
                    ? GetDualVertical(contextID, pos, cfg, state)
                    : GetDualHorizontal(contextID, pos, cfg, state);
        }


        /* ============ SINGLE KEY – HORISONTAL (144×144) ============ */
        private static SKBitmap GetSingleHorizontal(
            string ctx, string pos,
            Button_Fader_ConfigurationItem cfg,
            Button_Fader_StateItem st)
        {
            // This layout uses only the bottom padding, and PaddingTop is ignored. The value text
            // and the configured-text scaling both depend on padB.
            int padB = cfg.PaddingBottom.Size;

            // 1) Baggrund roteret 90° (med cache)
            SKBitmap? bgBmp;
            if (!string.IsNullOrWhiteSpace(cfg.BackgroundImage))
            {
                // The rotated background is cached under its own key, the image path with a
                // prefix. The rotation therefore runs on the first render for a given background,
                // and later renders find the rotated bitmap directly.
                string cacheKey = "#rot90|" + cfg.BackgroundImage;
                bgBmp = ImageController.GetImageShared(ctx, pos, cacheKey, false);
                // A cache miss returns null, and the rotated bitmap is then built from the
                // unrotated source.
                if (bgBmp == null)
                {
                    var src = ImageController.GetImageShared(ctx, pos, cfg.BackgroundImage,false);

                    if (src != null)
                    {

                        using SKBitmap srcCopy = src.Copy();

                        using SKBitmap? rot = ImageController.RotateImage(srcCopy, 90);
                        // rot is disposed when this block ends by its using declaration, so the
                        // canvas needs a separate Copy of it as bgBmp.
                        ImageController.SaveImageToCache(rot, cacheKey);

                        bgBmp = rot.Copy();
                    }
                    else
                    {
                        // A missing background file gives a blank key-sized bitmap instead of
                        // failing.
                        bgBmp = ImageController.CreateBlankImage(Size, Size);
                    }
                }
                else
                {
                    // The cached rotated bitmap is shared, so the canvas below draws on a Copy and
                    // the cached one stays unchanged.
                    bgBmp = bgBmp.Copy();
                }
            }
            else
            {
                bgBmp = ImageController.CreateBlankImage(Size, Size);
            }

            // Ekstra plads til padding 
            if (padB > 0)
            {
                // Makes room for the bottom padding strip in PaddingBottom.BackgroundColor; no
                // colour is passed for the other side.
                bgBmp = ImageController.MakeSpaceForHorizontalPadding(
                    bgBmp, padB, cfg.PaddingBottom.BackgroundColor, null);
            }

            // VU layers are fetched only while the channel is unmuted and the level is above zero,
            // so a muted or silent fader skips both lookups.
            SKBitmap? vuBack = (!st.IsMuted && st.VUPercent > 0 && !string.IsNullOrWhiteSpace(cfg.VUImage))
               ? ImageController.GetImageShared(ctx, pos, cfg.VUImage, true)
               : null;

            SKBitmap? vuFront = (!st.IsMuted && st.VUPercent > 0 && !string.IsNullOrWhiteSpace(cfg.VUImage_Front))
                                 ? ImageController.GetImageShared(ctx, pos, cfg.VUImage_Front, true)
                                 : null;

            // Unlike the vertical layouts, the bar is loaded even when no handle image is
            // configured.
            SKBitmap? barBmp = !string.IsNullOrWhiteSpace(cfg.HandleBarImage)
                    ? ImageController.GetImageShared(ctx, pos, cfg.HandleBarImage, true)
                    : null;

            SKBitmap? handleBmp = !string.IsNullOrWhiteSpace(cfg.HandleImage)
                                  ? ImageController.GetImageShared(ctx, pos, cfg.HandleImage, false)
                                  : null;

            // The bar is stretched, RotateFlipped and padded. The handle is resized to Size wide,
            // RotateFlipped, recoloured when Handle_Colorize is on, and padded. Null inputs stay
            // null.
            barBmp = PrepareHorizontalBar(barBmp, padB);
            handleBmp = PrepareHorizontalHandle(
                             handleBmp,
                             padB,
                             cfg.Handle_Colorize ? cfg.Handle_Color : (SKColor?)null);

            // Null when SEState is unset, when the current state has no icon path, or when the
            // file is missing.
            SKBitmap? stateIcon = LoadStateIcon(ctx, pos, cfg, st);

            // ---------- Tegn ----------
            using (var canvas = new SKCanvas(bgBmp!))
            {
                // The handle travels along x over the key width less its own width, so at 100 %
                // its far edge meets the key edge. Example: a 24-pixel handle gives usable 120,
                // and PositionPercent 50 gives handleX 60.
                int usable = Size - (handleBmp?.Width ?? 0);
                int handleX = (int)(usable * (st.PositionPercent / 100f));

                /* 1) Bar-image */
                if (barBmp != null)
                {
                    // The fill length equals the handle offset, so at 0 % no bar is drawn.
                    int fill = handleX;
                    if (fill > 0)
                    {
                        // The leftmost fill columns of the bar image are placed against the right
                        // edge. With fill 60, source x 0–60 lands on x 84–144.
                        var dst = SKRect.Create(Size - fill, 0, fill, barBmp.Height);
                        var src = SKRect.Create(0, 0, fill, barBmp.Height);
                        // The SKImage objects made here are disposed after the draw, as on every
                        // other draw in this class.
                        using var barImg = SKImage.FromBitmap(barBmp);
                        canvas.DrawImage(barImg, dst, src);
                    }
                }

                /* 2) VU */
                if (vuBack != null && st.VUPercent > 0)
                {
                    // Lit VU width, capped at the key width by Math.Min, so VUPercent over 100
                    // still gives 144. VUPercent 50 gives 72.
                    int w = Math.Min((int)(Size * st.VUPercent / 100f), Size);
                    // The same rectangle serves as source and destination, so the back image is
                    // revealed in place over the leftmost w pixels.
                    var src = SKRect.Create(0, 0, w, Size);
                    using var vuImg = SKImage.FromBitmap(vuBack);
                    canvas.DrawImage(vuImg, src, src);
                    if (vuFront != null)
                    {
                        // The front layer takes the same w columns from its own left edge but
                        // places them at the right edge, x = 144 − w.
                        var dstF = SKRect.Create(Size - w, 0, w, Size);
                        var srcF = SKRect.Create(0, 0, w, Size);
                        using var vuFrontImg = SKImage.FromBitmap(vuFront);
                        canvas.DrawImage(vuFrontImg, dstF, srcF);

                    }
                }

                // 3) Padding-tekst
                if (padB > 0 && !string.IsNullOrWhiteSpace(st.ValueText))
                {
                    // Bottom strip of height padB. The value text is drawn only when padding
                    // exists and ValueText is not blank.
                    var rect = SKRect.Create(0, Size - padB, Size, padB);
                    var clr = ImageController.GetColorFromARGB(cfg.PaddingBottom.TextColor);
                    // Tools picks a font that fits the strip between the padding's min and max
                    // sizes. It is disposed when the block ends.
                    using var font = Tools.GetAdjustedFontForButton(ctx, st.ValueText, rect, cfg.PaddingBottom.TextMaxSize, cfg.PaddingBottom.TextMinSize, cfg.PaddingBottom.FontStyle, cfg.PaddingBottom.TextFont);
                    {
                        Tools.DrawText(canvas, st.ValueText, rect, cfg.PaddingBottom.HorizontalAlignment, font, clr);

                    }

                }

                // 4) Configured Texts
                DrawConfiguredTextsHorizontal(canvas, cfg, st.VUPercent, padB);

                // 5) Handle / Thumb (med optional shadow)
                if (handleBmp != null)
                {
                    // The handle is drawn after bar, VU and texts so it covers them. The shadow
                    // uses offset 5,5, blur 5,5, and black at alpha 160.
                    var dst = SKRect.Create(handleX, 0, handleBmp.Width, handleBmp.Height);
                    using var paint = new SKPaint();
                    if (cfg.Show_Handle_Shadow)
                        paint.ImageFilter = SKImageFilter.CreateDropShadow(5, 5, 5, 5, SKColors.Black.WithAlpha(160));

                    using var handleImg = SKImage.FromBitmap(handleBmp);
                    canvas.DrawImage(handleImg, dst, paint);
                }

                // 6) Status Icon
                if (stateIcon != null && st.SEState != null)
                {
                    // The icon goes at the configured absolute coordinates and is drawn last,
                    // above the handle.
                    var dst = SKRect.Create(cfg.IconPositionX, cfg.IconPositionY, cfg.IconSize, cfg.IconSize);
                    using var iconImg = SKImage.FromBitmap(stateIcon);
                    canvas.DrawImage(iconImg, dst);

                }
            } // canvas dispose

            return bgBmp;
        }

        /* ============ SINGLE KEY – VERTIKAL (144×144) ============ */
        private static SKBitmap GetSingleVertical(
            string ctx, string pos,
            Button_Fader_ConfigurationItem cfg,
            Button_Fader_StateItem st)
        {
            // Only bottom padding is read here; the top padding and the usable height follow.
            int padB = cfg.PaddingBottom.Size;
            int padT = cfg.PaddingTop.Size;
            // Rows between the two padding strips where the handle and VU move. With padT 0 and
            // padB 24 this is 120.
            int usableHeight = Size - padB - padT;

            // baggrund
            SKBitmap bg = LoadBackgroundWritable(ctx, pos, cfg.BackgroundImage, Size, Size);
            // Padding is added only when at least one side is non-zero. Both strip colours are
            // passed, with Size as the target.
            if (padT > 0 || padB > 0)
                bg = ImageController.MakeSpaceForPadding(bg, padT, padB,
                                                         cfg.PaddingTop.BackgroundColor,
                                                         cfg.PaddingBottom.BackgroundColor, Size);

            // A muted fader shows no VU meter at all, whatever the level. The horizontal single
            // layout checks IsMuted the same way.
            SKBitmap? vuBack = (!st.IsMuted && st.VUPercent > 0 && !string.IsNullOrWhiteSpace(cfg.VUImage))
                               ? ImageController.GetImageShared(ctx, pos, cfg.VUImage, false)
                               : null;
            // The VU back gets the same padding as the background, with empty colours, so its rows
            // line up with the background. The front layer is not padded.
            if (vuBack != null && (padT > 0 || padB > 0))
                vuBack = ImageController.MakeSpaceForPadding(vuBack, padT, padB, string.Empty, string.Empty, Size) ;

            SKBitmap? vuFront = (!st.IsMuted && st.VUPercent > 0 && !string.IsNullOrWhiteSpace(cfg.VUImage_Front))
                                 ? ImageController.GetImageShared(ctx, pos, cfg.VUImage_Front, false)
                                 : null;

            SKBitmap? handleBmp = !string.IsNullOrWhiteSpace(cfg.HandleImage)
                                  ? ImageController.GetImageShared(ctx, pos, cfg.HandleImage, false)
                                  : null;
            if (handleBmp != null)
            {
                // The handle is resized to the full key width with its height kept, and recoloured
                // afterwards if Handle_Colorize is set.
                handleBmp = ImageController.ResizeImage(handleBmp, Size, handleBmp.Height);
                if (cfg.Handle_Colorize)
                    handleBmp = ImageController.ReColor(handleBmp, cfg.Handle_Color);
            }

            // The bar is loaded only when a handle exists, because its fill is measured from the
            // handle position.
            SKBitmap? barBmp = (!string.IsNullOrWhiteSpace(cfg.HandleBarImage) && handleBmp != null)
                    ? ImageController.GetImageShared(ctx, pos, cfg.HandleBarImage, false)
                    : null;

            SKBitmap? stateIcon = LoadStateIcon(ctx, pos, cfg, st);

            using (var canvas = new SKCanvas(bg))
            {
                // Example with usableHeight 120, padT 0 and a 20-pixel handle. PositionPercent 0
                // gives 120 − 0 − 20 = 100, the bottom of the usable area. 100 gives 0, and 50
                // gives 120 − 50 − 20 = 50. padT then moves the result below the top strip.
                int handleY = usableHeight - (int)((usableHeight - (handleBmp?.Height ?? 0)) * (st.PositionPercent / 100f)) - (handleBmp?.Height ?? 0) + padT;

                // bar-image
                if (barBmp != null)
                {
                    // Rows from the handle down to the bottom strip. With handleY 50 and padB 24
                    // this is 70, and at or below zero no bar is drawn.
                    int fillH = Size - handleY - padB;
                    if (fillH > 0)
                        {
                        var dst = SKRect.Create(0, 0, Size, fillH);
                        // The bar image's rows from handleY down are copied to the top of the key:
                        // source (0,50,144,70) lands at (0,0,144,70).
                        var src = SKRect.Create(0, handleY,Size, fillH);
                        using var barImg = SKImage.FromBitmap(barBmp);
                        canvas.DrawImage(barImg, dst, src);
                    }
                }

                // VU
                if (vuBack != null && st.VUPercent > 0)
                {
                    // Lit height, capped at usableHeight. VUPercent 50 with usableHeight 120 gives
                    // 60.
                    int h = Math.Min((int)(usableHeight * st.VUPercent / 100f), usableHeight);
                    // Top of the lit area, measured up from the bottom strip: 144 − 24 − 60 = 60.
                    int y = Size - padB - h;
                    // Used as both source and destination so both VU layers are revealed in place.
                    // Its height adds padT to h.
                    var srcR = SKRect.Create(0, y, Size, h + padT);
                    using var vuImg = SKImage.FromBitmap(vuBack);
                    canvas.DrawImage(vuImg, srcR, srcR);
                    if (vuFront != null)
                        using (var vuFrontImg = SKImage.FromBitmap(vuFront))
                            canvas.DrawImage(vuFrontImg, srcR, srcR);
                }

                // tekst (øvre/nedre)
                if (!string.IsNullOrWhiteSpace(st.ValueText))
                {
                    // The upper variant writes the value text into the top strip, the other into
                    // the bottom strip. If the chosen side has no strip, nothing is drawn.
                    if (cfg.IsUpper && padT > 0)
                    {
                        var rect = SKRect.Create(0, 0, Size, padT);
                        var clr = ImageController.GetColorFromARGB(cfg.PaddingTop.TextColor);
                        using var font = Tools.GetAdjustedFontForButton(ctx, st.ValueText, rect, cfg.PaddingTop.TextMaxSize, cfg.PaddingTop.TextMinSize, cfg.PaddingTop.FontStyle, cfg.PaddingTop.TextFont);
                        {
                            Tools.DrawText(canvas, st.ValueText, rect, cfg.PaddingTop.HorizontalAlignment, font, clr);

                        }

                    }
                    else if (!cfg.IsUpper && padB > 0)
                    {
                        var rect = SKRect.Create(0, Size - padB, Size, padB);
                        var clr = ImageController.GetColorFromARGB(cfg.PaddingBottom.TextColor);
                        using var font = Tools.GetAdjustedFontForButton(ctx, st.ValueText, rect, cfg.PaddingBottom.TextMaxSize, cfg.PaddingBottom.TextMinSize, cfg.PaddingBottom.FontStyle, cfg.PaddingBottom.TextFont);
                        {
                            Tools.DrawText(canvas, st.ValueText, rect, cfg.PaddingBottom.HorizontalAlignment, font, clr);

                        }

                    }
                }

                // Configured Texts
                DrawConfiguredTextsVertical(canvas, cfg, st.VUPercent, usableHeight, padT);

                // handle / thumb
                if (handleBmp != null)
                {
                    // The handle spans the full key width at handleY, above bar, VU and texts,
                    // with the same optional shadow as the horizontal layout.
                    var dst = SKRect.Create(0, handleY, handleBmp.Width, handleBmp.Height);
                    using var paint = new SKPaint();
                    if (cfg.Show_Handle_Shadow)
                        paint.ImageFilter = SKImageFilter.CreateDropShadow(5, 5, 5, 5, SKColors.Black.WithAlpha(160));

                    using var handleImg = SKImage.FromBitmap(handleBmp);
                    canvas.DrawImage(handleImg, dst, paint);
                }

                // ikon-overlay
                if (stateIcon != null && st.SEState != null)
                {
                    var dst = SKRect.Create(cfg.IconPositionX, cfg.IconPositionY, cfg.IconSize, cfg.IconSize);
                    using var iconImg = SKImage.FromBitmap(stateIcon);
                    canvas.DrawImage(iconImg, dst);

                }
            }

            // The returned bitmap is a Copy of the canvas target, and the target is disposed here.
            SKBitmap copy = bg.Copy();
            bg.Dispose();
            return copy;
        }

        /* ============ DUAL KEY – HORISONTAL (288×288) ============ */
        private static SKBitmap GetDualHorizontal(
            string ctx, string pos,
            Button_Fader_ConfigurationItem cfg,
            Button_Fader_StateItem st)
        {
            // This layout uses one padding size for both sides: the larger of top and bottom.
            int pad = Math.Max(cfg.PaddingTop.Size, cfg.PaddingBottom.Size);

            SKBitmap bg = LoadBackgroundWritable(ctx, pos, cfg.BackgroundImage, Size, Size);
            // The Size × Size background is stretched and RotateFlipped. The bar, VU and handle
            // layers below get the same transform, so all of them share the horizontal layout.
            bg = ImageController.StretchVerticalImage144_288(bg);
            bg = ImageController.RotateFlipImage(bg);
            if (pad > 0)
                bg = ImageController.MakeSpaceForHorizontalPadding(bg, pad, cfg.PaddingBottom.BackgroundColor, cfg.PaddingTop.BackgroundColor);

            SKBitmap? handleBmp = !string.IsNullOrWhiteSpace(cfg.HandleImage)
                                  ? ImageController.GetImageShared(ctx, pos, cfg.HandleImage, false)
                                  : null;
            if (handleBmp != null)
            {
                // The handle is resized to Size wide, RotateFlipped, optionally recoloured, then
                // padded like the background so its rows line up.
                handleBmp = ImageController.ResizeImage(handleBmp, Size, handleBmp.Height);
                handleBmp = ImageController.RotateFlipImage(handleBmp);

                if (cfg.Handle_Colorize)
                    handleBmp = ImageController.ReColor(handleBmp, cfg.Handle_Color);

                if (pad > 0)
                    handleBmp = ImageController.MakeSpaceForHorizontalPadding(handleBmp, pad);
            }

            // As in the vertical layouts, the bar is loaded only when a handle exists.
            SKBitmap? barBmp = (!string.IsNullOrWhiteSpace(cfg.HandleBarImage) && handleBmp != null)
                    ? ImageController.GetImageShared(ctx, pos, cfg.HandleBarImage, false)
                    : null;
            if (barBmp != null)
            {
                // The bar is stretched, RotateFlipped and padded exactly like the background.
                barBmp = ImageController.StretchVerticalImage144_288(barBmp);
                barBmp = ImageController.RotateFlipImage(barBmp);
                if (pad > 0)
                    barBmp = ImageController.MakeSpaceForHorizontalPadding(barBmp, pad);
            }

            SKBitmap? vuBack = (!st.IsMuted && st.VUPercent > 0 && !string.IsNullOrWhiteSpace(cfg.VUImage))
                               ? ImageController.GetImageShared(ctx, pos, cfg.VUImage, false)
                               : null;
            if (vuBack != null)
            {
                // The back VU layer is transformed the same way as the background.
                vuBack = ImageController.StretchVerticalImage144_288(vuBack);
                vuBack = ImageController.RotateFlipImage(vuBack);
                if (pad > 0) vuBack = ImageController.MakeSpaceForHorizontalPadding(vuBack, pad);
            }

            SKBitmap? vuFront = (!st.IsMuted && st.VUPercent > 0 && !string.IsNullOrWhiteSpace(cfg.VUImage_Front))
                                 ? ImageController.GetImageShared(ctx, pos, cfg.VUImage_Front, false)
                                 : null;
            if (vuFront != null)
            {
                // The front VU layer is transformed the same way; unlike the vertical layouts, the
                // front is padded too.
                vuFront = ImageController.StretchVerticalImage144_288(vuFront);
                vuFront = ImageController.RotateFlipImage(vuFront);
                if (pad > 0) vuFront = ImageController.MakeSpaceForHorizontalPadding(vuFront, pad);
            }

            SKBitmap? stateIcon = LoadStateIcon(ctx, pos, cfg, st);

            using (var canvas = new SKCanvas(bg))
            {
                // The handle travels over the 288-pixel length. A 24-pixel handle at
                // PositionPercent 50 gives handleX (288 − 24) × 0.5 = 132.
                int usable = DualSize - (handleBmp?.Width ?? 0);
                int handleX = (int)(usable * (st.PositionPercent / 100f));

                // bar
                if (barBmp != null)
                {
                    int fill = handleX;
                    if (fill > 0)
                    {
                        // As in the single horizontal layout, the leftmost fill columns go against
                        // the far edge, at DualSize − fill.
                        var dst = SKRect.Create(DualSize - fill, 0, fill, barBmp.Height);
                        var src = SKRect.Create(0, 0, fill, barBmp.Height);
                        using var barImg = SKImage.FromBitmap(barBmp);
                        canvas.DrawImage(barImg, dst, src);

                    }
                }

                // VU
                if (vuBack != null && st.VUPercent > 0)
                {
                    // VU width on the 288 scale, capped at 288: VUPercent 25 gives 72. The
                    // rectangles are Size high.
                    int w = Math.Min((int)(DualSize * st.VUPercent / 100f), DualSize);
                    var src = SKRect.Create(0, 0, w, Size);
                    using var vuImg = SKImage.FromBitmap(vuBack);
                    canvas.DrawImage(vuImg, src, src);
                    if (vuFront != null)
                    {
                        var dstF = SKRect.Create(DualSize - w, 0, w, Size);
                        var srcF = SKRect.Create(0, 0, w, Size);
                        using var vuFrontImg = SKImage.FromBitmap(vuFront);
                        canvas.DrawImage(vuFrontImg, dstF, srcF);

                    }
                }

                // tekst i pad (øvre knap bruger øvre 144 px i layoutet)
                if (pad > 0 && !string.IsNullOrWhiteSpace(st.ValueText))
                {
                    // The strip is Size wide and pad high at y = Size − pad, shifted to x = Size
                    // for the upper key. Colour, sizes, style and font come from PaddingTop for
                    // the upper key and PaddingBottom otherwise. Alignment is read from
                    // PaddingBottom in both cases.
                    var rect = SKRect.Create(cfg.IsUpper ? Size : 0, Size - pad, Size, pad);
                    string clrTxt = cfg.IsUpper ? cfg.PaddingTop.TextColor : cfg.PaddingBottom.TextColor;
                    int minSize = cfg.IsUpper ? cfg.PaddingTop.TextMinSize : cfg.PaddingBottom.TextMinSize;
                    int maxSize = cfg.IsUpper ? cfg.PaddingTop.TextMaxSize : cfg.PaddingBottom.TextMaxSize;
                    SKFontStyle fontstyle = cfg.IsUpper ? cfg.PaddingTop.FontStyle : cfg.PaddingBottom.FontStyle;
                    string textFont = cfg.IsUpper ? cfg.PaddingTop.TextFont : cfg.PaddingBottom.TextFont;

                    var clr = ImageController.GetColorFromARGB(clrTxt);

                    using var font = Tools.GetAdjustedFontForButton(ctx, st.ValueText, rect, maxSize, minSize, fontstyle, textFont);
                    {
                        Tools.DrawText(canvas, st.ValueText, rect, cfg.PaddingBottom.HorizontalAlignment, font, clr);

                    }}

                // Configured Texts
                DrawConfiguredTextsDualHorizontal(canvas, cfg, st.VUPercent, pad);

                // handle
                if (handleBmp != null)
                {
                    var dst = SKRect.Create(handleX, 0, handleBmp.Width, handleBmp.Height);
                    using var paint = new SKPaint();
                    if (cfg.Show_Handle_Shadow)
                        paint.ImageFilter = SKImageFilter.CreateDropShadow(5, 5, 5, 5, SKColors.Black.WithAlpha(160));
                    using var handleImg = SKImage.FromBitmap(handleBmp);
                    canvas.DrawImage(handleImg, dst, paint);

                }

                // ikon
                if (stateIcon != null && st.SEState != null)
                {
                    // For the upper key the icon is shifted by Size along x, matching the value
                    // text; y is unchanged.
                    int x = cfg.IconPositionX + (cfg.IsUpper ? Size : 0);
                    int y = cfg.IconPositionY;
                    var dst = SKRect.Create(x, y, cfg.IconSize, cfg.IconSize);
                    using var iconImg = SKImage.FromBitmap(stateIcon);
                    canvas.DrawImage(iconImg, dst);

                }
            }

            // The 288-pixel canvas is cut down to the Size-pixel key for this half.
            SKBitmap result = cfg.IsUpper ? ImageController.GetUpper144(bg) : ImageController.GetLower144(bg);
            return result;
        }

        /* ============ DUAL KEY – VERTIKAL (288×288) ============ */
        private static SKBitmap GetDualVertical(
            string ctx, string pos,
            Button_Fader_ConfigurationItem cfg,
            Button_Fader_StateItem st)
        {
            int padT = cfg.PaddingTop.Size;
            int padB = cfg.PaddingBottom.Size;
            // Length of the handle's travel area. With padT and padB of 20 each it is 248.
            int usable = DualSize - padT - padB;

            // The background is loaded directly at Size × DualSize and padded unconditionally,
            // even when both paddings are zero.
            SKBitmap bg = LoadBackgroundWritable(ctx, pos, cfg.BackgroundImage, Size, DualSize);
            bg = ImageController.MakeSpaceForPadding(bg, padT, padB, cfg.PaddingTop.BackgroundColor, cfg.PaddingBottom.BackgroundColor, DualSize);

            SKBitmap? vuBack = (!st.IsMuted && st.VUPercent > 0 && !string.IsNullOrWhiteSpace(cfg.VUImage))
                               ? ImageController.GetImageShared(ctx, pos, cfg.VUImage, false)
                               : null;
            // Only the back VU layer is padded; the front is drawn unpadded.
            if (vuBack != null) vuBack = ImageController.MakeSpaceForPadding(vuBack, padT, padB, string.Empty, string.Empty, DualSize);

            SKBitmap? vuFront = (!st.IsMuted && st.VUPercent > 0 && !string.IsNullOrWhiteSpace(cfg.VUImage_Front))
                                 ? ImageController.GetImageShared(ctx, pos, cfg.VUImage_Front, false)
                                 : null;

            SKBitmap? handleBmp = !string.IsNullOrWhiteSpace(cfg.HandleImage)
                                  ? ImageController.GetImageShared(ctx, pos, cfg.HandleImage, false)
                                  : null;
            if (handleBmp != null)
            {
                // The handle is resized to Size wide with its height kept.
                handleBmp = ImageController.ResizeImage(handleBmp, Size, handleBmp.Height);
                if (cfg.Handle_Colorize)
                    handleBmp = ImageController.ReColor(handleBmp, cfg.Handle_Color);
            }

            SKBitmap? barBmp = (!string.IsNullOrWhiteSpace(cfg.HandleBarImage) && handleBmp != null)
                    ? ImageController.GetImageShared(ctx, pos, cfg.HandleBarImage, false)
                    : null;
            if (barBmp != null)
                barBmp = ImageController.ResizeImage(barBmp, Size, DualSize);

            SKBitmap? stateIcon = LoadStateIcon(ctx, pos, cfg, st);

            using (var canvas = new SKCanvas(bg))
            {
                // Same formula as the single vertical layout over the taller area. With usable
                // 248, padT 20, a 30-pixel handle and PositionPercent 50: 248 − 109 − 30 + 20 =
                // 129.
                int handleY = usable - (int)((usable - (handleBmp?.Height ?? 0)) * (st.PositionPercent / 100f))
                              - (handleBmp?.Height ?? 0) + padT;

                // bar-image
                if (barBmp != null)
                {
                    // In that example fillH = 288 − 129 − 20 = 139.
                    int fillH = DualSize - handleY - padB;
                    if (fillH > 0)
                    {
                        var dst = SKRect.Create(0, 0, Size, fillH);
                        var src = SKRect.Create(0, handleY, Size, fillH);
                        using var barImg = SKImage.FromBitmap(barBmp);
                        canvas.DrawImage(barImg, dst, src);

                    }
                }

                // VU
                if (vuBack != null && st.VUPercent > 0)
                {
                    // Lit height, capped at usable. VUPercent 50 with usable 248 gives 124, so y =
                    // 288 − padB − 124.
                    int h = Math.Min((int)(usable * st.VUPercent / 100f), usable);
                    int y = DualSize - padB - h;
                    var src = SKRect.Create(0, y, Size, h + padT);
                    using var vuImg = SKImage.FromBitmap(vuBack);
                    canvas.DrawImage(vuImg, src, src);
                    if (vuFront != null)
                        using (var vuFrontImg = SKImage.FromBitmap(vuFront))
                            canvas.DrawImage(vuFrontImg, src, src);
                }

                // tekst (øvre/nedre)
                if (!string.IsNullOrWhiteSpace(st.ValueText))
                {
                    if (cfg.IsUpper && padT > 0)
                    {
                        var rect = SKRect.Create(0, 0, Size, padT);
                        var clr = ImageController.GetColorFromARGB(cfg.PaddingTop.TextColor);
                        using var font = Tools.GetAdjustedFontForButton(ctx, st.ValueText, rect, cfg.PaddingTop.TextMaxSize, cfg.PaddingTop.TextMinSize, cfg.PaddingTop.FontStyle, cfg.PaddingTop.TextFont);
                        {
                            Tools.DrawText(canvas, st.ValueText, rect, cfg.PaddingTop.HorizontalAlignment, font, clr);

                        }

                    }
                    else if (!cfg.IsUpper && padB > 0)
                    {
                        // The bottom strip sits at the bottom of the 288-pixel canvas.
                        var rect = SKRect.Create(0, DualSize - padB, Size, padB);
                        var clr = ImageController.GetColorFromARGB(cfg.PaddingBottom.TextColor);
                        using var font = Tools.GetAdjustedFontForButton(ctx, st.ValueText, rect, cfg.PaddingBottom.TextMaxSize, cfg.PaddingBottom.TextMinSize, cfg.PaddingBottom.FontStyle, cfg.PaddingBottom.TextFont);
                        {
                            Tools.DrawText(canvas, st.ValueText, rect, cfg.PaddingBottom.HorizontalAlignment, font, clr);
                        }
                    }
                }

                // Configured Texts
                DrawConfiguredTextsVertical(canvas, cfg, st.VUPercent, usable, padT);

                // Handle
                if (handleBmp != null)
                {
                    var dst = SKRect.Create(0, handleY, handleBmp.Width, handleBmp.Height);
                    using var paint = new SKPaint();
                    if (cfg.Show_Handle_Shadow)
                        paint.ImageFilter = SKImageFilter.CreateDropShadow(5, 5, 5, 5, SKColors.Black.WithAlpha(160));
                    using var handleImg = SKImage.FromBitmap(handleBmp);
                    canvas.DrawImage(handleImg, dst, paint);

                }

                // Status-ikon
                if (stateIcon != null && st.SEState != null)
                {
                    // Unlike the dual horizontal layout, the icon position is not shifted by
                    // IsUpper.
                    var dst = SKRect.Create(cfg.IconPositionX, cfg.IconPositionY, cfg.IconSize, cfg.IconSize);
                    using var iconImg = SKImage.FromBitmap(stateIcon);
                    canvas.DrawImage(iconImg, dst);

                }
            }

            // The 288-pixel canvas is cut down to this key's half.
            SKBitmap result = cfg.IsUpper ? ImageController.GetUpper144(bg) : ImageController.GetLower144(bg);
            return result;
        }

        /// <summary>
        /// Returns a background the caller may draw on. It is resized when the shared image does
        /// not match w × h, and is a Copy when it does. A blank w × h bitmap is returned when no
        /// path is given or the image cannot be found.
        /// </summary>
        private static SKBitmap LoadBackgroundWritable(string ctx, string pos, string? path, int w, int h)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                var src = ImageController.GetImageShared(ctx, pos, path, false);
                if (src != null)
                {

                    if (src.Width != w || src.Height != h)
                        return ImageController.ResizeImage(src, w, h);
                    // A Copy, so drawing on it leaves the shared cached bitmap unchanged.
                    return src.Copy();
                }
            }
            return ImageController.CreateBlankImage(w, h);
        }

        // enkle små hjælpere
        private static SKBitmap? PrepareHorizontalHandle(SKBitmap? src, int padding, SKColor? recolor)
        {
            // The order is: resize to Size wide with height kept, RotateFlip, recolour, pad.
            // Recolouring therefore works on the rotated handle.
            if (src == null) return null;

            var h = ImageController.ResizeImage(src, Size, src.Height);
            h = ImageController.RotateFlipImage(h);
            if (recolor.HasValue)
                h = ImageController.ReColor(h, recolor.Value);
            if (padding > 0)
                h = ImageController.MakeSpaceForHorizontalPadding(h, padding);

            return h;
        }

        /// <summary>
        /// The bar is passed through StretchVerticalImage144_288 before RotateFlip, then padded.
        /// Its source size is not checked first.
        /// </summary>
        private static SKBitmap? PrepareHorizontalBar(SKBitmap? src, int padding)
        {
            if (src == null) return null;

            var h = ImageController.StretchVerticalImage144_288(src);
            h = ImageController.RotateFlipImage(h);
            if (padding > 0)
                h = ImageController.MakeSpaceForHorizontalPadding(h, padding);

            return h;
        }

        /// <summary>
        /// Picks OnIconPath when SEState is true and OffIconPath when it is false. There is no icon
        /// when SEState is null, the path is blank, or the image is missing.
        /// </summary>
        private static SKBitmap? LoadStateIcon(string ctx, string pos, Button_Fader_ConfigurationItem cfg, Button_Fader_StateItem st)
        {
            if (st.SEState is null)
                return null;

            // A null path for the current state is treated as empty and yields no icon.
            string path = st.SEState.Value ? cfg.OnIconPath ?? "" : cfg.OffIconPath ?? "";
            if (string.IsNullOrWhiteSpace(path))
                return null;

            var img = ImageController.GetImageShared(ctx, pos, path, false);
            if (img == null) return null;
            // The icon is resized to an IconSize square, matching the rectangle it is drawn into.
            return ImageController.ResizeImage(img, cfg.IconSize, cfg.IconSize);
        }

        /// <summary>
        /// Draws the scale labels for the horizontal layouts. Configured positions are on a 144
        /// scale with the axes swapped, and each label is coloured by whether it lies in the lit VU
        /// width.
        /// </summary>
        private static void DrawConfiguredTextsHorizontal(SKCanvas canvas, Button_Fader_ConfigurationItem cfg, int vuPercent, int padding)
        {
            if (cfg.Texts == null || cfg.Texts.Count == 0)
                return;

            using var typeface = SKTypeface.FromFamilyName(cfg.TextFont, SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            // Normal-weight upright typeface from TextFont, at 1.3 × TextSize, so TextSize 10
            // draws at 13.
            using var font = new SKFont(typeface, 1.3f * cfg.TextSize);

            var clrText = ImageController.GetColorFromARGB(cfg.TextColor);
            var clrTextVU = ImageController.GetColorFromARGB(cfg.TextColorOnVU);

            // Zero-sized rectangle off the canvas, so the first label on the canvas does not count
            // as overlapping.
            SKRect previousRect = SKRect.Create(-100, -100, 0, 0);
            // A first pass finds the tallest label, so every label's box gets the same height.
            int maxTextHeight = 0;
            foreach (var text in cfg.Texts)
            {
                font.MeasureText(text.Text, out SKRect bounds);
                if (bounds.Height > maxTextHeight)
                    maxTextHeight = (int)bounds.Height;
            }

            foreach (var text in cfg.Texts)
            {
                font.MeasureText(text.Text, out SKRect bounds);
                // Position.X, on a 144 scale, is shrunk to the space left after padding: padding
                // 24 and X 72 give 60. It becomes the vertical coordinate below.
                int textCenterX = (int)((Size - padding) / 144f * text.Position.X);
                // Position.Y is flipped into a horizontal coordinate: Y 44 gives 100.
                int textCenterY = Size - (int)text.Position.Y;
                // Horizontal position as a percentage of 144, so 100 gives 69. It is compared with
                // vuPercent to pick the colour.
                int vuCenterY = (int)(100f * textCenterY / 144f);

                // The axes are swapped: textCenterY is the horizontal centre and textCenterX the
                // vertical one.
                int x = (int)(textCenterY - bounds.Width / 2f);
                int y = (int)(textCenterX - maxTextHeight / 2f);
                SKRect currentRect = SKRect.Create(x, y, bounds.Width, maxTextHeight);

                // A label overlapping the last drawn one is skipped. It is compared only with that
                // one, and a skipped label does not become the new reference.
                if (currentRect.IntersectsWith(previousRect))
                    continue;

                // Labels inside the lit VU area use TextColorOnVU; for example, 69 against
                // VUPercent 80 picks the VU colour.
                using var paint = new SKPaint { IsAntialias = false, Color = vuCenterY < vuPercent ? clrTextVU : clrText };
                // Centred horizontally on textCenterY, with the baseline at the bottom of the box.
                canvas.DrawText(text.Text, textCenterY, currentRect.Bottom, SKTextAlign.Center, font, paint);

                previousRect = currentRect;
            }
        }

        private static void DrawConfiguredTextsDualHorizontal(SKCanvas canvas, Button_Fader_ConfigurationItem cfg, int vuPercent, int padding)
        {
            // The dual horizontal layout reuses the single-key geometry, so label positions and
            // the VU percentage stay on the 144 scale.
            DrawConfiguredTextsHorizontal(canvas, cfg, vuPercent, padding);
        }

        /// <summary>
        /// Vertical label layout. X is used as-is as the horizontal centre, Y is scaled to
        /// usableHeight and shifted by topPad, and each label is boxed by its own height.
        /// </summary>
        private static void DrawConfiguredTextsVertical(SKCanvas canvas, Button_Fader_ConfigurationItem cfg, int vuPercent, int usableHeight, int topPad)
        {
            if (cfg.Texts == null || cfg.Texts.Count == 0)
                return;

            using var typeface = SKTypeface.FromFamilyName(cfg.TextFont, SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            using var font = new SKFont(typeface, 1.3f * cfg.TextSize);

            var clrText = ImageController.GetColorFromARGB(cfg.TextColor);
            var clrTextVU = ImageController.GetColorFromARGB(cfg.TextColorOnVU);

            SKRect previousRect = SKRect.Create(-100, -100, 0, 0);

            foreach (var text in cfg.Texts)
            {
                font.MeasureText(text.Text, out SKRect bounds);

                int x = (int)text.Position.X;
                // Y is scaled from 144 to the usable height. With usableHeight 120, Y 72 gives 60.
                int y = (int)(usableHeight / 144f * text.Position.Y);
                // Percentage counted up from the bottom, matching a VU that fills upward. y 60 of
                // 120 gives 50, so VUPercent 60 picks TextColorOnVU.
                int vuPos = 100 - (int)(100f * y / usableHeight);

                int drawX = (int)(x - bounds.Width / 2f);
                // topPad is added so positions start below the top strip; the bottom padding plays
                // no part.
                int drawY = (int)(y - bounds.Height / 2f) + topPad;

                SKRect currentRect = SKRect.Create(drawX, drawY, bounds.Width, bounds.Height);
                // Same rule as the horizontal layout: only the last drawn label is checked for
                // overlap.
                if (currentRect.IntersectsWith(previousRect))
                    continue;

                using var paint = new SKPaint { IsAntialias = false, Color = vuPos < vuPercent ? clrTextVU : clrText };
                canvas.DrawText(text.Text, (float)x, currentRect.Bottom, SKTextAlign.Center, font, paint);

                previousRect = currentRect;

            }
        }

        /// <summary>
        /// Gives the height a handle has after the vertical layouts resize it to Size wide. Returns
        /// 0 when no path is given or the image cannot be found.
        /// </summary>
        public static int GetHandleSize(string ctx, string pos, string handleImagePath, bool colorize, SKColor color)
        {
            if (string.IsNullOrWhiteSpace(handleImagePath))
                return 0;

            var img = ImageController.GetImageShared(ctx,pos,handleImagePath, false);
            if (img == null)
                return 0;

            bool resize = img.Width != Size;
            // When the width already equals Size, the stored height is returned without resizing.
            if (!resize) return img.Height;

            var work = img;
            if (resize)
            {
                work = ImageController.ResizeImage(img, Size, img.Height);
            }

            int result = work.Height;
            // Only the resized bitmap is disposed; the shared image from GetImageShared is left
            // alone.
            if (work != img) work.Dispose();

            return result;
        }
            
        }
}
