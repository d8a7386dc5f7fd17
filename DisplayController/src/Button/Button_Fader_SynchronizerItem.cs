using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayController.Button
{
    /// <summary>
    /// Snapshot of one fader key's pairing keys (position, device, MIDI identity) and of the
    /// settings that must agree between the two halves of a fader pair.
    /// </summary>
    public class Button_Fader_SynchronizerItem
    {
        public string ID { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        public string DeviceID { get; set; }
        public string Action { get; set; }
        public string MidiIn { get; set; }
        public string MidiOut { get; set; }
        public string SelectedCommand { get; set; }
        public int Channel { get; set; }
        public int Control { get; set; }
        public bool IsSingleHorizontal { get; set; }
        public bool IsControlledByScript { get; set; }
        public int PaddingTop { get; set; }
        public int PaddingBottom { get; set; }

        /// <summary>
        /// Invoked by the synchronizer while it holds its lock.
        /// </summary>
        public Button_Fader_Synchronizer.ItemChanged ItemChangedCallback { get; set; }
        public Action HandleInitSync { get; set; }

        /// <summary>
        /// Single is a key without a partner; None means no role has been set yet.
        /// </summary>
        public enum eButtonRole
        {
            Single = 0,
            Lower,
            Upper,
            None,
            Neither = Single
        }
        public eButtonRole ButtonRole { get; set; }

        // Controlled by button config
        public string SelectedDesign { get; set; }
        public int Speed { get; set; }
        public string SpeedVariable { get; set; }
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public bool ShowVUMeter { get; set; }
        public string SelectedCommand_VU { get; set; }
        public int SelectedMidiChannel_VU { get; set; }
        public int SelectedMidiControl_VU { get; set; }
        public string SelectedMiddleC_VU { get; set; }
        public string SelectedVUScale { get; set; }
        public string Handle_Color { get; set; }
        public bool Handle_Colorize { get; set; }
        public bool Handle_Shadow { get; set; }
        public string Background_Color { get; set; }
        public bool Background_Colorize { get; set; }

        // Controlled by script; the upper fields are set by the lower key and shown by the upper one
        public int Value { get; set; }
        public int VUValue { get; set; }
        public string TextUpper { get; set; }
        public string IconUpper { get; set; }
        public int? IconUpperSize { get; set; }
        public int? IconUpperPositionX { get; set; }
        public int? IconUpperPositionY { get; set; }
        public string ValueDisplayUpper { get; set; }

        /// <summary>
        /// True when the settings that the key saves differ from the partner's.
        /// </summary>
        public bool HasSettingsToSave(Button_Fader_SynchronizerItem otherItem)
        {
            if (otherItem == null)
                return false;

            return SelectedDesign != otherItem.SelectedDesign || Speed != otherItem.Speed || SpeedVariable != otherItem.SpeedVariable
                || MinValue != otherItem.MinValue || MaxValue != otherItem.MaxValue || ShowVUMeter != otherItem.ShowVUMeter
                || SelectedCommand_VU != otherItem.SelectedCommand_VU || SelectedMidiChannel_VU != otherItem.SelectedMidiChannel_VU
                || SelectedMidiControl_VU != otherItem.SelectedMidiControl_VU || SelectedMiddleC_VU != otherItem.SelectedMiddleC_VU
                || SelectedVUScale != otherItem.SelectedVUScale || Handle_Color != otherItem.Handle_Color || Handle_Colorize != otherItem.Handle_Colorize
                || Handle_Shadow != otherItem.Handle_Shadow || Background_Color != otherItem.Background_Color || Background_Colorize != otherItem.Background_Colorize;
        }

        /// <summary>
        /// Compares only what CopySettings transfers; script fields count only when this item is
        /// controlled by script, the upper ones only in the Upper role.
        /// </summary>
        public bool HasSameSettingsAs(Button_Fader_SynchronizerItem otherItem)
        {
            if (otherItem == null || HasSettingsToSave(otherItem))
                return false;

            if (IsControlledByScript)
            {
                if (Value != otherItem.Value) return false;
                if (ButtonRole == eButtonRole.Upper)
                {
                    if (TextUpper != otherItem.TextUpper || IconUpper != otherItem.IconUpper || VUValue != otherItem.VUValue) return false;
                    if (IconUpperSize != otherItem.IconUpperSize || IconUpperPositionX != otherItem.IconUpperPositionX || IconUpperPositionY != otherItem.IconUpperPositionY) return false;
                    // An empty ValueDisplayUpper on the other side is no pending value (see CopySettings).
                    if (!string.IsNullOrWhiteSpace(otherItem.ValueDisplayUpper) && ValueDisplayUpper != otherItem.ValueDisplayUpper) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Takes the partner's shared settings; identity fields (position, device, command, MIDI
        /// ports, role) are left untouched.
        /// </summary>
        public void CopySettings(Button_Fader_SynchronizerItem otherItem)
        {
            if (otherItem == null)
                return;

            SelectedDesign = otherItem.SelectedDesign;
            Speed = otherItem.Speed;
            SpeedVariable = otherItem.SpeedVariable;
            MinValue = otherItem.MinValue;
            MaxValue = otherItem.MaxValue;
            ShowVUMeter = otherItem.ShowVUMeter;
            SelectedCommand_VU = otherItem.SelectedCommand_VU;
            SelectedMidiChannel_VU = otherItem.SelectedMidiChannel_VU;
            SelectedMidiControl_VU = otherItem.SelectedMidiControl_VU;
            SelectedMiddleC_VU = otherItem.SelectedMiddleC_VU;
            SelectedVUScale = otherItem.SelectedVUScale;
            Handle_Color = otherItem.Handle_Color;
            Handle_Colorize = otherItem.Handle_Colorize;
            Handle_Shadow = otherItem.Handle_Shadow;
            Background_Color = otherItem.Background_Color;
            Background_Colorize = otherItem.Background_Colorize;

            if (IsControlledByScript)
            {
                Value = otherItem.Value;
                if (ButtonRole == eButtonRole.Upper)
                {
                    TextUpper = otherItem.TextUpper;
                    IconUpper = otherItem.IconUpper;
                    IconUpperSize = otherItem.IconUpperSize;
                    IconUpperPositionX = otherItem.IconUpperPositionX;
                    IconUpperPositionY = otherItem.IconUpperPositionY;
                    VUValue = otherItem.VUValue;
                    if (!string.IsNullOrWhiteSpace(otherItem.ValueDisplayUpper))
                    {
                        // Moved rather than copied, so only one key of the pair shows it.
                        ValueDisplayUpper = otherItem.ValueDisplayUpper;
                        otherItem.ValueDisplayUpper = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Commands that carry a control or note number; only for these does Control take part in
        /// partner matching.
        /// </summary>
        public bool HasControl(string command)
        {
            return new List<string> { "CC", "NRPN", "Note" }.Contains(command);
        }

        public override string ToString()
        {
            return $"{ID} Device({DeviceID}) Row({Row}) Column({Column}) SelectedCommand({SelectedCommand}) Channel({Channel}) Control({Control}) Role({ButtonRole}) Script({IsControlledByScript}) SingleHorizontal({IsSingleHorizontal}) Speed({Speed}) MinValue({MinValue}) MaxValue({MaxValue}) MidiIn({MidiIn}) MidiOut({MidiOut}) SelectedDesign({SelectedDesign})";
        }
    }
}
