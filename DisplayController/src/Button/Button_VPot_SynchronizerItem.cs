/*
 * Holds the per-item state that the synchronizer matches and copies: identity and grid cell, the
 * matching keys (command, channel, control, Action, MIDI ports) and the display and behaviour
 * settings. HaveSameSettingsAs and CopySettings cover the same settings, gated in the same way by
 * this item's IsScrubWheel, IsControlledByScript and ButtonRole. As long as those flags are
 * unchanged, comparing an item with the source it just copied from returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayController.Button
{
    public class Button_VPot_SynchronizerItem
    {
        /// <summary>
        /// Used by Attach to detect duplicates and by GetCompanion(string) for lookup.
        /// </summary>
        public string ID
        {
            get;
            set;
        }


        /// <summary>
        /// Together with Column this forms the grid cell. The synchronizer treats two cells as
        /// adjacent when one of Row or Column differs by exactly one and the other is equal.
        /// </summary>
        public int Row
        {
            get;
            set;
        }

        public int Column
        {
            get;
            set;
        }

        public string SelectedCommand
        {
            get;
            set;
        }

        /// <summary>
        /// For items that are not scrub wheels, this is compared only when
        /// HasControl(SelectedCommand) is true.
        /// </summary>
        public int Control
        {
            get;
            set;
        }

        /// <summary>
        /// Scrub wheels are paired on this value and Control_CCW, instead of on Control.
        /// </summary>
        public string Control_CW
        {
            get;
            set;
        }
        public string Control_CCW
        {
            get;
            set;
        }
        public int ScrubWheelValue
        {
            get;
            set;
        }
        public int Channel
        {
            get;
            set;
        }

        /// <summary>
        /// Invoked on the partner by the synchronizer; Detach and NotifyNeighbors skip it when it
        /// is null.
        /// </summary>
        public Button_VPot_Synchronizer.ItemChanged ItemChangedCallback { get; set; } // note: this is a method!

        public Action HandleInitSync
        {
            get;
            set;
        }

        public string Action
        {
            get;
            set;
        }

        public string DeviceID
        {
            get;
            set;
        }

        public string SelectedDesign
        {
            get;
            set;
        }

        public int Speed
        {
            get;
            set;
        }

        public int MinValue
        {
            get;
            set;
        }

        public int MaxValue
        {
            get;
            set;
        }

        public string ScrubWheelSendSpeedSlow
        {
            get;
            set;
        }

        public string ScrubWheelSendSpeedFast
        {
            get;
            set;
        }

        public string ActiveSpanIndication
        {
            get;
            set;
        }

        public string ScrubWheelRepititionStart
        {
            get;
            set;
        }

        public string ScrubWheelSingleStepTime
        {
            get;
            set;
        }

        public bool IsScrubWheel
        {
            get;
            set;
        }

        public string MidiIn
        {
            get;
            set;
        }

        public string MidiOut
        {
            get;
            set;
        }

        /// <summary>
        /// Neither is an alias of Single (both are 0), so the two compare equal, a case for Single
        /// also catches Neither, and an unset ButtonRole reads as Single.
        /// </summary>
        public enum eButtonRole
        {
            Single = 0,
            Lower,
            Upper,
            Neither = Single
        }

        /// <summary>
        /// For script-controlled items this decides which partners GetPotentialPartners looks for;
        /// other items are paired without it.
        /// </summary>
        public eButtonRole ButtonRole
        {
            get;
            set;
        }

        /// <summary>
        /// Switches the synchronizer to the Lower/Upper pairing rules and adds Value and Text to
        /// comparing and copying.
        /// </summary>
        public bool IsControlledByScript
        {
            get;
            set;
        }

        public int Value
        {
            get;
            set;
        }

        public string Text
        {
            get;
            set;
        }

        public string TextUpper
        {
            get;
            set;
        }

        public bool VpotWaitDoublePressTimeBeforeSend
        {
            get;
            set;
        }

        public bool VPotDontSendAfterDirectionSwitch
        {
            get;
            set;
        }
        public string SpeedVariable
        {
            get;
            set;
        }

        public string ValueDisplayUpper
        {
            get;
            set;
        }

        /// <summary>
        /// The comparison is one-sided, because the gating flags come from this item.
        /// a.HaveSameSettingsAs(b) can therefore differ from b.HaveSameSettingsAs(a) when their
        /// flags differ. A null argument gives false.
        /// </summary>
        public bool HaveSameSettingsAs(Button_VPot_SynchronizerItem otherItem)
        {
            if (otherItem == null)
                return false;

            // Controlled by button config
            if (SelectedDesign != otherItem.SelectedDesign) return false;
            if (Speed != otherItem.Speed) return false;
            if (SpeedVariable != otherItem.SpeedVariable) return false;
            if (MinValue != otherItem.MinValue) return false;
            if (MaxValue != otherItem.MaxValue) return false;
            if (ActiveSpanIndication != otherItem.ActiveSpanIndication) return false;
            if (VpotWaitDoublePressTimeBeforeSend != otherItem.VpotWaitDoublePressTimeBeforeSend) return false;
            if (VPotDontSendAfterDirectionSwitch != otherItem.VPotDontSendAfterDirectionSwitch) return false;
            // Scrub wheel settings count only when this item is a scrub wheel, whatever the other
            // item is.
            if (IsScrubWheel)
            {
                if (ScrubWheelSendSpeedFast != otherItem.ScrubWheelSendSpeedFast) return false;
                if (ScrubWheelSendSpeedSlow != otherItem.ScrubWheelSendSpeedSlow) return false;
                if (ScrubWheelValue != otherItem.ScrubWheelValue) return false;
                if (ScrubWheelRepititionStart != otherItem.ScrubWheelRepititionStart) return false;
                if (ScrubWheelSingleStepTime != otherItem.ScrubWheelSingleStepTime) return false;
            }

            // Controlled by script
            if (IsControlledByScript)
            {
                if (Value != otherItem.Value) return false;
                if (Text != otherItem.Text) return false;
                if (ButtonRole == eButtonRole.Upper)
                {
                    if (TextUpper != otherItem.TextUpper) return false;
                    // A blank value on the other item counts as a match, which fits CopySettings
                    // clearing the source's value once it has taken it.
                    if (!string.IsNullOrWhiteSpace(otherItem.ValueDisplayUpper) && ValueDisplayUpper != otherItem.ValueDisplayUpper) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Overwrites only settings. ID, cell, matching keys, MIDI ports, ButtonRole and the gating
        /// flags are left as they are, so the item stays in its own cell with its pairing criteria.
        /// A null argument does nothing.
        /// </summary>
        public void CopySettings(Button_VPot_SynchronizerItem otherItem)
        {
            if (otherItem == null)
            {
                return;
            }

            // Controlled by button config
            SelectedDesign = otherItem.SelectedDesign;
            Speed = otherItem.Speed;
            SpeedVariable = otherItem.SpeedVariable;
            MinValue = otherItem.MinValue;
            MaxValue = otherItem.MaxValue;

            ActiveSpanIndication = otherItem.ActiveSpanIndication;
            VpotWaitDoublePressTimeBeforeSend = otherItem.VpotWaitDoublePressTimeBeforeSend;
            VPotDontSendAfterDirectionSwitch = otherItem.VPotDontSendAfterDirectionSwitch;
            if (IsScrubWheel)
            {
                ScrubWheelSendSpeedFast = otherItem.ScrubWheelSendSpeedFast;
                ScrubWheelSendSpeedSlow = otherItem.ScrubWheelSendSpeedSlow;
                ScrubWheelRepititionStart = otherItem.ScrubWheelRepititionStart;
                ScrubWheelSingleStepTime = otherItem.ScrubWheelSingleStepTime;
                ScrubWheelValue = otherItem.ScrubWheelValue;
            }

            // Controlled by script
            if (IsControlledByScript)
            {
                Value = otherItem.Value;
                Text = otherItem.Text;
                if (ButtonRole == eButtonRole.Upper)
                {
                    TextUpper = otherItem.TextUpper;
                    // This value is moved, not copied: the source's value is emptied. A second
                    // copy from the same source therefore leaves this item's value unchanged.
                    if (!string.IsNullOrWhiteSpace(otherItem.ValueDisplayUpper))
                    {
                        ValueDisplayUpper = otherItem.ValueDisplayUpper;
                        otherItem.ValueDisplayUpper = string.Empty;
                    }
                }
            }
        }


        /// <summary>
        /// Commands that carry a control number. For any other command, the Control value is
        /// ignored when pairing. The comparison is exact and case-sensitive.
        /// </summary>
        public bool HasControl(string command)
        {
            return new List<string> { "CC", "NRPN", "Note" }.Contains(command);
        }

        public bool IsNote(string command)
        { 
            return command == "Note";
        }

        /// <summary>
        /// Used as the item text in the synchronizer's log lines.
        /// </summary>
        public override string ToString()
        {
            return $"{ID} Device({DeviceID}) Row({Row}) Column({Column}) SelectedCommand({SelectedCommand}) Channel({Channel}) Control({Control}) Speed({Speed}) MinValue({MinValue}) MaxValue({MaxValue}) MidiIn({MidiIn})  MidiIn({MidiOut}) SelectedDesign({SelectedDesign})";
        }
    }
}
