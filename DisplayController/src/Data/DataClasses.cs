/*
 * Plain data types for laying out and drawing display elements: positioned text labels, padding
 * bands with font and alignment settings, rotary pot appearance and behaviour, and VU meter needle
 * and scale settings. Derived values such as alignment, sweep span and endless mode are recomputed
 * from the stored fields on every read. VPotItem and VUItem each offer Clone, but VPotItem copies
 * property by property while VUItem makes a shallow copy.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace DisplayController.Data
{
    public class FaderTextItem
    {
        public string Text { get; set; }
        public SKPoint Position { get; set; }
    }
    /// <summary>
    /// As a record, two Padding instances compare equal when all their property values match, not
    /// only when they are the same object.
    /// </summary>
    public record Padding
    {
        public int Size { get; set; }
        public string BackgroundColor { get; set; }
        public string TextFont { get; set; }
        public string TextColor { get; set; }
        public int TextMinSize { get; set; }
        public int TextMaxSize { get; set; }
        public string TextPosition { get; set; }
        public bool ReserveSpace { get; set; }
        public SKFontStyle FontStyle { get; set; } = SKFontStyle.Normal;
        /// <summary>
        /// Stored as the TextPosition string, compared case-insensitively, so "left" and "LEFT"
        /// both give Left, while a null or unrecognised position falls back to Center. The setter
        /// writes the upper-case name, so setting Right stores "RIGHT", which reads back as Right.
        /// </summary>
        public SKTextAlign HorizontalAlignment
        {
            get
            {
                switch (TextPosition?.ToUpper())
                {
                    case "CENTER":
                        return SKTextAlign.Center;
                    case "LEFT":
                        return SKTextAlign.Left;
                    case "RIGHT":
                        return SKTextAlign.Right;
                    default:
                        return SKTextAlign.Center;
                }
            }
            set
            {
                switch (value)
                {
                    case SKTextAlign.Center:
                        TextPosition = "CENTER";
                        break;
                    case SKTextAlign.Left:
                        TextPosition = "LEFT";
                        break;
                    case SKTextAlign.Right:
                        TextPosition = "RIGHT";
                        break;
                    default:
                        TextPosition = "CENTER";
                        break;
                }
            }
        }
    }
    class PotImage
    {
        public Midi.MCUVPot.eMode Mode;
        public int Position;
        public List<int> FileNumbers = new List<int>();
        /// <summary>
        /// The numbers are copied one by one into this instance's own list, so later changes to the
        /// caller's list do not reach it; a null list throws when the loop starts.
        /// </summary>
        public PotImage(Midi.MCUVPot.eMode mode, int position, List<int> filenumbers)
        {
            this.Mode = mode;
            this.Position = position;
            foreach (int num in filenumbers)
            {
                this.FileNumbers.Add(num);
            }
        }
    }

    public class VPotItem
    {
        /// <summary>
        /// There are five distinct values, and each alias below has the same underlying value as
        /// its target (Rotary == Volume, Pointer == Single), so code that handles the five base
        /// names also covers every alias.
        /// </summary>
        public enum eType
        {
            Pan,
            Volume,
            Single,
            Spread,
            None,
            // Names the callers use for these ring types
            pan = Pan, BarInDirection = Pan, Dual_BoostCut = Pan,
            Vol = Volume, vol = Volume, Value = Volume, Rotary = Volume, BarFromStart = Volume, Dual_Fan = Volume,
            Pos = Single, pos = Single, Position = Single, Pointer = Single, Infinity = Single, Single_SingleLed = Single,
            spread = Spread, BarOutFromCenter = Spread, Dual_SpreadNumberLeds = Spread, Dual_DnCtonDbl = Spread,
            NoMarker = None, Default = None, zoom = None
        }
        public string Name { get; set; }
        public int MaxAngle { get; set; }
        /// <summary>
        /// 128 steps is the range of a 7-bit MIDI value.
        /// </summary>
        public int MidiSteps { get; set; } = 128;
        public float MinWidth { get; set; }
        public string BackgroundImage { get; set; }
        public string BackgroundImage_Dial { get; set; }
        public string RotaryImage { get; set; }
        public string RingImage { get; set; }
        public string FixedImageCW { get; set; }
        public string FixedImageCCW { get; set; }
        public string RotatingImageCW { get; set; }
        public string RotatingImageCCW { get; set; }
        /// <summary>
        /// The sweep is twice MaxAngle, multiplied as integers before conversion. For MaxAngle 150
        /// the span is 300, which gives 300 / 128 = 2.34375 degrees per MIDI step and 3 degrees per
        /// percent.
        /// </summary>
        public float Span { get { return (Convert.ToSingle(MaxAngle * 2)); } }
        /// <summary>
        /// This is a float division, so a MidiSteps of zero yields infinity rather than an
        /// exception.
        /// </summary>
        public float DegreesPerMidiStep { get { return Span / this.MidiSteps; } }
        public float DegreesPerPercent { get { return (Span / 100.0f); } }
        public eType PotType { get; set; }
        public bool IsBuiltIn { get; set; }

        public int? SendCW { get; set; }
        public int? SendCCW { get; set; }
        /// <summary>
        /// This is true only for a full 360-degree span (MaxAngle 180) with both send values
        /// present; either send value being null makes it false.
        /// </summary>
        public bool IsEndless { get { return (MaxAngle == 180 && SendCW.HasValue && SendCCW.HasValue) ? true : false; } }
        public int SlowStepTime { get; set; } = 400;
        public int FastStepTime { get; set; } = 10;
        /// <summary>
        /// The copy lists every settable property by hand, so a new property must also be added
        /// here or clones will silently lose it.
        /// </summary>
        public VPotItem Clone()
        {
            return new VPotItem() { BackgroundImage = this.BackgroundImage, IsBuiltIn = this.IsBuiltIn, MaxAngle = this.MaxAngle, MidiSteps = this.MidiSteps, MinWidth = this.MinWidth, Name = this.Name, PotType = this.PotType, RingImage = this.RingImage, RotaryImage = this.RotaryImage, FixedImageCW = this.FixedImageCW, FixedImageCCW = this.FixedImageCCW, RotatingImageCW = this.RotatingImageCW, RotatingImageCCW = this.RotatingImageCCW, SendCW = this.SendCW, SendCCW = this.SendCCW, SlowStepTime = this.SlowStepTime, FastStepTime = this.FastStepTime, BackgroundImage_Dial = this.BackgroundImage_Dial };
        }

    }
    public class VUItem
    {
        public string Name { get; set; }
        public string BackgroundImage { get; set; }
        public string ForgroundImage { get; set; }
        public string NeedleImage { get; set; }
        public string PeakHoldImage { get; set; }
        public int NeedleShadow_DialOffsetX { get; set; }
        public SKImageFilter NeedleShadow { get; set; }
        public SKPointI Needle_Pivotpoint { get; set; }
        public bool IsBuiltIn { get; set; }
        public int PeakHoldTime { get; set; } = 1000;
        public int MinAngle { get; set; }
        public int MaxAngle { get; set; }
        public string TextFont { get; set; }
        public string TextColor { get; set; }
        public int TextSize { get; set; }
        public List<VUTextItem> Texts { get; set; } = new List<VUTextItem>();
        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares the Texts list and the NeedleShadow
        /// filter with the original, and adding a text to one adds it to both.
        /// </summary>
        public VUItem Clone()
        {
            VUItem newItem = (VUItem)this.MemberwiseClone();

            return newItem;
        }
    }

    public class VUTextItem
    {
        public string Text { get; set; }
        public SKPoint Position { get; set; }
        public float Angle { get; set; }
        public string Color { get; set; }
        public int TextSize { get; set; }
    }
}
