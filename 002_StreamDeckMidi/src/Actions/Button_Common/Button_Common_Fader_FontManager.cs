using BarRaider.SdTools;
using BarRaider.SdTools.Wrappers;
using DisplayController.Data;
using ImageCacheController2;
using StreamDeckLogger;
using System;

namespace StreamDeck_Midi.Actions.Button_Common
{
    /// <summary>
    /// Decides the font used to draw fader text by combining the property editor's title font with
    /// the fader item's own text settings.
    /// </summary>
    internal class Button_Common_Fader_FontManager : IDisposable
    {
        public bool UseCustomFontSize;
        private bool disposedValue;

        public bool fontInitialized { get; set; }

        private FontParameters defaultFontParameters = new FontParameters();
        private FontParameters editorFontParameters = new FontParameters();
        private FontParameters useFontParameters = new FontParameters();   // used for drawing the font

        public Button_Common_Fader_FontManager(string ContextId)
        {
            fontInitialized = false;
            UseCustomFontSize = false;
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "FontManager:Constructor [" + ContextId + " Initialized]");
        }

        /// <summary>
        /// Records the editor's title font for state 0 only. Returns true when it differs from the
        /// last one recorded.
        /// </summary>
        public bool OnTitleParametersDidChange(SDEventReceivedEventArgs<BarRaider.SdTools.Events.TitleParametersDidChange> e)
        {
            if (e.Event.Payload.State == 0)
            {
                string ContextId = e.Event.Context;

                FontParameters newFontParams;

                string fName = e.Event.Payload.TitleParameters.FontFamily.Typeface.FamilyName;
                double fSize = e.Event.Payload.TitleParameters.FontSizeInPoints;  // may not need this but provide it to Editor (doesnt save font size just creates new base)
                SkiaSharp.SKColor fColor = e.Event.Payload.TitleParameters.TitleColor;
                SkiaSharp.SKFontStyle fStyle = e.Event.Payload.TitleParameters.FontStyle;
                SkiaSharp.SKTextAlign fAlign;
                // The vertical alignment value is mapped onto horizontal text alignment: Bottom
                // gives Left and Top gives Right.
                switch (e.Event.Payload.TitleParameters.VerticalAlignment)   // SD tools naming is so messed up and counter intuitive.. They got it exactly backwards
                {
                    case TitleVerticalAlignment.Bottom:
                        fAlign = SkiaSharp.SKTextAlign.Left;
                        break;
                    case TitleVerticalAlignment.Middle:
                        fAlign = SkiaSharp.SKTextAlign.Center;
                        break;
                    case TitleVerticalAlignment.Top:
                        fAlign = SkiaSharp.SKTextAlign.Right;
                        break;
                    default:
                        fAlign = SkiaSharp.SKTextAlign.Center;
                        break;
                }
                newFontParams = new FontParameters(fName, fSize, fColor, fStyle, fAlign);

                // FontParameters does not overload !=, so Equals is used to compare the values.
                if (!newFontParams.Equals(editorFontParameters))
                {
                    if(MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:OnTitleParametersDidChange  [{ContextId} Font({newFontParams.FontName}) FontSizeInPoints({newFontParams.FontSize}) InPixels({e.Event.Payload.TitleParameters.FontSizeInPixels}) ScaledToDefaultImage({e.Event.Payload.TitleParameters.FontSizeInPixelsScaledToDefaultImage}) Style({newFontParams.FontStyle}) Color ({newFontParams.FontColor}) StringAlignment({Enum.GetName(typeof(SkiaSharp.SKTextAlign), newFontParams.Alignment)})]");
                    editorFontParameters = newFontParams;    // set even if style and color are not different so we get editor font name
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Recomputes the drawing font for the top or bottom text of the fader item. Returns true
        /// on the first call or when the result differs from before, so the caller redraws only
        /// then.
        /// </summary>
        public bool UpdateFontParameters(string ContextId, FaderItem fitem, bool useTop)
        {
            // A copy is taken, because the next line replaces the field and the comparison needs
            // the earlier values.
            FontParameters oldFontParameters = useFontParameters.Clone();   // used to compare to see if font drawing changed (not every time we get new font context we want it to doesnt always have font or color set)
            useFontParameters = editorFontParameters.Clone();  // start with out editor font params so we draw what it shows by default;

            // fontdefaults
            string fName = useTop ? fitem.PaddingTop.TextFont : fitem.PaddingBottom.TextFont;
            double fSize = useTop ? fitem.PaddingTop.TextMaxSize : fitem.PaddingBottom.TextMaxSize;
            SkiaSharp.SKColor fColor = ImageCacheController2.ImageController.GetColorFromARGB(useTop ? fitem.PaddingTop.TextColor : fitem.PaddingBottom.TextColor);
            FontParameters calcFontParameters = new FontParameters()
            {
                FontName = fName,
                FontSize = fSize,
                FontColor = fColor,
                FontStyle = SkiaSharp.SKFontStyle.Bold,
                Alignment = useTop ? fitem.PaddingTop.HorizontalAlignment : fitem.PaddingBottom.HorizontalAlignment
            };

            // To go down the "editor" path here we must have a font name set on the button
            if (!string.IsNullOrWhiteSpace(fName))
            {
                // If editor is blank go down default path (pre-editor button settings)
                bool isEditorNotDefault = editorFontParameters.FontName != defaultFontParameters.FontName;
                // Bold is used only when the editor has neither a font name nor a style of its
                // own, which keeps the look of buttons set up before the editor existed.
                SkiaSharp.SKFontStyle defaultStyleWithoutEditorStyle = !isEditorNotDefault && editorFontParameters.FontStyle == defaultFontParameters.FontStyle ? SkiaSharp.SKFontStyle.Bold : SkiaSharp.SKFontStyle.Normal;

                useFontParameters.FontName = isEditorNotDefault ? editorFontParameters.FontName : calcFontParameters.FontName;
                useFontParameters.FontStyle = editorFontParameters.FontStyle != defaultFontParameters.FontStyle ? editorFontParameters.FontStyle : defaultStyleWithoutEditorStyle; // Editor FontStyle Normal and blank FontStyle are the same 
                UseCustomFontSize = !(editorFontParameters.FontSize == defaultFontParameters.FontSize);  // If editor font size is not the default then we have custom font size
                // Without a custom size, the default of 12 is stored; the fader item works out the
                // actual text size.
                useFontParameters.FontSize = UseCustomFontSize ? editorFontParameters.FontSize : defaultFontParameters.FontSize;
                useFontParameters.FontColor = editorFontParameters.FontColor != defaultFontParameters.FontColor ? editorFontParameters.FontColor : calcFontParameters.FontColor;
                useFontParameters.Alignment = editorFontParameters.Alignment != defaultFontParameters.Alignment ? editorFontParameters.Alignment : calcFontParameters.Alignment;
            }

            // fontInitialized forces true on the first call even when nothing differs from the
            // defaults.
            if (!oldFontParameters.Equals(useFontParameters) || fontInitialized == false)
            {
                string fontTxt = useFontParameters.FontName != oldFontParameters.FontName ? $"Font('{oldFontParameters.FontName}'=>'{useFontParameters.FontName}')" : $"Font('" + useFontParameters.FontName + "')";
                string sizeTxt = useFontParameters.FontSize != oldFontParameters.FontSize ? $"Size({oldFontParameters.FontSize}=>{useFontParameters.FontSize})" : $"Size({useFontParameters.FontSize})";
                string styleTxt = useFontParameters.FontStyle != oldFontParameters.FontStyle ? $"Style('{oldFontParameters.FontStyle}'=>'{useFontParameters.FontStyle}')" : $"Style('{useFontParameters.FontStyle}')";
                string colorTxt = useFontParameters.FontColor.ToString() != oldFontParameters.FontColor.ToString() ? $"Color ({oldFontParameters.FontColor}=>{useFontParameters.FontColor})" : $"Color ({useFontParameters.FontColor})";
                string alignTxt = useFontParameters.Alignment != oldFontParameters.Alignment ? $"Align ({oldFontParameters.Alignment}=>{useFontParameters.Alignment})" : $"Align ({useFontParameters.Alignment})";
                string LogText = $"Button_C_Fader:UpdateFontParameters [{ContextId} {fontTxt} {sizeTxt} {styleTxt} {colorTxt} {alignTxt}]";
                if(MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, LogText);
                fontInitialized = true;
                return true;
            }
            else
                return false;  //text top and bottom only differ by text size which is calculated in fader item so no need for us to go any further here
        }

        public FontParameters GetFontParameters()
        {
            return useFontParameters; // This class will provide the final FontParameters used for display
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    defaultFontParameters?.Dispose();
                    editorFontParameters?.Dispose();
                    useFontParameters?.Dispose();
                }
              
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
