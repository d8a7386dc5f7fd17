/*
 * Renders a VU-meter dial for a Stream Deck touch-strip layout and pushes only changed layout
 * items to the device. Show compares the incoming configuration and state with the copies it last
 * used, sends the layout file when needed, builds the full item dictionary through
 * PrepareLayoutProperties, and sends only the entries that differ from LastResult.
 * PrepareLayoutProperties starts with every item disabled and enables items as configuration and
 * state require. Its full-view bitmap comes from the record-based CreateVuImage, which draws the
 * background, an optional peak-hold marker, the rotated needle and the texts. Both CreateVuImage
 * overloads map a 0–100 value linearly onto an angle range and rotate the needle about its
 * bottom-centre, which is placed on the pivot.
 */
namespace DisplayController.Dial;

using DisplayController.Data;
using ImageCacheController2;
using Newtonsoft.Json.Linq;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static StreamDeckLogger.MyLogger;

public class Dial_VU : Dial_DisplayObject
{
    #region Private members
    /// <summary>
    /// Layout file path, resolved once per instance from the plugin path; Show sends it when no
    /// layout is loaded or when a reset is requested.
    /// </summary>
    private string layout = Path.Combine(DisplayController.Tools.PluginPath, "Layouts", "ts_vu.json");

    /// <summary>
    /// Shared by every instance and every draw call and never disposed; linear filtering with
    /// linear mipmaps smooths background and foreground images stretched to the target size.
    /// </summary>
    private static readonly SkiaSharp.SKPaint s_HQPaint = new SkiaSharp.SKPaint() { IsAntialias = true };
    private static readonly SkiaSharp.SKSamplingOptions s_SamplingHQ = new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.Linear);
    #endregion

    #region Public properties
    #endregion

    /// <summary>
    /// Values used for the current render; PrepareLayoutProperties and CreateVuImage read these,
    /// not the method arguments.
    /// </summary>
    private Dial_VUConfigurationItem VUConfiguration = new();
    /// <summary>
    /// The _lastused pair holds what the last completed Show received; Show compares them with ==,
    /// so equality of these types decides whether a call is skipped.
    /// </summary>
    private Dial_VUConfigurationItem VUConfiguration_lastused = new();
    private Dial_VUStateItem VUState = new();
    private Dial_VUStateItem VUState_lastused = new();

    #region Constructor

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="buttonPosition"></param>
    public Dial_VU(BarRaider.SdTools.ISDConnection connection, string buttonPosition)
    {
        Connection = connection;
        ButtonPosition = buttonPosition;

        MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Dial_VU:Constructor [{Connection.ContextId} Initialized");
    }
    #endregion

    /// <summary>
    /// Creates a copy of the DisplayObject instance (macro command clone)
    /// </summary>
    /// <returns></returns>
    public override object Clone()
    {
        // Each with { } makes a new copy whose reference-type members are still shared with this
        // instance; LastResult gets a new dictionary, but its values are the same objects.
        Dial_VU vu_item = new(Connection, ButtonPosition)
        {
            VUState = this.VUState with {},
            LastResult = LastResult.ToDictionary(entry => entry.Key, entry => entry.Value),
            VUConfiguration = this.VUConfiguration with {},
            VUConfiguration_lastused = this.VUConfiguration_lastused with {},
            VUState_lastused = this.VUState_lastused with {}
        };

        return vu_item;
    }

    /// <summary>
    /// The early return needs all four conditions: unchanged configuration, unchanged state, no
    /// forced update and no layout reset. Any one of them falls through to a full rebuild of the
    /// properties.
    /// </summary>
    public void Show(Dial_VUConfigurationItem vuConfiguration, Dial_VUStateItem vuState, bool forceupdate, bool resetLayout)
    {
        // nothing changed: directly stop updating
        if (vuConfiguration == VUConfiguration_lastused && vuState == VUState_lastused && forceupdate == false && !resetLayout)
            return;

        // Copies are stored, so changes the caller later makes to its own objects do not alter
        // what this instance renders.
        VUConfiguration = vuConfiguration with { };
        VUState = vuState with { };

        // Uses | rather than ||, so both operands are evaluated; the layout is sent when it is not
        // yet loaded or when a reset is requested.
        if (!layout_is_loaded | resetLayout)
        {
            MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Dial_VU:Show [{Connection.ContextId} loading layout = ({Path.GetFileName(layout)})");
            SendLayoutToStreamDeck(layout);
        }

        // prepare layout properties
        Dictionary<string, object> properties = PrepareLayoutProperties();

        // Clearing LastResult makes every prepared property count as changed, so the whole set is
        // sent again.
        if (forceupdate)
            LastResult = new();

        // update changes values
        if (Dial_Tools.GetChangedJsonItems(Connection?.ContextId, properties, LastResult, out Dictionary<string, object> changedItems))
        {
            // Only the differing entries are sent; if GetChangedJsonItems reports no change,
            // nothing is sent.
            Connection?.SetFeedbackAsync(changedItems);
        }
        // LastResult becomes a copy of all prepared properties whether or not anything was sent,
        // so the next comparison is against this render.
        LastResult = new(properties);

        // The last-used copies are updated only at the end, so an exception earlier in Show leaves
        // the old values and the next identical call is not skipped.
        VUConfiguration_lastused = vuConfiguration with { };
        VUState_lastused = vuState with { };
        return;
    }

    private Dictionary<string, object> PrepareLayoutProperties()
    {
        // Every item starts disabled, so an item that was shown before and is now turned off is
        // sent as disabled rather than left on screen.
        Dictionary<string, object> properties = new()
        {
            { "l_fullview", Dial_Tools.DisabledJson },
            { "l_state_icon_left", Dial_Tools.DisabledJson },
            { "l_state_icon_right", Dial_Tools.DisabledJson },
            { "l_bar", Dial_Tools.DisabledJson },
            { "l_valueboxborder", Dial_Tools.DisabledJson },
            { "l_valuebox", Dial_Tools.DisabledJson },
            { "l_valuetext", Dial_Tools.DisabledJson },
            { "l_frame", Dial_Tools.DisabledJson }
        };

        // create view
        using (SkiaSharp.SKBitmap bitmap = CreateVuImage(Connection.ContextId, this.ButtonPosition, this.VUConfiguration, this.VUState, targetWidth: 200, targetHeight: 100))
        {
            // The full view is rendered at 200×100 from the record-based overload, which never
            // draws the foreground image; the frame is a separate layout item, filled below.
            properties["l_fullview"] = Dial_Tools.GetImageJson(DisplayController.Tools.ImageToBase64(bitmap, true));
        }

        // show left icon
        if (this.VUConfiguration.LeftIcon_Show)
        {
            // The state flag picks the on or off image path; bitmaps from GetImage are disposed
            // after encoding, unlike the shared bitmaps CreateVuImage uses.
            using (SkiaSharp.SKBitmap bitmap = ImageController.GetImage(Connection.ContextId, ButtonPosition, this.VUState.LeftIcon_StateIsOn ? this.VUConfiguration.LeftIcon_OnPath : this.VUConfiguration.LeftIcon_OffPath))
            {
                properties["l_state_icon_left"] = Dial_Tools.GetImageJson(DisplayController.Tools.ImageToBase64(bitmap, true));
            }
        }

        // show right icon
        if (this.VUConfiguration.RightIcon_Show)
        {
            using (SkiaSharp.SKBitmap bitmap = ImageController.GetImage(Connection.ContextId, ButtonPosition, this.VUState.RightIcon_StateIsOn ? this.VUConfiguration.RightIcon_OnPath : this.VUConfiguration.RightIcon_OffPath))
            {
                properties["l_state_icon_right"] = Dial_Tools.GetImageJson(DisplayController.Tools.ImageToBase64(bitmap, true));
            }
        }

        // show bar
        if (this.VUState.ShowBar == true)
        {
            // The bar and the value text both show RotateValue, not Percent, which drives the
            // needle.
            properties["l_bar"] = Dial_Tools.GetBarJson(this.VUState.RotateValue.ToString());
        }

        // show value
        if (this.VUState.ShowValue == true)
        {
            // Turning on the value text also enables the box and its border, so the three items
            // always appear together.
            properties["l_valuetext"] = Dial_Tools.GetTextJson(this.VUState.RotateValue.ToString(), "#ff000000");
            properties["l_valuebox"] = Dial_Tools.EnabledJson;
            properties["l_valueboxborder"] = Dial_Tools.EnabledJson;
        }

        // show frame
        if (this.VUConfiguration.ShowFrame == true && string.IsNullOrEmpty(this.VUConfiguration.ForgroundImage) == false)
        {
            // The frame is drawn only when ShowFrame is set and a foreground path is present; a
            // set flag with an empty path leaves l_frame disabled.
            using (SkiaSharp.SKBitmap bitmap = ImageController.GetImage(Connection.ContextId, ButtonPosition, this.VUConfiguration.ForgroundImage))
            {
                properties["l_frame"] = Dial_Tools.GetImageJson(DisplayController.Tools.ImageToBase64(bitmap, true));
            }
        }

        return properties;
    }

    /// <summary>
    /// Call this function when only the thumbnail is needed
    /// </summary>
    /// <param name="contextId"></param>
    /// <param name="buttonPosition"></param>
    /// <param name="vuConfiguration"></param>
    /// <param name="vuState"></param>
    /// <returns></returns>
    public static string GetThumbnail(string contextId, string buttonPosition, Dial_VUConfigurationItem vuConfiguration, Dial_VUStateItem vuState)
    {
        // Peak hold is switched off on the passed configuration before rendering, so the thumbnail
        // never shows the peak marker.
        vuConfiguration.ShowPeakHold = false;

        using (SkiaSharp.SKBitmap bitmap = CreateVuImage(contextId, buttonPosition, vuConfiguration, vuState, targetWidth: 200, targetHeight: 100))
        {
            // Renders at full dial size (200×100), then scales down to 32×16 and returns the
            // result as a string.
            return ImageController.ScaleDownImage(bitmap, 32, 16);
        }
    }

    /// <summary>
    /// VU-Image-Generation (simple)
    /// </summary>
    /// <param name="contextID"></param>
    /// <param name="backgroundPath"></param>
    /// <param name="pointerPath"></param>
    /// <param name="value"></param>
    /// <param name="targetWidth"></param>
    /// <param name="targetHeight"></param>
    /// <param name="minAngle"></param>
    /// <param name="maxAngle"></param>
    /// <param name="pivotX"></param>
    /// <param name="pivotY"></param>
    /// <param name="needleShadow"></param>
    /// <returns></returns>
    public static SkiaSharp.SKBitmap CreateVuImage(
        string contextID, string buttonPosition,
        string backgroundPath,
        string foregroundPath,
        string pointerPath,
        int value,
        int targetWidth,
        int targetHeight,
        float minAngle = -50f,
        float maxAngle = 50f,
        float? pivotX = 100,
        float? pivotY = 100,
        SkiaSharp.SKImageFilter? needleShadow = null)
    {
        // Returns null for an empty background or needle path, a non-positive size, an image the
        // cache cannot supply, or any exception, which is logged. The caller owns the returned
        // bitmap.
        try
        {
            // *** Validation ***
            if (string.IsNullOrWhiteSpace(backgroundPath) || string.IsNullOrWhiteSpace(pointerPath))
                return null;

            if (targetWidth <= 0 || targetHeight <= 0)
                return null;

            // Values outside 0..100 are clamped, so the needle never passes minAngle or maxAngle.
            value = Math.Clamp(value, 0, 100);

            // *** Load bitmaps via cache ***
            SkiaSharp.SKBitmap? bgSrc = ImageController.GetImageShared(contextID, buttonPosition, backgroundPath);
            // Bitmaps from GetImageShared are not disposed here; only the SKImage wrappers are.
            SkiaSharp.SKBitmap? ptrSrc = ImageController.GetImageShared(contextID, buttonPosition, pointerPath);
            SkiaSharp.SKBitmap? fgSrc = !string.IsNullOrWhiteSpace(foregroundPath)
                ? ImageController.GetImageShared(contextID, buttonPosition, foregroundPath)
                : null;


            if (bgSrc == null || ptrSrc == null)
                return null;

            // *** Create target bitmap ***
            SkiaSharp.SKBitmap output = new SkiaSharp.SKBitmap(targetWidth, targetHeight, isOpaque: false);
            using SkiaSharp.SKCanvas canvas = new SkiaSharp.SKCanvas(output);

            canvas.Clear(SkiaSharp.SKColors.Transparent);

            // *** Draw background (SC) ***
            using (SkiaSharp.SKImage bgImage = SkiaSharp.SKImage.FromBitmap(bgSrc))
            {
                canvas.DrawImage(
                    bgImage,
                    SkiaSharp.SKRect.Create(0, 0, targetWidth, targetHeight),
                    s_SamplingHQ,
                    s_HQPaint);
            }

            // *** Compute angles ***
            float percent = value / 100f;
            // With the default -50..50 and value 75: percent 0.75, angle = -50 + 100 × 0.75 = 25
            // degrees clockwise.
            float angle = minAngle + (maxAngle - minAngle) * percent;

            // A null pivot falls back to the centre of the target. The defaults (100, 100) are the
            // bottom-centre of a 200×100 image.
            float px = pivotX ?? (targetWidth / 2f);
            float py = pivotY ?? (targetHeight / 2f);

            // The needle image is expected to point upward, with its rotation axis at the middle
            // of its bottom edge.
            float pointerPivotX = ptrSrc.Width / 2f;  // horizontal rotation axis
            float pointerPivotY = ptrSrc.Height;      // vertical rotation axis (bottom edge)

            // The offsets place the needle's bottom-centre on the pivot; a 10×80 needle with pivot
            // (100, 100) is drawn at (95, 20).
            float dx = px - pointerPivotX;
            float dy = py - pointerPivotY;

            // *** Draw pointer (rotiert) ***
            using (SkiaSharp.SKImage ptrImage = SkiaSharp.SKImage.FromBitmap(ptrSrc))
            {
                // Translate, rotate, translate back turns the canvas about the pivot instead of
                // the origin. Save and Restore confine this rotation to the needle.
                canvas.Save();

                canvas.Translate(px, py);
                canvas.RotateDegrees(angle);
                canvas.Translate(-px, -py);

                if (needleShadow != null)
                {
                    // This paint is created per call and disposed after drawing, but the filter it
                    // wraps belongs to the caller and is not disposed here.
                    SkiaSharp.SKPaint paint = new SkiaSharp.SKPaint
                    {
                        IsAntialias = true,
                        ImageFilter = needleShadow
                    };
                    using (paint)
                    {
                        canvas.DrawImage(ptrImage, dx, dy, paint);
                    }
                }
                else
                {
                    canvas.DrawImage(ptrImage, dx, dy, s_HQPaint);
                }

                // Restoring before the foreground keeps the frame unrotated and drawn over the
                // needle.
                canvas.Restore();

                // *** Draw foreground (Frame) ***
                if (fgSrc != null)
                {
                    using (SkiaSharp.SKImage fgImage = SkiaSharp.SKImage.FromBitmap(fgSrc))
                    {
                        canvas.DrawImage(
                            fgImage,
                            SkiaSharp.SKRect.Create(0, 0, targetWidth, targetHeight),
                            s_SamplingHQ,
                            s_HQPaint);
                    }
                }
            }

            return output;
        }
        catch (Exception ex)
        {
            // The log text names ImageController:CreateVuNeedleImage, not this class, so search
            // logs for that string.
            MyLogger.Log(MyTracingLevel.Exception, $"ImageController:CreateVuNeedleImage [{contextID} {buttonPosition}] Exception: {ex}");
            return null;
        }
    }

    /// <summary>
    /// VU-Image-Generation (extended with peak hold and peak hold marker
    /// </summary>
    /// <param name="contextID"></param>
    /// <param name="buttonPosition"></param>
    /// <param name="config"></param>
    /// <param name="state"></param>
    /// <returns></returns>
    public static SkiaSharp.SKBitmap CreateVuImage(
        string contextID,
        string buttonPosition,
        Dial_VUConfigurationItem config,
        Dial_VUStateItem state,
        int targetWidth,
        int targetHeight)
    {
        // Unlike the simple overload, neither Percent nor PeakHoldValue is clamped; with angles
        // -50..50, Percent 120 gives 70 degrees. The pivot comes only from the configuration.
        try
        {
            // *** Validation ***
            if (string.IsNullOrWhiteSpace(config.BackgroundImage) || string.IsNullOrWhiteSpace(config.NeedleImage))
                return null;

            if (targetWidth <= 0 || targetHeight <= 0)
                return null;

            SkiaSharp.SKBitmap bgSrc = ImageController.GetImageShared(contextID, buttonPosition, config.BackgroundImage);
            SkiaSharp.SKBitmap ptrSrc = ImageController.GetImageShared(contextID, buttonPosition, config.NeedleImage);
            // The peak-hold image loads only when ShowPeakHold is on and a path is given; if it is
            // missing, only the marker is skipped.
            SkiaSharp.SKBitmap? peakSrc = (config.ShowPeakHold && !string.IsNullOrWhiteSpace(config.PeakHoldImage))
                ? ImageController.GetImageShared(contextID, buttonPosition, config.PeakHoldImage)
                : null;

            // No foreground is loaded here; the frame is a separate layout item.
            if (bgSrc == null || ptrSrc == null)
                return null;

            SkiaSharp.SKBitmap output = new SkiaSharp.SKBitmap(targetWidth, targetHeight, isOpaque: false);
            using SkiaSharp.SKCanvas canvas = new SkiaSharp.SKCanvas(output);

            canvas.Clear(SkiaSharp.SKColors.Transparent);

            // --- Background ---
            using (SkiaSharp.SKImage bg = SkiaSharp.SKImage.FromBitmap(bgSrc))
            {
                canvas.DrawImage(
                    bg,
                    SkiaSharp.SKRect.Create(0, 0, targetWidth, targetHeight),
                    s_SamplingHQ,
                    s_HQPaint);
            }

            // --- Pivot ---
            float px = config.PivotX;
            // No centre fallback applies here; PivotX and PivotY are used exactly as configured.
            float py = config.PivotY;

            // --- PeakHold marker ---
            if (peakSrc != null)
            {
                // The peak marker uses the same angle mapping as the needle and is drawn first, so
                // the needle lies on top of it.
                float peakPercent = state.PeakHoldValue / 100f;
                float peakAngle = config.MinAngle + (config.MaxAngle - config.MinAngle) * peakPercent;

                float peakPivotX = peakSrc.Width / 2f;
                float peakPivotY = peakSrc.Height;

                float dx = px - peakPivotX;
                float dy = py - peakPivotY;

                using (SkiaSharp.SKImage peakImg = SkiaSharp.SKImage.FromBitmap(peakSrc))
                {
                    canvas.Save();
                    canvas.Translate(px, py);
                    canvas.RotateDegrees(peakAngle);
                    canvas.Translate(-px, -py);

                    canvas.DrawImage(peakImg, dx, dy, s_HQPaint);

                    canvas.Restore();
                }
            }

            // --- Needle ---
            float percent = state.Percent / 100f;
            float angle = config.MinAngle + (config.MaxAngle - config.MinAngle) * percent;

            float pointerPivotX = ptrSrc.Width / 2f;
            float pointerPivotY = ptrSrc.Height;

            float dxNeedle = px - pointerPivotX;
            float dyNeedle = py - pointerPivotY;

            using (SkiaSharp.SKImage ptr = SkiaSharp.SKImage.FromBitmap(ptrSrc))
            {
                canvas.Save();
                canvas.Translate(px, py);
                canvas.RotateDegrees(angle);
                canvas.Translate(-px, -py);

                if (config.NeedleShadow != null)
                {
                    SkiaSharp.SKPaint paint = new SkiaSharp.SKPaint
                    {
                        IsAntialias = true,
                        ImageFilter = config.NeedleShadow
                    };
                    using (paint)
                    {
                        canvas.DrawImage(ptr, dxNeedle, dyNeedle, paint);
                    }
                }
                else
                {
                    canvas.DrawImage(ptr, dxNeedle, dyNeedle, s_HQPaint);
                }

                // The texts are drawn after Restore, so they are not rotated with the needle and
                // are placed in unrotated image coordinates.
                canvas.Restore();

                // --- Texts ---
                DrawTexts(canvas, config);
            }

            return output;
        }
        catch (Exception ex)
        {
            MyLogger.Log(MyTracingLevel.Exception, $"ImageController:CreateVuNeedleImage [{contextID} {buttonPosition}] Exception: {ex}");
            return null;
        }
    }

    private static void DrawTexts(SkiaSharp.SKCanvas canvas, Dial_VUConfigurationItem config)
    {
        // A null or empty list draws nothing and avoids creating the typeface.
        if (config.Texts == null || config.Texts.Count == 0)
            return;

        using SkiaSharp.SKTypeface typeface =
            SkiaSharp.SKTypeface.FromFamilyName(
                config.TextFont,
                SkiaSharp.SKFontStyleWeight.Normal,
                SkiaSharp.SKFontStyleWidth.Normal,
                SkiaSharp.SKFontStyleSlant.Upright);

        // One typeface, from TextFont, serves every item; each item gets its own font and paint,
        // disposed after use.
        foreach (VUTextItem item in config.Texts)
        {
            // The null-conditional access also skips null entries in the list.
            if (string.IsNullOrWhiteSpace(item?.Text))
                continue;

            using SkiaSharp.SKFont font =
                new SkiaSharp.SKFont(typeface, 1.3f * item.TextSize);

            // Font size is 1.3 × TextSize, so TextSize 10 draws at 13.
            SkiaSharp.SKColor color = ImageController.GetColorFromARGB(item.Color);

            SkiaSharp.SKPaint paint = new SkiaSharp.SKPaint
            {
                IsAntialias = true,
                Color = color
            };
            using (paint)
            {
                float x = item.Position.X;
                float y = item.Position.Y;

                SkiaSharp.SKRect bounds;
                font.MeasureText(item.Text, out bounds);

                // MeasureText returns bounds relative to the baseline, where MidY is usually
                // negative; subtracting it moves the baseline so the text's vertical middle sits
                // on Position.Y.
                float drawY = y - bounds.MidY;

                canvas.Save();

                // Clockwise
                canvas.Translate(x, y);
                // The text rotates about its own Position, and a positive Angle turns it clockwise
                // because Skia's y-axis points down.
                canvas.RotateDegrees(item.Angle);
                canvas.Translate(-x, -y);

                // Center alignment puts the horizontal middle of the text on Position.X, so
                // Position is the centre point of each label.
                canvas.DrawText(
                    item.Text,
                    x,
                    drawY,
                    SkiaSharp.SKTextAlign.Center,
                    font,
                    paint);

                canvas.Restore();
            }
        }
    }
}
