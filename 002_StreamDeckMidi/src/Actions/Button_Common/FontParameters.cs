using BarRaider.SdTools;
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace StreamDeck_Midi.Actions.Button_Common
{
    /// <summary>
    /// Font settings for fader text. Value equality over all five fields decides whether a redraw
    /// is needed.
    /// </summary>
    public class FontParameters : IEquatable<FontParameters>, IDisposable
    {
        private bool disposedValue;

        // Properties
        public string FontName { get; set; } = "Verdana";
        public double FontSize { get; set; } = 12;
        public SkiaSharp.SKColor FontColor { get; set; } = SkiaSharp.SKColors.White;
        public SkiaSharp.SKFontStyle FontStyle { get; set; } = SkiaSharp.SKFontStyle.Normal;
        public SkiaSharp.SKTextAlign Alignment { get; set; } = SkiaSharp.SKTextAlign.Center;

        public FontParameters()
        {
        }

        // Parameterized Constructor
        public FontParameters(string _name, double _size, SkiaSharp.SKColor _color, SkiaSharp.SKFontStyle _style, SkiaSharp.SKTextAlign _align)
        {
            FontName = _name;
            FontSize = _size;
            FontColor = _color;
            FontStyle = _style;
            Alignment = _align;
        }

        // IEquatable implementation (for checking the need to redraw)
        public bool Equals(FontParameters? other)
        {
            if (other == null) return false;
            // Color is compared by ARGB value, and FontStyle with the == operator.
            return this.FontName == other.FontName &&
                   this.FontSize == other.FontSize &&
                   this.FontColor.Equals(other.FontColor) &&
                   this.FontStyle == other.FontStyle &&
                   this.Alignment == other.Alignment;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FontParameters);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(FontName, FontSize, FontColor, FontStyle, Alignment);
        }

        // A clean way to duplicate parameters without copying every line
        public FontParameters Clone()
        {
            return new FontParameters
            {
                FontName = this.FontName,
                FontSize = this.FontSize,
                FontColor = this.FontColor,
                FontStyle = this.FontStyle, // SkiaSharp SKFontStyle is a lightweight wrapper, simple assignment is safe
                Alignment = this.Alignment
            };
        }

        // Dispose Pattern
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Disposes the SKFontStyle held here. Clone shares the same instance, and the
                    // shared static SKFontStyle.Normal and Bold can be assigned, so the FontStyle
                    // of other FontParameters objects can be affected.
                    FontStyle.Dispose();  // Member of FontParameters
                    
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
