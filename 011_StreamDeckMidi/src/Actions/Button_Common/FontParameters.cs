/*
 * Holds the font settings used to draw button text: name, size, color, style and alignment, with
 * defaults of Verdana, 12, white, normal and centered. Two instances count as equal when all of
 * these values match. The font style is compared by its weight, width and slant. Clone and the
 * FontStyle setter each give the instance its own style object, which Dispose releases.
 */
using SkiaSharp;
using System;

namespace StreamDeck_Midi.Actions.Button_Common
{
    public class FontParameters : IEquatable<FontParameters>, IDisposable
    {
        private bool disposedValue;

        public string FontName { get; set; } = "Verdana";
        public double FontSize { get; set; } = 12;
        public SKColor FontColor { get; set; } = SKColors.White;
        private SKFontStyle fontStyle = SKFontStyle.Normal;
        public SKFontStyle FontStyle
        {
            get => fontStyle;
            // Copies weight, width and slant into a new SKFontStyle, so disposing this object
            // never disposes the caller's style.
            set => fontStyle = new SKFontStyle(value.Weight, value.Width, value.Slant);
        }
        public SKTextAlign Alignment { get; set; } = SKTextAlign.Center;

        public FontParameters()
        {
        }

        public FontParameters(string _name, double _size, SKColor _color, SKFontStyle _style, SKTextAlign _align)
        {
            FontName = _name;
            FontSize = _size;
            FontColor = _color;
            FontStyle = _style;
            Alignment = _align;
        }

        public bool Equals(FontParameters? other)
        {
            if (other == null) return false;

            // Styles are compared by their parts because each instance holds its own SKFontStyle
            // object. FontSize is compared exactly, so 12 and 12.0000001 differ.
            return this.FontName == other.FontName &&
                    this.FontSize == other.FontSize &&
                    this.FontColor.Equals(other.FontColor) &&
                    this.FontStyle.Weight == other.FontStyle.Weight &&
                    this.FontStyle.Width == other.FontStyle.Width &&
                    this.FontStyle.Slant == other.FontStyle.Slant &&
                    this.Alignment == other.Alignment;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as FontParameters);
        }


        public override int GetHashCode()
        {
            // Hashes the same fields that Equals compares, so equal instances produce equal
            // hashes.
            return HashCode.Combine(FontName, FontSize, FontColor, FontStyle.Weight, FontStyle.Width, FontStyle.Slant, Alignment);
        }

        public FontParameters Clone()
        {
            // FontStyle goes through the setter here, so the clone gets its own style object.
            return new FontParameters
            {
                FontName = this.FontName,
                FontSize = this.FontSize,
                FontColor = this.FontColor,
                FontStyle = this.FontStyle,
                Alignment = this.Alignment
            };
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Releases the owned style; the FontStyle getter still returns it afterwards.
                    FontStyle.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
