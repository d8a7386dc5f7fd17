using System;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Gives dial scripts a view of PluginSettings_DialScript that checks values on read. Setters
    /// write straight through to the shared settings object.
    /// </summary>
    internal class DialScriptParameters
    {
        PluginSettings_DialScript settings;
        public DialScriptParameters(PluginSettings_DialScript _settings)
        {
            settings = _settings;
        }

        public bool ShowLargeIcons
        {
            get => this.settings.Rotate_ShowLargeIcons;
            set => this.settings.Rotate_ShowLargeIcons = value;
        }

        public string? IconPathLeft { get; set; }
        public bool ShowIconLeft => !string.IsNullOrWhiteSpace(this.IconPathLeft);

        public string? IconPathRight { get; internal set; }
        public bool ShowIconRight => !string.IsNullOrWhiteSpace(this.IconPathRight);

        public string Value_Color
        {
            // Invalid or missing colours read as "White". The stored value is not changed on read.
            get => this.IsValidColor(this.settings.Rotate_Value_Color) ? this.settings.Rotate_Value_Color! : "White";
            set => this.settings.Rotate_Value_Color = this.IsValidColor(value) ? value : "White";
        }

        /// <summary>
        /// Accepts only "#" followed by 6 or 8 hex digits, for example "#FF8000" or "#80FF8000".
        /// Colour names such as "Red" are rejected.
        /// </summary>
        private bool IsValidColor(string? color)
        {
            if (string.IsNullOrWhiteSpace(color)) return false;
            if (color[0] != '#') return false;

            ReadOnlySpan<char> span = color.AsSpan(1);
            if (span.Length != 6 && span.Length != 8) return false;

            for (int i = 0; i < span.Length; i++)
            {
                char c = span[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!ok) return false;
            }
            return true;
        }


        public string Title_Color
        {
            get => this.IsValidColor(this.settings.Rotate_Title_Color) ? this.settings.Rotate_Title_Color! : "White";
            // Unlike Value_Color, this setter stores the value without checking it. Validation
            // happens only when the value is read.
            set => this.settings.Rotate_Title_Color = value;
        }
        public int Rotate_Min
        {
            // An endless knob always reports the range 0 to 127, whatever Rotate_Min and
            // Rotate_Max hold.
            get => this.IsEndless ? 0 : Tools.GetInt(this.settings.Rotate_Min);
            set => this.settings.Rotate_Min = value.ToString();
        }
        public int Rotate_Max
        {
            get => this.IsEndless ? 127 : Tools.GetInt(this.settings.Rotate_Max);
            set => this.settings.Rotate_Max = value.ToString();
        }
        public int RotateWP_Min
        {
            get => Tools.GetInt(this.settings.RotateWP_Min);
            set => this.settings.RotateWP_Min = value.ToString();
        }
        public int RotateWP_Max
        {
            get => Tools.GetInt(this.settings.RotateWP_Max);
            set => this.settings.RotateWP_Max = value.ToString();
        }

        public bool IsShowingVU => false;

        public bool IsEndless
        {
            // Counts as endless only when the display type is "knob", so the stored flag has no
            // effect on other display types.
            get => this.settings.Rotate_Selected_Display_Type == "knob" && this.settings.Rotate_IsEndless;
            set => this.settings.Rotate_IsEndless = value;
        }
    }
}
