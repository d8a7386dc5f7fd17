/*
 * Decides which Property Inspector fields a dial action shows, builds its text dropdowns, reads
 * live MIDI state, saves settings and tears the action down. ShowHideThings first refreshes the
 * section markers through ShowActiveSectionMarkers, then writes Show* flags into settings based on
 * the selected command type of each section: rotate, rotate-while-pressed, press, tap left and tap
 * right. Each marker is a nullable bool: null means the section is unused, false means a required
 * file is missing or bad, and true means it is ready. SaveSettings empties the list-valued
 * dropdown data before serializing and restores it afterwards, so only the selections are
 * persisted while the Property Inspector still receives the full lists. Dispose cancels the
 * tokens, unhooks global and layout events, and disposes the connection last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace StreamDeck_Midi
{
	using BarRaider.SdTools;
	using BarRaider.SdTools.Events;
	using Midi.Messages;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using DisplayController.Dial;
	using StreamDeckLogger;
	using StreamDeck_Midi.Script;



	public partial class PluginActionDial : EncoderBase
	{
		/// <summary>
		/// Holds a control change message together with the key press state and a received flag.
		/// </summary>
		private class EventData
		{
			public ControlChangeMessage Message
			{
				set;
				get;
			}

			public bool KeyIsPressed
			{
				set;
				get;
			}

			public bool IsReceived
			{
				set;
				get;
			}
		}

		/// <summary>
		/// Moves the dropdown lists, translation file names and title positions into the Saved*
		/// fields, then empties them in settings so they are left out of the serialized JSON.
		/// RestoreDynamicData must run right after serialization, as SaveSettings does; otherwise
		/// the dropdowns stay empty.
		/// </summary>
		private void SaveDynamicData()
		{
			if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.OFF, $"Dial:SaveDynamicData [{Connection?.ContextId} {LogSpec()}]");

			SavedMidiInPort = settings.MidiInPort;
			SavedMidiOutPort = settings.MidiOutPort;
			SavedHalfKnobDesign = settings.Rotate_Knob_Type;
			SavedRotateText = settings.Rotate_Text;
			SavedRotateWPText = settings.RotateWP_Text;
			SavedFaderType = settings.Rotate_Fader_Type;
			SavedRotate_TranslationFileFilename = settings.Rotate_TranslationFileFilename;
			SavedRotateWP_TranslationFileFilename = settings.RotateWP_TranslationFileFilename;
			SavedTitlePosition = settings.Rotate_TitlePosition;

			// Lists become new empty lists through collection expressions, while the two filename
			// strings become string.Empty.
			settings.MidiInPort = [];
			settings.MidiOutPort = [];
			settings.Rotate_Knob_Type = [];
			settings.Rotate_Text = [];
			settings.RotateWP_Text = [];
			settings.Rotate_Fader_Type = [];
			settings.Rotate_TitlePosition = [];
			settings.Rotate_TranslationFileFilename = string.Empty;
			settings.RotateWP_TranslationFileFilename = string.Empty;
		}

		/// <summary>
		/// Every flag is written into settings and reaches the Property Inspector on the next
		/// SendToPI. A command type string that matches no case leaves that section's flags
		/// unchanged. A "None" case that sets only the ShowProperties flag also leaves the
		/// section's other flags at their old values.
		/// </summary>
		private void ShowHideThings()
		{
			// The out message is kept only when an update is reported; otherwise versionMessage is
			// cleared.
			settings.ShowNewVersionMessage = GlobalSettings.CheckIfUpdatedVersionIsAvailable(CurrentVersion, out string versionMessage);
			settings.versionMessage = (settings.ShowNewVersionMessage) ? versionMessage : string.Empty;

			// In single-section mode the expand button is hidden.
			settings.ShowExpandButton = !settings.KeepSingleSectionOpen;

			// Markers are computed before the per-section flags, but they read only the selections
			// and not the Show* flags.
			ShowActiveSectionMarkers();


			// * Rotate *
			switch (settings.Rotate_Selected_Command_Type)
			{
				// These five value-style types share one layout. A combined control and channel
				// field appears only for CC and NRPN, while PB, PC and CP get a channel-only
				// field. For example, "PB" sets ShowControlChannel to false, ShowChannel to true
				// and showHigValueParameterInfo to true.
				case "PB":
				case "CC":
				case "NRPN":
				case "PC":
				case "CP":
					settings.Rotate_ShowProperties = true;
					settings.Rotate_ShowControlChannel = settings.Rotate_Selected_Command_Type is "CC" or "NRPN";
					settings.Rotate_ShowSpanStep = true;
					settings.Rotate_ShowCWCCW = false;

					settings.Rotate_Knob_Show = settings.Rotate_Selected_Display_Type == "knob";
					settings.Rotate_Fader_Show = settings.Rotate_Selected_Display_Type == "fader";

					// The collision option appears only for faders whose title is not set to
					// "Overlap".
					settings.Rotate_Fader_Show_AvoidCollision = settings.Rotate_Selected_Display_Type == "fader" && settings.Rotate_SelectedTitlePosition != "Overlap";
					// Title position is hidden only for the "horizontal" and "pan" display types.
					settings.Rotate_Fader_Show_TitlePosition = settings.Rotate_Selected_Display_Type != "horizontal" && settings.Rotate_Selected_Display_Type != "pan";

					settings.Rotate_ShowTranslationFile = settings.Rotate_Selected_Text == "TF";
					settings.Rotate_showNRPNParameterInfo = settings.Rotate_Selected_Command_Type == "NRPN";
					settings.Rotate_showHigValueParameterInfo = settings.Rotate_Selected_Command_Type == "PB";
					settings.Rotate_ShowChannel = settings.Rotate_Selected_Command_Type is "PB" or "PC" or "CP";
					break;

				// CCW mode replaces the span and step fields with the clockwise and
				// counterclockwise fields. It keeps the display flags but clears the NRPN,
				// high-value and channel info.
				case "CCW":
					settings.Rotate_ShowProperties = true;
					settings.Rotate_ShowControlChannel = false;
					settings.Rotate_ShowSpanStep = false;
					settings.Rotate_ShowCWCCW = true;
					settings.Rotate_Knob_Show = settings.Rotate_Selected_Display_Type == "knob";
					settings.Rotate_Fader_Show = settings.Rotate_Selected_Display_Type == "fader";
					settings.Rotate_Fader_Show_AvoidCollision = settings.Rotate_Selected_Display_Type == "fader" && settings.Rotate_SelectedTitlePosition != "Overlap";
					settings.Rotate_Fader_Show_TitlePosition = settings.Rotate_Selected_Display_Type != "horizontal" && settings.Rotate_Selected_Display_Type != "pan";

					settings.Rotate_ShowTranslationFile = settings.Rotate_Selected_Text == "TF";
					settings.Rotate_showNRPNParameterInfo = false;
					settings.Rotate_showHigValueParameterInfo = false;
					settings.Rotate_ShowChannel = false;
					break;

				case "None":
					settings.Rotate_ShowProperties = false;
					break;
			}

			// These color flags sit outside the switch, so they are set even when the command type
			// is "None". A display type matching none of these branches leaves the color flags and
			// labels as they were.
			if (settings.Rotate_Selected_Display_Type == "fader")
			{
				settings.Rotate_ShowTitle_Background = settings.Rotate_SelectedTitlePosition != "Overlap";
				settings.Rotate_ShowTitle_Color = settings.Rotate_SelectedTitlePosition != "Overlap";
				settings.Rotate_ShowValue_Color = true;
				settings.Rotate_Title_Color_Label = "Fader text";
				settings.Rotate_Value_Color_Label = "Top text";
				settings.Rotate_Title_Background_Label = "Fader text bg";
			}
			else if (settings.Rotate_Selected_Display_Type == "knob")
			{
				settings.Rotate_ShowTitle_Background = false;
				// With Overlap and a full knob display, the title color is shown (true), the value
				// color is hidden (false), and the value label reads "Side text". Without Overlap,
				// both are shown.
				settings.Rotate_ShowTitle_Color = settings.Rotate_SelectedTitlePosition != "Overlap" || settings.Rotate_Knob_Display_Full;
				settings.Rotate_ShowValue_Color = settings.Rotate_SelectedTitlePosition != "Overlap" || !settings.Rotate_Knob_Display_Full;

				settings.Rotate_Value_Color_Label = settings.Rotate_Knob_Display_Full ? "Side text" : "Top text";
				settings.Rotate_Title_Color_Label = "V-pot text";
			}
			else if (settings.Rotate_Selected_Display_Type is "horizontal" or "pan")
			{
				settings.Rotate_ShowTitle_Background = false;
				settings.Rotate_ShowTitle_Color = true;
				settings.Rotate_ShowValue_Color = true;

				settings.Rotate_Value_Color_Label = "Value text";
				settings.Rotate_Title_Color_Label = "Title text";
			}



			// * RotateWP *
			switch (settings.RotateWP_Selected_Command_Type)
			{
				// For CC and NRPN, IsUniqueWP picks between two layouts. When it is true, the MMS,
				// display and text fields appear. When it is false, only the steps-solo fields and
				// the same-settings warning appear.
				case "CC":
				case "NRPN":
					settings.RotateWP_ShowProperties = true;
					settings.RotateWP_ShowControlChannel = true;
					settings.RotateWP_ShowChannel = false;
					settings.RotateWP_ShowMms = IsUniqueWP();
					settings.RotateWP_ShowStepsSolo = !IsUniqueWP();
					settings.RotateWP_ShowCWCCW = false;

					settings.RotateWP_ShowTranslationFile = settings.RotateWP_Selected_Text == "TF";
					settings.RotateWP_showNRPNParameterInfo = settings.RotateWP_Selected_Command_Type == "NRPN";

					settings.RotateWP_ShowSameWarning = !IsUniqueWP();
					settings.RotateWP_ShowDisplay = IsUniqueWP();
					settings.RotateWP_ShowText = IsUniqueWP();
				break;

				// Unlike CC and NRPN, the MMS fields are shown here whatever IsUniqueWP returns.
				// Display, text and warning still depend on it.
				case "PB":
				case "PC":
				case "CP":
					settings.RotateWP_ShowProperties = true;
					settings.RotateWP_ShowControlChannel = false;
					settings.RotateWP_ShowChannel = true;
					settings.RotateWP_ShowMms = true;
					settings.RotateWP_ShowStepsSolo = !IsUniqueWP();
					settings.RotateWP_ShowCWCCW = false;

					settings.RotateWP_ShowTranslationFile = settings.RotateWP_Selected_Text == "TF";
					settings.RotateWP_showNRPNParameterInfo = false;
					settings.RotateWP_showHigValueParameterInfo = settings.RotateWP_Selected_Command_Type == "PB";

					settings.RotateWP_ShowSameWarning = !IsUniqueWP();
					settings.RotateWP_ShowDisplay = IsUniqueWP();
					settings.RotateWP_ShowText = IsUniqueWP();
				break;
					
				// CCW always shows the display and text fields and the CW/CCW inputs, and never
				// the same-settings warning.
				case "CCW":
					settings.RotateWP_ShowProperties = true;
					settings.RotateWP_ShowControlChannel = false;
					settings.RotateWP_ShowChannel = false;
					settings.RotateWP_ShowMms = false;
					settings.RotateWP_ShowStepsSolo = false;
					settings.RotateWP_ShowDisplay = true;
					settings.RotateWP_ShowText = true;
					settings.RotateWP_ShowSameWarning = false;

					settings.RotateWP_ShowTranslationFile = settings.RotateWP_Selected_Text == "TF";
					settings.RotateWP_showNRPNParameterInfo = false;
					settings.RotateWP_ShowCWCCW = true;
				break;
					
				// "Same" shows only the steps-solo fields. Display, text and translation file
				// options are all hidden.
				case "Same":
					settings.RotateWP_ShowProperties = true;
					settings.RotateWP_ShowControlChannel = false;
					settings.RotateWP_ShowChannel = false;
					settings.RotateWP_ShowMms = false;
					settings.RotateWP_ShowStepsSolo = true;
					settings.RotateWP_ShowDisplay = false;
					settings.RotateWP_ShowText = false;
					settings.RotateWP_ShowSameWarning = false;

					settings.RotateWP_ShowTranslationFile = false;
					settings.RotateWP_showNRPNParameterInfo = false;
					settings.RotateWP_ShowCWCCW = false;
				break;
					
				// Unlike the rotate section, "None" here clears every listed flag, not just
				// ShowProperties.
				case "None":
					settings.RotateWP_ShowProperties = false;
					settings.RotateWP_ShowControlChannel = false;
					settings.RotateWP_ShowChannel = false;
					settings.RotateWP_ShowMms = false;
					settings.RotateWP_ShowStepsSolo = false;
					settings.RotateWP_ShowDisplay = false;
					settings.RotateWP_ShowText = false;
					settings.RotateWP_ShowSameWarning = false;
					settings.RotateWP_ShowTranslationFile = false;
					settings.RotateWP_ShowCWCCW = false;
					settings.RotateWP_showNRPNParameterInfo = false;
				break;
			}


			// * Press *
			switch (settings.Press_Selected_Command_Type)
			{
				// The control and channel field is shown for every type except "None". Value
				// fields are hidden for PB, CP and PC.
				case "None":
					settings.Press_ShowProps = false;
					break;
				case "CC":
					settings.Press_ShowProps = true;
					settings.Press_ShowValues = true;
					settings.Press_showNRPNParameterInfo = false;
					settings.Press_ShowControlChannel = true;
					break;
				case "Note":
					settings.Press_ShowProps = true;
					settings.Press_ShowValues = true;
					settings.Press_showNRPNParameterInfo = false;
					settings.Press_ShowControlChannel = true;
					break;
				case "PB":
				case "CP":
				case "PC":
					settings.Press_ShowProps = true;
					settings.Press_ShowValues = false;
					settings.Press_showNRPNParameterInfo = false;
					settings.Press_ShowControlChannel = true;
					break;
				case "NRPN":
					settings.Press_ShowProps = true;
					settings.Press_ShowValues = true;
					settings.Press_ShowControlChannel = true;
					settings.Press_showNRPNParameterInfo = true;
					break;
			}



			// * Tap Left *
			switch (settings.Tap_Left_Selected_Command_Type)
			{
				// Same pattern as the press section, plus "Same", which shows the section but
				// hides both the values and the control field.
				case "None":
					settings.Tap_Left_ShowProps = false;
					break;
				case "CC":
					settings.Tap_Left_ShowProps = true;
					settings.Tap_Left_showNRPNParameterInfo = false;
					settings.Tap_Left_ShowValues = true;
					settings.Tap_Left_ShowControl = true;
					break;
				case "Note":
					settings.Tap_Left_ShowProps = true;
					settings.Tap_Left_showNRPNParameterInfo = false;
					settings.Tap_Left_ShowValues = true;
					settings.Tap_Left_ShowControl = true;
					break;
				case "PB":
				case "CP":
				case "PC":
					settings.Tap_Left_ShowProps = true;
					settings.Tap_Left_showNRPNParameterInfo = false;
					settings.Tap_Left_ShowValues = false;
					settings.Tap_Left_ShowControl = true;
					break;
				case "NRPN":
					settings.Tap_Left_ShowProps = true;
					settings.Tap_Left_showNRPNParameterInfo = true;
					settings.Tap_Left_ShowValues = true;
					settings.Tap_Left_ShowControl = true;
					break;
				case "Same":
					settings.Tap_Left_ShowProps = true;
					settings.Tap_Left_showNRPNParameterInfo = false;
					settings.Tap_Left_ShowValues = false;
					settings.Tap_Left_ShowControl = false;
					break;
			}
			// Set after the switch, so the state icon buttons follow the ShowStateIcon toggle
			// whatever the command type is.
			settings.Tap_Left_ShowStateIconButtons = settings.Tap_Left_ShowStateIcon;


			// * Tap Right *
			switch (settings.Tap_Right_Selected_Command_Type)
			{
				// Mirrors the tap left logic, but writes to the Tap_Right_ShowControlChannel flag
				// name.
				case "None":
					settings.Tap_Right_ShowProps = false;
					break;
				case "CC":
					settings.Tap_Right_ShowProps = true;
					settings.Tap_Right_ShowValues = true;
					settings.Tap_Right_ShowControlChannel = true;
					settings.Tap_Right_showNRPNParameterInfo = false;
					break;
				case "Note":
					settings.Tap_Right_ShowProps = true;
					settings.Tap_Right_ShowValues = true;
					settings.Tap_Right_ShowControlChannel = true;
					settings.Tap_Right_showNRPNParameterInfo = false;
					break;
				case "PB":
				case "CP":
				case "PC":
					settings.Tap_Right_ShowProps = true;
					settings.Tap_Right_ShowValues = false;
					settings.Tap_Right_ShowControlChannel = true;
					settings.Tap_Right_showNRPNParameterInfo = false;
					break;
				case "NRPN":
					settings.Tap_Right_ShowProps = true;
					settings.Tap_Right_ShowValues = true;
					settings.Tap_Right_ShowControlChannel = true;
					settings.Tap_Right_showNRPNParameterInfo = true;
					break;
				case "Same":
					settings.Tap_Right_ShowProps = true;
					settings.Tap_Right_ShowValues = false;
					settings.Tap_Right_ShowControlChannel = false;
					settings.Tap_Right_showNRPNParameterInfo = false;
					break;
			}
			// Set outside the switch, as for tap left.
			settings.Tap_Right_ShowStateIconButtons = settings.Tap_Right_ShowStateIcon;
		}

		// Show who is active/valid in the sections.
		private void ShowActiveSectionMarkers()
		{
			// The order does not matter; each call writes only its own settings field.
			GetLayoutSectionMarker();
			GetRotateSectionMarker();
			GetRotateWPSectionMarker();
			GetPressSectionMarker();
			GetTapLeftSectionMarker();
			GetTapRightSectionMarker();
		}

		/// <summary>
		/// The marker is null when the custom layout is off. It is true only when the path is
		/// non-blank and LayoutFileController.LayoutFileFoundOK accepts it; a blank path gives
		/// false without checking the file.
		/// </summary>
		private void GetLayoutSectionMarker()
		{
			settings.Layout_ShowSectionActive = settings.CustomLayout_Use switch
			{
				true => !string.IsNullOrWhiteSpace(settings.CustomLayout_Fullpath) && LayoutFileController.LayoutFileFoundOK(settings.CustomLayout_Fullpath),
				_ => null
			};
		}

		/// <summary>
		/// A fader or knob is active only when its definition file is found, its item has a name,
		/// and any selected translation file is valid. Other display types depend on the
		/// translation file alone.
		/// </summary>
		private void GetRotateSectionMarker()
		{
			if (settings.Rotate_Selected_Command_Type == "None")
			{
				settings.Rotate_ShowSectionActive = null;
				return;
			}

			switch (settings.Rotate_Selected_Display_Type)
			{
				case "fader":
					// The same fader item is looked up three times. A null anywhere in a chain
					// turns that flag false, and haveItems is false when the item or its Name is
					// null.
					bool canDoHorizontal = StreamDeck_Midi.FaderV2.FaderFileController.GetFaderItem(settings.Rotate_Fader_Selected_Type)?.Item?.Usage_DialHorizontal ?? false;
					bool fileFound = StreamDeck_Midi.FaderV2.FaderFileController.GetFaderItem(settings.Rotate_Fader_Selected_Type)?.File?.IsFound ?? false;
					bool haveItems = StreamDeck_Midi.FaderV2.FaderFileController.GetFaderItem(settings.Rotate_Fader_Selected_Type)?.Item?.Name is not null;
					bool translationFileStatus = GetTranslationFileStatus();

					// A fader that exists but is not marked for horizontal dial use still makes
					// the marker false.
					settings.Rotate_ShowSectionActive = canDoHorizontal && fileFound && haveItems && translationFileStatus;
					break;

				case "knob":
					bool fileFoundVPot = VPotFileController.GetVPotFileItem(settings.Rotate_Knob_Selected_Type)?.File?.IsFound ?? false;
					bool haveItemsVpot = VPotFileController.GetVPotFileItem(settings.Rotate_Knob_Selected_Type)?.Item?.Name is not null;
					bool translationFileStatusVpot = GetTranslationFileStatus();
					settings.Rotate_ShowSectionActive = fileFoundVPot && haveItemsVpot && translationFileStatusVpot;
					break;

				default:
					settings.Rotate_ShowSectionActive = GetTranslationFileStatus();
					break;
			}
		}

		/// <summary>
		/// Only the translation file decides this marker; for a text mode other than "TF" it is
		/// true.
		/// </summary>
		private void GetRotateWPSectionMarker()
		{
			if (settings.RotateWP_Selected_Command_Type == "None")
			{
				settings.RotateWP_ShowSectionActive = null;
				return;
			}

			settings.RotateWP_ShowSectionActive = GetWPTranslationFileStatus();
		}

		/// <summary>
		/// Press has no file dependency, so any type other than "None" is marked active.
		/// </summary>
		private void GetPressSectionMarker()
		{
			if (settings.Press_Selected_Command_Type == "None")
			{
				settings.Press_ShowSectionActive = null;
				return;
			}

			settings.Press_ShowSectionActive = true;
		}

		/// <summary>
		/// With the state icon on, the On icon path is checked when it is non-blank, otherwise the
		/// Off path. Only one of the two is examined: a valid On path with a missing Off path still
		/// gives true. Blank paths count as active.
		/// </summary>
		private void GetTapLeftSectionMarker()
		{
			if (settings.Tap_Left_Selected_Command_Type == "None")
			{
				settings.Tap_Left_ShowSectionActive = null;
				return;
			}

			if (settings.Tap_Left_ShowStateIcon)
			{
				if (!string.IsNullOrWhiteSpace(settings.Tap_Left_OnIconPath))
				{
					if (!System.IO.File.Exists(settings.Tap_Left_OnIconPath))
					{
						settings.Tap_Left_ShowSectionActive = false;
						return;
					}
				}
				else if (!string.IsNullOrWhiteSpace(settings.Tap_Left_OffIconPath))
				{
					if (!System.IO.File.Exists(settings.Tap_Left_OffIconPath))
					{
						settings.Tap_Left_ShowSectionActive = false;
						return;
					}
				}
			}

			settings.Tap_Left_ShowSectionActive = true;
		}

		private void GetTapRightSectionMarker()
		{
			if (settings.Tap_Right_Selected_Command_Type == "None")
			{
				settings.Tap_Right_ShowSectionActive = null;
				return;
			}

			if (settings.Tap_Right_ShowStateIcon)
			{
				if (!string.IsNullOrWhiteSpace(settings.Tap_Right_OnIconPath))
				{
					if (!System.IO.File.Exists(settings.Tap_Right_OnIconPath))
					{
						settings.Tap_Right_ShowSectionActive = false;
						return;
					}
				}
				else if (!string.IsNullOrWhiteSpace(settings.Tap_Right_OffIconPath))
				{
					if (!System.IO.File.Exists(settings.Tap_Right_OffIconPath))
					{
						settings.Tap_Right_ShowSectionActive = false;
						return;
					}
				}
			}

			settings.Tap_Right_ShowSectionActive = true;
		}

		/// <summary>
		/// The result is true unless "TF" is selected. In that case it requires a translation file
		/// object whose File reports IsFound and whose Steps report FileOK; "== true" turns null
		/// links into false.
		/// </summary>
		private bool GetTranslationFileStatus()
		{
			bool translationFileStatus = true;
			if (settings.Rotate_Selected_Text == "TF")
			{
				var file = TranslationController.GetTranslationFile(settings.Rotate_TranslationFileFullPath);
				translationFileStatus = file is not null && file.File?.IsFound == true && file.Steps?.FileOK == true;
			}

			return translationFileStatus;
		}

		/// <summary>
		/// Same check as GetTranslationFileStatus, but for the rotate-while-pressed path and text
		/// selection.
		/// </summary>
		private bool GetWPTranslationFileStatus()
		{
			bool translationFileStatus = true;
			if (settings.RotateWP_Selected_Text == "TF")
			{
				var file = TranslationController.GetTranslationFile(settings.RotateWP_TranslationFileFullPath);
				translationFileStatus = file is not null && file.File?.IsFound == true && file.Steps?.FileOK == true;
			}

			return translationFileStatus;
		}

		/// <summary>
		/// Delegates rendering to dial_common with this action's displayObject; the fourth argument
		/// is always false here.
		/// </summary>
		private void ShowValue(bool forceupdate = false, int? ticks = null, bool sendFailed = false)
		{
			dial_common.ShowValue(forceupdate, ticks, sendFailed, false, displayObject);
		}

		/// <summary>
		/// The channel string is 1-based and passed 0-based, so channel "1" queries channel 0.
		/// Control is used only for CC, CCW, NRPN and Note. "None" and unknown types return 0.
		/// midiConnection must be set before this is called; the null-forgiving operator adds no
		/// check.
		/// </summary>
		private int GetValue(string cType, string control, string channel)
		{
			switch (cType)
			{
				case "None": return 0;
				case "CC":
				case "CCW":
					return midiConnection!.GetState_ControlChange(Tools.GetInt(channel) - 1, Tools.GetInt(control));

				case "NRPN":
					return midiConnection!.GetState_NRPN(Tools.GetInt(channel) - 1, Tools.GetInt(control));

				case "PC":
					return midiConnection!.GetState_ProgramChange(Tools.GetInt(channel) - 1);

				case "Note":
					return midiConnection!.GetState_Note(Tools.GetInt(channel) - 1, Tools.GetInt(control));

				case "PB":
					return midiConnection!.GetState_PitchBend(Tools.GetInt(channel) - 1);

				case "CP":
					return midiConnection!.GetState_ChannelPressure(Tools.GetInt(channel) - 1);
			}
			return 0;
		}

		/// <summary>
		/// Both dropdowns start from the same seven fixed entries, with dB curves from
		/// dbCurveController appended. If the saved selection is missing from the resulting list, a
		/// "(Not found)" entry is added under the same internal name, so the selection survives and
		/// is visibly flagged.
		/// </summary>
		private void PrepareTextDropdowns()
		{
			List<DisplayMidiItem> startList =
			[
				new("None", "None", ""),
				new("Number", "Number", ""),
				new("Percent", "Percent", ""),
				new("PercentMP", "Percent from midpoint", ""),
				new("P50", "Panning L50-R50",""),
				new("P100", "Panning L100-R100",""),
				new("TF", "Translation file",""),
			];


			// Make a cheap copy instead of re-typing this all out.
			settings.Rotate_Text = [.. startList];
			// The curve set depends on whether this section's maximum is above 7-bit range. A
			// non-blank out value from GetAllCurves replaces the current selection.
			settings.Rotate_Text.AddRange(dbCurveController.GetAllCurves(IsHighRange(settings.Rotate_CC_Max), settings.Rotate_Selected_Text, out string selected));
			if (!string.IsNullOrWhiteSpace(selected)) settings.Rotate_Selected_Text = selected;

			var selectedItem = settings.Rotate_Text.Where(m => m.InternalName == settings.Rotate_Selected_Text).FirstOrDefault();
			if (selectedItem is null)
			{
				// Selected item not found - add it.
				settings.Rotate_Text.Add(new DisplayMidiItem(settings.Rotate_Selected_Text, settings.Rotate_Selected_Text + " (Not found)", ""));
			}
			else
			{
				settings.Rotate_Selected_Text = selectedItem.InternalName;
			}



			// The spread creates a new list for this dropdown, so adding to one list does not
			// change the other. The DisplayMidiItem objects themselves are shared.
			settings.RotateWP_Text = [.. startList];
			settings.RotateWP_Text.AddRange(dbCurveController.GetAllCurves(IsHighRange(settings.RotateWP_CC_Max), settings.RotateWP_Selected_Text, out string selectedWP));
			if (!string.IsNullOrWhiteSpace(selectedWP)) settings.RotateWP_Selected_Text = selectedWP;

			selectedItem = settings.RotateWP_Text.Where(m => m.InternalName == settings.RotateWP_Selected_Text).FirstOrDefault();
			if (selectedItem is null)
			{
				// Selected item not found - add it.
				settings.RotateWP_Text.Add(new DisplayMidiItem(settings.RotateWP_Selected_Text, settings.RotateWP_Selected_Text + " (Not found)", ""));
			}
			else
			{
				settings.RotateWP_Selected_Text = selectedItem.InternalName;
			}
		}

		/// <summary>
		/// True only for a parseable integer above 127, the 7-bit MIDI maximum. For example,
		/// "16383" gives true, while "127", "", null and "abc" give false.
		/// </summary>
		private bool IsHighRange(string value)
		{
			return (int.TryParse(value, out var number) && number > 127);
		}

		#region Destruction Handling

		/// <summary>
		/// Standard dispose pattern: managed cleanup runs once through Dispose(bool), then
		/// finalization is suppressed.
		/// </summary>
		public override void Dispose()
		{
			// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// disposedValue makes repeat calls no-ops. Connection is disposed last because the earlier
		/// steps still use Connection and its ContextId.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.OFF, $"Dial:Dispose [{Connection.ContextId} {LogSpec()}]");

					// Unhook background scripts per action
					BackgroundScriptController.RemoveSDConnection((SDConnection)Connection);

					// Detaching uses the same context id, layout and handler used to attach, so
					// the handler is removed from that layout file.
					LayoutFileController.DetachFromLayoutFile(Connection.ContextId, GetLayout(), LayoutFileChanged);
					DisposeQueueToken();
					DisposeRotateThreadToken();
					DisposeSaveThreadToken();
					GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;
					GlobalSettings.MidiStateRestoredEvent -= MidiStateRestored;
					dial_common.DetachAllTranslationFiles();
					dial_common.DetachAllVpotFaderFiles();
					dial_common.Dispose();

					DisconnectMidi();
					RemoveStreamDeckEvents();
					Connection.Dispose();
				}

				disposedValue = true;
			}
		}

		/// <summary>
		/// Each token is cancelled before disposal; null tokens are skipped.
		/// </summary>
		private void DisposeQueueToken()
		{
			QueueToken?.Cancel();
			QueueToken?.Dispose();
		}

		private void DisposeRotateThreadToken()
		{
			RotateThreadToken?.Cancel();
			RotateThreadToken?.Dispose();
		}

		private void DisposeSaveThreadToken()
		{
			SaveThreadToken?.Cancel();
			SaveThreadToken?.Dispose();
		}

		private string LogSpec() => "";

		#endregion

		#region Internal

		/// <summary>
		/// Returns the save task from GlobalSettings without awaiting it.
		/// </summary>
		private Task SaveGlobalSettings()
		{
			return GlobalSettings.SaveGlobalSettings(Connection);
		}

		/// <summary>
		/// Version is stamped as 1 on every save. The dynamic lists are stripped only around
		/// JObject.FromObject, which captures the settings before RestoreDynamicData puts them
		/// back, so the saved JSON lacks the lists while SendToPI sends them. The returned task is
		/// the save, not the Property Inspector send.
		/// </summary>
		private Task SaveSettings()
		{
			if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.OFF, $"Dial:SaveSettings [{Connection.ContextId} {LogSpec()}]");
			settings.Version = 1;

			SaveDynamicData();
			var retVal = Connection.SetSettingsAsync(JObject.FromObject(settings));
			RestoreDynamicData();
			SendToPI();

			return retVal;
		}

		/// <summary>
		/// Nothing is sent while the Property Inspector is hidden; a completed task is returned so
		/// callers can still await it.
		/// </summary>
		private Task SendToPI()
		{
			if (IsVisibleInPropertyInspector)
			{
				if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.OFF, $"Dial:SendToPI [{Connection.ContextId} {LogSpec()}]");
				return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// A request is sent only when the Property Inspector is visible and the path is non-empty.
		/// The message uses the "showPopupWindow" action with the path, and the send task is not
		/// awaited.
		/// </summary>
		private void SendPopupWindowToPI(string popupWindowPath)
		{
			if (IsVisibleInPropertyInspector && !string.IsNullOrEmpty(popupWindowPath))
			{
				if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.OFF, $"Dial:SendPopupWindowToPI [{Connection.ContextId} {popupWindowPath}]");
				Connection.SendToPropertyInspectorAsync(new JObject
				{
					[@"action"] = "showPopupWindow",
					[@"path"] = popupWindowPath
				});
			}
		}

		#endregion

		#region Plugin Callbacks

		/// <summary>
		/// A second activation forces a full redraw of the current value.
		/// </summary>
		public override void SecondActivation()
		{
			if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.OFF, $"Dial:SecondActivation [{Connection.ContextId} {LogSpec()}]");
			ShowValue(forceupdate: true, sendFailed: false);
		}

		#endregion
	}
}
