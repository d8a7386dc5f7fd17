/*
 * Applies a settings payload from the configuration panel to one dial action's settings in a
 * single pass over its JSON properties. Each key is matched to one setting. A usable, changed
 * value is logged and stored, and raises flags for follow-up work. Some keys also copy the value
 * into GlobalSettings.globalSettings. After the loop, a changed layout also counts as a change,
 * and a round with no change returns at once. Otherwise, range rescaling, moving the layout
 * watcher, reconnecting MIDI, reloading faders, translations and titles, PrepareThings and the
 * saves run after the loop, in a fixed order.
 */
using Midi;
using NaturalSort.Extension;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using StreamDeckLogger;
using StreamDeckTools;
using StreamDeck_Midi.FaderV2;
using BarRaider.SdTools;
using ImageController;
using PitchBendController;
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Xml.Serialization;
using Throttler;
using TextCopy;

namespace StreamDeck_Midi
{
	public partial class PluginActionDial : EncoderBase
	{
		/// <summary>
		/// Applies each property sent by the configuration panel. Only non-empty values that differ
		/// from the stored setting are accepted, and each accepted change is logged. Follow-up work
		/// is collected in flags and runs once after the loop.
		/// </summary>
		public override void ReceivedSettings(ReceivedSettingsPayload payload)
		{
			// Set only where a value was copied into GlobalSettings.globalSettings. It gates the
			// single SaveGlobalSettings call at the end, so several global changes in one payload
			// cause only one global save.
			bool sendSave = false;
			bool requestLabelUpdate = false;
			// The reload flags put costly work off until every field in the payload is stored, so
			// each reload runs at most once per round however many fields asked for it.
			bool reuploadAllFaders = false;
			// Set only by the MIDI port cases. It leads to one ConnectMidi call after the loop.
			bool reuploadMidiSetup = false;
			// Also forced on after the loop by a layout move or a MIDI reconnect, so the redraw
			// sees those changes too.
			bool reuploadAllTitles = false;
			// Set when a command type, a selected text or a translation file path changes. After
			// the loop it reattaches the translation watchers and rebuilds the translation names.
			bool reuploadAllTranslations = false;

			// These flags give first-wins rules within one payload: once one is set, later keys
			// aimed at the same setting are skipped. They start false on every call, so no rule
			// carries over from one payload to the next.
			bool sendTypeSelectorSave = false;
			bool sendWheelStepDefaultSave = false;
			bool sendTapLargeIconsSave = false;
			// Guard for the two rotate channel keys, "rch" and "rch1".
			bool forceChValueRead = false;
			// Guard for the two RotateWP channel keys, "rpch" and "rpch1".
			bool forceWPChValueRead = false;
			// Chooses the cancellable background save over the direct SaveSettings call at the
			// end.
			bool colorIsChanged = false;
			// Any accepted change sets this. If it stays false and the layout is unchanged, the
			// method exits before any of the side effects after the loop.
			bool settingsChanged = false;
			// One rescale flag per section. Each is assigned, not combined, when its type key is
			// accepted, and it is read only after the loop.
			bool forceMaxMinStepSave = false;
			bool forceWPMaxMinStepSave = false;
			bool forcePressMaxMinStepSave = false;
			bool forceTapLeftMaxMinStepSave = false;
			bool forceTapRightMaxMinStepSave = false;

			// The layout is captured before any setting changes. It is compared after the loop to
			// decide whether the layout file watcher must be moved.
			string oldLayout = GetLayout();

			// Set at the start of every call, including calls that end with no changes.
			IsVisibleInPropertyInspector = true;

			// The settings are copied into a list so the loop works on a fixed snapshot.
			var values = payload.Settings.Children().ToList();
			// Cases run in the order in which the panel sent the keys. The first-wins guards below
			// depend on that order.
			foreach (JToken token in values)
			{
				// The children of a settings JObject are JProperty items, so this cast matches the
				// payload shape this handler reads.
				JProperty jp = (JProperty)token;
				// The switch below compares keys by exact, case-sensitive match, so a key spelled
				// with other letter case falls to default and is only logged.
				string propertyName = jp.Name;
				// Every value is read as a string. JSON booleans arrive as "True"/"False", which
				// bool.TryParse accepts because it ignores case.
				string propertyValue = jp.Value.ToObject<string>();

				// Most cases follow one pattern: skip empty or unchanged values, log the old and
				// new values, store the new value, then raise the flags for the follow-up work
				// that setting needs.
				switch (propertyName)
				{
					case "ksso":
						// Non-boolean or empty values are ignored. A change also collapses panel
						// sections and is mirrored into the shared settings.
						if (!String.IsNullOrWhiteSpace(propertyValue) && bool.TryParse(propertyValue, out bool keepSingleSectionOpen))
						{
							// The test is against this dial's own setting. The global copy is
							// checked on its own below, so the two copies can differ before this
							// block runs.
							if (!String.IsNullOrWhiteSpace(propertyValue) && keepSingleSectionOpen != settings.KeepSingleSectionOpen)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									// The log line is written before the assignment, so it shows
									// the old value on the left and the received text on the
									// right.
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} KeepSingleSectionOpen - '{settings.KeepSingleSectionOpen}' => '{propertyValue}']");
								}
								settings.KeepSingleSectionOpen = keepSingleSectionOpen;
								settingsChanged = true;
								collapsableHandler.KeepSingleSectionOpen(string.Empty, settings.KeepSingleSectionOpen);
								// Runs inside the loop, right after the new flag is stored, not
								// with the follow-up work after the loop.
								ShowHideThings();

								// The global copy is written only when it differs, so sendSave
								// reflects a real change.
								if (keepSingleSectionOpen != GlobalSettings.globalSettings.keepSingleSectionOpen)
								{
									GlobalSettings.globalSettings.keepSingleSectionOpen = keepSingleSectionOpen;
									sendSave = true;
								}
							}
						}
						break;
					case "rsd":
						// The global copy is updated only inside this block. If the dial already
						// holds the received value, the global copy stays unchanged even when it
						// differs. For example, dial 'X', global 'Y', received 'X' leaves the
						// global copy at 'Y'.
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_Selected_Display_Type)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Selected_Display_Type - '{settings.Rotate_Selected_Display_Type}' => '{propertyValue}']");
							}
							settings.Rotate_Selected_Display_Type = propertyValue;
							// The drop-downs are rebuilt immediately because their contents depend
							// on the display type.
							PrepareDropDowns();

							// A change of display type needs faders and titles reloaded after the
							// loop, but not translations.
							requestLabelUpdate = true;
							reuploadAllFaders = true;
							reuploadAllTitles = true;
							settingsChanged = true;

							if (propertyValue != GlobalSettings.globalSettings.selectedDialDisplayType)
							{
								GlobalSettings.globalSettings.selectedDialDisplayType = propertyValue;
								sendSave = true;
							}
						}
						break;
					case "rsa":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_Selected_Command_Type)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Selected_Command_Type - '{settings.Rotate_Selected_Command_Type}' => '{propertyValue}']");
							}
							// The flag is set only when the old and new types differ in
							// IsHighValue. The range values are rescaled after the loop, once the
							// final type is known, so this must be computed before the type is
							// overwritten.
							forceMaxMinStepSave = (IsHighValue(propertyValue) != IsHighValue(settings.Rotate_Selected_Command_Type));
							settings.Rotate_Selected_Command_Type = propertyValue;

							// A change of command type reloads translations, faders and titles.
							// This case does not touch the global settings.
							requestLabelUpdate = true;
							reuploadAllTranslations = true;
							reuploadAllFaders = true;
							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "rcn":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_CC_Number)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CC_Number - '{settings.Rotate_CC_Number}' => '{propertyValue}']");
							}
							settings.Rotate_CC_Number = propertyValue;

							// The CC number affects only titles, so no fader or translation reload
							// is requested.
							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "rch":
					// Both keys map to one setting. forceChValueRead lets only the first accepted
					// change in this payload apply, so a second key with another value cannot undo
					// it.
					case "rch1":
						// The PBPCCP copy is kept equal to the channel on every change.
						if (!forceChValueRead && !String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_CC_Channel)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CC_Channel - '{settings.Rotate_CC_Channel}' => '{propertyValue}']");
							}
							// Both the channel and its PBPCCP copy get the same string.
							settings.Rotate_CC_Channel = propertyValue;
							settings.Rotate_CC_Channel_PBPCCP = propertyValue;
							// The guard is set only after a real change. A key whose value equals
							// the stored one leaves the guard open for the other key. For example,
							// with '1' stored, "rch" = '1' is skipped as unchanged and "rch1" =
							// '2' still applies '2'.
							forceChValueRead = true;

							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					// Min, max and step are stored as the received strings, with no range or order
					// check here. After the loop they may still be rescaled if the command type
					// changed in this payload.
					case "rcm":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_CC_Min)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CC_Min - '{settings.Rotate_CC_Min}' => '{propertyValue}']");
							}
							settings.Rotate_CC_Min = propertyValue;

							settingsChanged = true;
						}
						break;
					// As with the minimum, there is no test here that the maximum is at or above
					// the minimum.
					case "rcx":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_CC_Max)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CC_Max - '{settings.Rotate_CC_Max}' => '{propertyValue}']");
							}
							settings.Rotate_CC_Max = propertyValue;

							settingsChanged = true;
						}
						break;
					case "rcs":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_CC_Step)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CC_Step - '{settings.Rotate_CC_Step}' => '{propertyValue}']");
							}
							// If "rsa" in the same payload changes the scale, the rescale after
							// the loop converts this newly stored step, not the one held before.
							// For example, a new step of '1' with a switch to a high-value type
							// ends as '129'.
							settings.Rotate_CC_Step = propertyValue;

							settingsChanged = true;
						}
						break;
					// The clockwise and counter-clockwise control, value and channel fields only
					// mark the settings as changed. They request no fader, translation or title
					// reload.
					case "rcwc":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_CW_Control)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CW_Control - '{settings.Rotate_CW_Control}' => '{propertyValue}']");
							}
							settings.Rotate_CW_Control = propertyValue;

							// Only settingsChanged is raised, so the change reaches storage
							// through the save at the end.
							settingsChanged = true;
						}
						break;
					case "rcwv":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_CW_Value)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CW_Value - '{settings.Rotate_CW_Value}' => '{propertyValue}']");
							}
							settings.Rotate_CW_Value = propertyValue;

							settingsChanged = true;
						}
						break;
					case "rcwh":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_CW_Channel)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CW_Channel - '{settings.Rotate_CW_Channel}' => '{propertyValue}']");
							}
							settings.Rotate_CW_Channel = propertyValue;

							settingsChanged = true;
						}
						break;
					// The counter-clockwise fields follow the same accept rule as the clockwise
					// fields above.
					case "rccc":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_CCW_Control)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CCW_Control - '{settings.Rotate_CCW_Control}' => '{propertyValue}']");
							}
							settings.Rotate_CCW_Control = propertyValue;

							settingsChanged = true;
						}
						break;
					case "rccv":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_CCW_Value)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CCW_Value - '{settings.Rotate_CCW_Value}' => '{propertyValue}']");
							}
							settings.Rotate_CCW_Value = propertyValue;

							settingsChanged = true;
						}
						break;
					case "rcch":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_CCW_Channel)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CCW_Channel - '{settings.Rotate_CCW_Channel}' => '{propertyValue}']");
							}
							settings.Rotate_CCW_Channel = propertyValue;

							settingsChanged = true;
						}
						break;
					case "rcsd":
						// sendTypeSelectorSave is set when a type was picked by file
						// ("rcad"/"rcaf"). After that, plain type keys later in the same payload
						// are ignored. A plain key that arrives before the file key is still
						// applied first and then overwritten.
						if (!sendTypeSelectorSave && !String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_Knob_Selected_Type)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Knob_Selected_Type - '{settings.Rotate_Knob_Selected_Type}' => '{propertyValue}']");
							}
							// The fader reload is flagged before the store, but it runs only after
							// the loop, so the order of the steps inside this block has no effect.
							reuploadAllFaders = true;
							settings.Rotate_Knob_Selected_Type = propertyValue;

							reuploadAllTitles = true;
							settingsChanged = true;

							if (propertyValue != GlobalSettings.globalSettings.selectedDialVpotType)
							{
								GlobalSettings.globalSettings.selectedDialVpotType = propertyValue;
								sendSave = true;
							}
						}
						break;
					case "rcsf":
						// Same file-pick precedence as the knob type above.
						if (!sendTypeSelectorSave && !String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_Fader_Selected_Type)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Fader_Selected_Type - '{settings.Rotate_Fader_Selected_Type}' => '{propertyValue}']");
							}
							settings.Rotate_Fader_Selected_Type = propertyValue;
							reuploadAllFaders = true;

							reuploadAllTitles = true;
							settingsChanged = true;

							if (propertyValue != GlobalSettings.globalSettings.selectedDialFaderType)
							{
								GlobalSettings.globalSettings.selectedDialFaderType = propertyValue;
								sendSave = true;
							}
						}
						break;
					case "rcsi":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_Knob_Selected_Span)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Knob_Selected_Span - '{settings.Rotate_Knob_Selected_Span}' => '{propertyValue}']");
							}
							// A change of span redraws titles but does not reload the fader or
							// vpot designs.
							settings.Rotate_Knob_Selected_Span = propertyValue;

							settingsChanged = true;
							reuploadAllTitles = true;
						}
						break;
					case "rcad":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							// Strips the "C:\fakepath\" prefix that browser file inputs report,
							// unescapes the URI encoding and normalizes separators before
							// comparing with the stored type.
							string selectedVpotType = Tools.FixSeparators(Uri.UnescapeDataString(propertyValue).Replace(@"C:\fakepath\", ""), false);

							// The test uses the normalized value, so the same file reported with
							// the prefix or with escaping is not treated as a change.
							if (selectedVpotType != settings.Rotate_Knob_Selected_Type)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Knob_Selected_Type - '{settings.Rotate_Knob_Selected_Type}' => '{selectedVpotType}']");
								}
								settings.Rotate_Knob_Selected_Type = selectedVpotType;
								// Set only on a real change. From here on, both "rcsd" and "rcsf"
								// in this payload are skipped, because the knob and fader type
								// keys share this one guard.
								sendTypeSelectorSave = true;

								reuploadAllFaders = true;
								reuploadAllTitles = true;
								settingsChanged = true;
								// After a type is picked by file, the add-design path is cleared.
								settings.Rotate_Knob_AddDesign_Path = string.Empty;

								if (selectedVpotType != GlobalSettings.globalSettings.selectedDialVpotType)
								{
									GlobalSettings.globalSettings.selectedDialVpotType = selectedVpotType;
									sendSave = true;
								}
							}
						}
						break;
					case "rcaf":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							// Same normalization as the knob type. The selection is also mirrored
							// into the shared settings.
							string selectedFaderType = Tools.FixSeparators(Uri.UnescapeDataString(propertyValue).Replace(@"C:\fakepath\", ""), false);
							if (selectedFaderType != settings.Rotate_Fader_Selected_Type)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Fader_Selected_Type - '{settings.Rotate_Fader_Selected_Type}' => '{selectedFaderType}']");
								}
								settings.Rotate_Fader_Selected_Type = selectedFaderType;

								reuploadAllFaders = true;
								// This guard is shared with "rcad", so a fader file pick also
								// blocks a later plain knob type key, and a knob file pick blocks
								// a later plain fader type key.
								sendTypeSelectorSave = true;
								reuploadAllTitles = true;
								settingsChanged = true;
								// Clears the fader add-design path, as the knob case does for its
								// own path.
								settings.Rotate_Fader_AddDesign_Path = string.Empty;

								if (selectedFaderType != GlobalSettings.globalSettings.selectedDialFaderType)
								{
									GlobalSettings.globalSettings.selectedDialFaderType = selectedFaderType;
									sendSave = true;
								}
							}
						}
						break;
					case "rckf":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							// A value that bool.TryParse rejects, such as 'yes', is dropped with
							// no log entry.
							if (bool.TryParse(propertyValue, out bool disableFake))
							{
								if (disableFake != settings.Rotate_Knob_Display_Full)
								{
									if (StreamDeckLogger.MyLogger.ShouldILog)
									{
										StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Knob_Display_Full - '{settings.Rotate_Knob_Display_Full}' => '{propertyValue}']");
									}
									// The parsed bool is stored, not the raw string, so the next
									// call compares bool values.
									settings.Rotate_Knob_Display_Full = disableFake;

									requestLabelUpdate = true;
									reuploadAllTitles = true;
									settingsChanged = true;
								}
							}
						}
						break;
					case "rckh":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							if (bool.TryParse(propertyValue, out bool disableFake))
							{
								// Full and half display are separate flags. Nothing in this method
								// keeps them exclusive, so both can be true at once.
								if (disableFake != settings.Rotate_Knob_Display_Half)
								{
									if (StreamDeckLogger.MyLogger.ShouldILog)
									{
										StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Knob_Display_Half - '{settings.Rotate_Knob_Display_Half}' => '{propertyValue}']");
									}
									settings.Rotate_Knob_Display_Half = disableFake;

									requestLabelUpdate = true;
									reuploadAllTitles = true;
									settingsChanged = true;
								}
							}
						}
						break;
					case "rst":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Rotate_Selected_Text)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Selected_Text - '{settings.Rotate_Selected_Text}' => '{propertyValue}']");
							}
							settings.Rotate_Selected_Text = propertyValue;

							// A change of selected text reloads translations as well as titles, as
							// a change of command type does.
							reuploadAllTranslations = true;
							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "rtx1":
						// Empty color values are ignored, so a color cannot be cleared from the
						// panel.
						if (propertyValue != settings.Rotate_Value_Color)
						{
							if (!String.IsNullOrWhiteSpace(propertyValue))
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Value_Color - '{settings.Rotate_Value_Color}' => '{propertyValue}']");
								}
								settings.Rotate_Value_Color = propertyValue;

								reuploadAllTitles = true;
								// Marks this round's final save to run on the background thread.
								colorIsChanged = true;
								settingsChanged = true;
							}
						}
						break;
					case "rn1":
						// Unlike most fields, the title text accepts an empty value, so the title
						// can be cleared.
						if (propertyValue != settings.Rotate_TitleText)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_TitleText - '{settings.Rotate_TitleText}' => '{propertyValue}']");
							}
							// For example, with 'Vol' stored, a received '' passes the check and
							// clears the title.
							settings.Rotate_TitleText = propertyValue;

							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "rnx1":
						if (propertyValue != settings.Rotate_Title_Color)
						{
							if (!String.IsNullOrWhiteSpace(propertyValue))
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Title_Color - '{settings.Rotate_Title_Color}' => '{propertyValue}']");
								}

								settings.Rotate_Title_Color = propertyValue;

								// Every color key sets colorIsChanged. A payload with any color
								// change therefore saves on the background thread, even if it also
								// changed other fields.
								reuploadAllTitles = true;
								colorIsChanged = true;
								settingsChanged = true;
							}
						}
						break;
					case "rny1":
						if (propertyValue != settings.Rotate_Title_Background)
						{
							if (!String.IsNullOrWhiteSpace(propertyValue))
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Title_Background - '{settings.Rotate_Title_Background}' => '{propertyValue}']");
								}
								
								settings.Rotate_Title_Background = propertyValue;

								// The background color joins the value and title colors in
								// steering the final save.
								reuploadAllTitles = true;
								colorIsChanged = true;
								settingsChanged = true;
							}
						}
						break;
					case "rsm1":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							if (propertyValue != settings.Rotate_Selected_AvoidCollision)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Selected_AvoidCollision - '{settings.Rotate_Selected_AvoidCollision}' => '{propertyValue}']");
								}
								settings.Rotate_Selected_AvoidCollision = propertyValue;

								// Affects only titles, so no fader or translation reload is
								// requested.
								reuploadAllTitles = true;
								settingsChanged = true;
							}
						}
						break;
					case "rf":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							// File paths get the same fakepath strip and unescape, but without
							// separator normalization.
							string trFilePath = Uri.UnescapeDataString(propertyValue).Replace(@"C:\fakepath\", "");

							// The test uses the stripped path, so picking the same file again does
							// not reload translations.
							if (trFilePath != settings.Rotate_TranslationFileFullPath)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_TranslationFileFullPath - '{settings.Rotate_TranslationFileFullPath}' => '{trFilePath}']");
								}
								settings.Rotate_TranslationFileFullPath = trFilePath;

								reuploadAllTranslations = true;
								reuploadAllTitles = true;
								settingsChanged = true;
							}
						}
						break;
					case "srtp":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							if (propertyValue != settings.Rotate_SelectedTitlePosition)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_SelectedTitlePosition - '{settings.Rotate_SelectedTitlePosition}' => '{propertyValue}']");
								}
								settings.Rotate_SelectedTitlePosition = propertyValue;

								reuploadAllTitles = true;
								// A title position change only marks titles for redraw.
								settingsChanged = true;
							}
						}
						break;
					case "a20":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							if (propertyValue != settings.Rotate_SelectedStepType)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_SelectedStepType - '{settings.Rotate_SelectedStepType}' => '{propertyValue}']");
								}
								settings.Rotate_SelectedStepType = propertyValue;

								reuploadAllTitles = true;
								// A step type change only marks titles for redraw. It does not
								// rescale the stored step value.
								settingsChanged = true;
							}
						}
						break;
					case "l01":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							if (bool.TryParse(propertyValue, out bool newCustomLayout_Use))
							{
								if (newCustomLayout_Use != settings.CustomLayout_Use)
								{
									if (StreamDeckLogger.MyLogger.ShouldILog)
									{
										StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} CustomLayout_Use - '{settings.CustomLayout_Use}' => '{propertyValue}']");
									}
									settings.CustomLayout_Use = newCustomLayout_Use;
									// This flag flip both redraws titles and re-prepares the
									// layout file at once. Whether the watcher then moves depends
									// on the GetLayout comparison after the loop.
									requestLabelUpdate = true;
									reuploadAllTitles = true;
									settingsChanged = true;
									// The layout file is re-prepared at once. Watcher reattachment
									// happens after the loop, based on GetLayout.
									PrepareLayoutFile();
								}
							}
						}
						break;
					case "l03":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							string newFilePath = Uri.UnescapeDataString(propertyValue).Replace(@"C:\fakepath\", "");
							if (newFilePath != settings.CustomLayout_Fullpath)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} CustomLayout_Fullpath - '{settings.CustomLayout_Fullpath}' => '{newFilePath}']");
								}
								// Only the path is stored here. Which file is watched afterwards
								// depends on what GetLayout returns after the loop.
								settings.CustomLayout_Fullpath = newFilePath;

								reuploadAllTitles = true;
								settingsChanged = true;
								PrepareLayoutFile();
							}
						}
						break;
					case "rpsa":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_Selected_Command_Type)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_Selected_Command_Type - '{settings.RotateWP_Selected_Command_Type}' => '{propertyValue}']");
							}
                            // Same rule as for the rotate type. The rescale after the loop reads
                            // the new RotateWP type.
                            forceWPMaxMinStepSave = (IsHighValue(propertyValue) != IsHighValue(settings.RotateWP_Selected_Command_Type));
                            settings.RotateWP_Selected_Command_Type = propertyValue;

							// Unlike the rotate command type, this change does not request a fader
							// reload.
							reuploadAllTranslations = true;
							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "rpcn":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_CC_Number)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CC_Number - '{settings.RotateWP_CC_Number}' => '{propertyValue}']");
							}
							settings.RotateWP_CC_Number = propertyValue;

							reuploadAllTitles = true;
							// Unlike the rotate CC number, the RotateWP number also sets
							// requestLabelUpdate.
							requestLabelUpdate = true;
							settingsChanged = true;
						}
						break;
					case "rpch":
					// Same first-wins rule as the rotate channel, using forceWPChValueRead.
					case "rpch1":
						if (!forceWPChValueRead && !String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_CC_Channel)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CC_Channel - '{settings.RotateWP_CC_Channel}' => '{propertyValue}']");
							}
							settings.RotateWP_CC_Channel = propertyValue;
							settings.RotateWP_CC_Channel_PBPCCP = propertyValue;
							// The same rule applies as for "rch"/"rch1": a value equal to the
							// stored one does not close the guard.
							forceWPChValueRead = true;

							reuploadAllTitles = true;
							requestLabelUpdate = true;
							settingsChanged = true;
						}
						break;
					case "rpcm":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_CC_Min)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CC_Min - '{settings.RotateWP_CC_Min}' => '{propertyValue}']");
							}
							// The RotateWP minimum and maximum are stored as unchecked strings,
							// like the rotate range. They are rescaled after the loop when
							// forceWPMaxMinStepSave is set.
							settings.RotateWP_CC_Min = propertyValue;

							settingsChanged = true;
						}
						break;
					case "rpcx":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_CC_Max)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CC_Max - '{settings.RotateWP_CC_Max}' => '{propertyValue}']");
							}
							settings.RotateWP_CC_Max = propertyValue;

							settingsChanged = true;
						}
						break;
					case "rpcs":
						// Only the first accepted step value in a payload is applied.
						// sendWheelStepDefaultSave blocks any later one.
						if (!sendWheelStepDefaultSave && !String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_CC_Step)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CC_Step - '{settings.RotateWP_CC_Step}' => '{propertyValue}']");
							}
							// The guard closes only inside the change block, so a first key that
							// carries the stored value leaves a later key free to apply.
							sendWheelStepDefaultSave = true;
							settings.RotateWP_CC_Step = propertyValue;

							settingsChanged = true;
						}
						break;
					case "rpwc":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_CW_Control)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CW_Control - '{settings.RotateWP_CW_Control}' => '{propertyValue}']");
							}
							// The RotateWP clockwise and counter-clockwise fields only mark the
							// settings as changed, like their rotate counterparts.
							settings.RotateWP_CW_Control = propertyValue;
							
							settingsChanged = true;
						}
						break;
					case "rpwv":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_CW_Value)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CW_Value - '{settings.RotateWP_CW_Value}' => '{propertyValue}']");
							}
							settings.RotateWP_CW_Value = propertyValue;

							settingsChanged = true;
						}
						break;
					case "rpwh":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_CW_Channel)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CW_Channel - '{settings.RotateWP_CW_Channel}' => '{propertyValue}']");
							}
							settings.RotateWP_CW_Channel = propertyValue;

							settingsChanged = true;
						}
						break;
					case "rpcc":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_CCW_Control)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CCW_Control - '{settings.RotateWP_CCW_Control}' => '{propertyValue}']");
							}
							settings.RotateWP_CCW_Control = propertyValue;

							settingsChanged = true;
						}
						break;
					case "rpcv":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_CCW_Value)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CCW_Value - '{settings.RotateWP_CCW_Value}' => '{propertyValue}']");
							}
							settings.RotateWP_CCW_Value = propertyValue;

							settingsChanged = true;
						}
						break;
					case "rpcy":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_CCW_Channel)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CCW_Channel - '{settings.RotateWP_CCW_Channel}' => '{propertyValue}']");
							}
							settings.RotateWP_CCW_Channel = propertyValue;

							settingsChanged = true;
						}
						break;
					case "rsdi":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_Selected_Display)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_Selected_Display - '{settings.RotateWP_Selected_Display}' => '{propertyValue}']");
							}
							settings.RotateWP_Selected_Display = propertyValue;

							// A change of RotateWP display redraws titles only. The display type
							// key "rsd", by contrast, also reloads faders and updates the global
							// copy.
							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "rpst":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.RotateWP_Selected_Text)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_Selected_Text - '{settings.RotateWP_Selected_Text}' => '{propertyValue}']");
							}
							settings.RotateWP_Selected_Text = propertyValue;

							reuploadAllTranslations = true;
							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "rpf":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							string trFilePath = Uri.UnescapeDataString(propertyValue).Replace(@"C:\fakepath\", "");

							if (trFilePath != settings.RotateWP_TranslationFileFullPath)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_TranslationFileFullPath - '{settings.RotateWP_TranslationFileFullPath}' => '{trFilePath}']");
								}
								// The test and the store use the stripped path, as the rotate
								// translation path does.
								settings.RotateWP_TranslationFileFullPath = trFilePath;

								reuploadAllTranslations = true;
								reuploadAllTitles = true;
								settingsChanged = true;
							}
						}
						break;
					case "a22":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							if (propertyValue != settings.RotateWP_SelectedStepType)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_SelectedStepType - '{settings.RotateWP_SelectedStepType}' => '{propertyValue}']");
								}
								settings.RotateWP_SelectedStepType = propertyValue;

								// As with "a20", a step type change only redraws titles.
								reuploadAllTitles = true;
								settingsChanged = true;
							}
						}
						break;
					case "ppsa":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Press_Selected_Command_Type)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Press_Selected_Command_Type - '{settings.Press_Selected_Command_Type}' => '{propertyValue}']");
							}
							// For press and tap types the rescale is triggered only when NRPN is
							// involved on either side. Press, tap-left and tap-right each have
							// their own flag, and each rescale uses its own type.
							forcePressMaxMinStepSave = propertyValue == "NRPN" || settings.Press_Selected_Command_Type == "NRPN";
							// The flag is already computed from the old type. The comparison is
							// case-sensitive, so a change between two values that are not exactly
							// "NRPN" leaves it false, and 'nrpn' does not count.
							settings.Press_Selected_Command_Type = propertyValue;

							// A change of press type redraws titles only. It requests no
							// translation or fader reload.
							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "ppcn":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Press_CC_Number)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Press_CC_Number - '{settings.Press_CC_Number}' => '{propertyValue}']");
							}
							settings.Press_CC_Number = propertyValue;

							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "ppch":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Press_CC_Channel)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Press_CC_Channel - '{settings.Press_CC_Channel}' => '{propertyValue}']");
							}
							// Unlike the rotate channel, the press channel has a single key and no
							// PBPCCP copy.
							settings.Press_CC_Channel = propertyValue;

							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "ppscf":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Press_Selected_ButtonType)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Press_Selected_ButtonType - '{settings.Press_Selected_ButtonType}' => '{propertyValue}']");
							}
							// A button type change only marks the settings as changed, with no
							// redraw requested.
							settings.Press_Selected_ButtonType = propertyValue;

							settingsChanged = true;
						}
						break;
					case "ppcon":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Press_onValue)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Press_onValue - '{settings.Press_onValue}' => '{propertyValue}']");
							}
							// The on and off values are stored as strings. After the loop they are
							// rescaled only if the press type change involved "NRPN".
							settings.Press_onValue = propertyValue;

							settingsChanged = true;
						}
						break;
					case "ppcof":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Press_offValue)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Press_offValue - '{settings.Press_offValue}' => '{propertyValue}']");
							}
							settings.Press_offValue = propertyValue;

							settingsChanged = true;
						}
						break;
					case "ppcao":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							// A value bool.TryParse rejects leaves the stored flag as it was, with
							// no log entry.
							if (bool.TryParse(propertyValue, out bool newpress_AllAboveIsOn))
							{
								if (!String.IsNullOrWhiteSpace(propertyValue) && newpress_AllAboveIsOn != settings.Press_AllAboveIsOn)
								{
									if (StreamDeckLogger.MyLogger.ShouldILog)
									{
										StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Press_AllAboveIsOn - '{settings.Press_AllAboveIsOn}' => '{propertyValue}']");
									}
									settings.Press_AllAboveIsOn = newpress_AllAboveIsOn;

									settingsChanged = true;
								}
							}
						}
						break;
					case "smc_tl":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Tap_Left_Selected_Command_Type)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_Selected_Command_Type - '{settings.Tap_Left_Selected_Command_Type}' => '{propertyValue}']");
							}
							// Computed from the stored type before the next line overwrites it.
							// Swapping the two lines would compare the new type with itself, so
							// only a new "NRPN" would set the flag.
							forceTapLeftMaxMinStepSave = propertyValue == "NRPN" || settings.Tap_Left_Selected_Command_Type == "NRPN";
							settings.Tap_Left_Selected_Command_Type = propertyValue;

							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "cn_tl":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Tap_Left_CC_Number)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_CC_Number - '{settings.Tap_Left_CC_Number}' => '{propertyValue}']");
							}
							// The tap-left CC number, channel, button type and on/off values
							// follow the same store pattern as their press counterparts.
							settings.Tap_Left_CC_Number = propertyValue;

							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "ch_tl":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Tap_Left_CC_Channel)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_CC_Channel - '{settings.Tap_Left_CC_Channel}' => '{propertyValue}']");
							}
							settings.Tap_Left_CC_Channel = propertyValue;

							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "sf_tl":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Tap_Left_Selected_ButtonType)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_Selected_ButtonType - '{settings.Tap_Left_Selected_ButtonType}' => '{propertyValue}']");
							}
							settings.Tap_Left_Selected_ButtonType = propertyValue;

							settingsChanged = true;
						}
						break;
					case "on_tl":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Tap_Left_onValue)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_onValue - '{settings.Tap_Left_onValue}' => '{propertyValue}']");
							}
							// Stored as received. It is rescaled after the loop only when
							// forceTapLeftMaxMinStepSave is set.
							settings.Tap_Left_onValue = propertyValue;

							settingsChanged = true;
						}
						break;
					case "of_tl":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Tap_Left_offValue)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_offValue - '{settings.Tap_Left_offValue}' => '{propertyValue}']");
							}
							settings.Tap_Left_offValue = propertyValue;

							settingsChanged = true;
						}
						break;
					case "ao_tl":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							if (bool.TryParse(propertyValue, out bool tap_Left_AllAboveIsOn))
							{
								if (!String.IsNullOrWhiteSpace(propertyValue) && tap_Left_AllAboveIsOn != settings.Tap_Left_AllAboveIsOn)
								{
									if (StreamDeckLogger.MyLogger.ShouldILog)
									{
										StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_AllAboveIsOn - '{settings.Tap_Left_AllAboveIsOn}' => '{propertyValue}']");
									}
									settings.Tap_Left_AllAboveIsOn = tap_Left_AllAboveIsOn;

									settingsChanged = true;
								}
							}
						}
						break;
					case "i_tl":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							if (bool.TryParse(propertyValue, out bool tap_Left_ShowStateIcon))
							{
								if (!String.IsNullOrWhiteSpace(propertyValue) && tap_Left_ShowStateIcon != settings.Tap_Left_ShowStateIcon)
								{
									if (StreamDeckLogger.MyLogger.ShouldILog)
									{
										StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_ShowStateIcon - '{settings.Tap_Left_ShowStateIcon}' => '{propertyValue}']");
									}
									settings.Tap_Left_ShowStateIcon = tap_Left_ShowStateIcon;
									// Showing the state icon changes what is drawn, so labels and
									// titles are both flagged.
									requestLabelUpdate = true;
									reuploadAllTitles = true;
									settingsChanged = true;
								}
							}
						}
						break;
					case "ion_tl":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							string onIconPath = Uri.UnescapeDataString(propertyValue).Replace(@"C:\fakepath\", "");

							// The test uses the stripped path, so the same file picked again does
							// not count as a change.
							if (onIconPath != settings.Tap_Left_OnIconPath)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_OnIconPath - '{settings.Tap_Left_OnIconPath}' => '{onIconPath}']");
								}
								settings.Tap_Left_OnIconPath = onIconPath;
								// The image is set to the same path as the icon path.
								settings.Tap_Left_OnIconImage = onIconPath;

								reuploadAllTitles = true;
								settingsChanged = true;
							}
						}
						break;
					case "iof_tl":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							string offIconPath = Uri.UnescapeDataString(propertyValue).Replace(@"C:\fakepath\", "");

							if (offIconPath != settings.Tap_Left_OffIconPath)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_OffIconPath - '{settings.Tap_Left_OffIconPath}' => '{offIconPath}']");
								}
								// As with the on icon, the image field gets the same stripped path
								// as the path field.
								settings.Tap_Left_OffIconPath = offIconPath;
								settings.Tap_Left_OffIconImage = offIconPath;

								reuploadAllTitles = true;
								settingsChanged = true;
							}
						}
						break;
					case "sli_tl":
						// Left and right large-icon flags are always kept equal. The first
						// accepted key in a payload sets both, and sendTapLargeIconsSave blocks
						// the other side's key.
						if (!String.IsNullOrWhiteSpace(propertyValue) && !sendTapLargeIconsSave)
						{
							if (bool.TryParse(propertyValue, out bool tap_Left_LargeIcons))
							{
								if (!String.IsNullOrWhiteSpace(propertyValue) && tap_Left_LargeIcons != settings.Tap_Left_ShowLargeIcons)
								{
									if (StreamDeckLogger.MyLogger.ShouldILog)
									{
										StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_ShowLargeIcons - '{settings.Tap_Left_ShowLargeIcons}' => '{propertyValue}']");
									}
									// For example, with false stored on both sides and a payload
									// of "sli_tl" = 'true' followed by "sli_t" = 'true', this case
									// sets both sides to true and the guard skips the right side.
									settings.Tap_Left_ShowLargeIcons = tap_Left_LargeIcons;
									settings.Tap_Right_ShowLargeIcons = tap_Left_LargeIcons;
									sendTapLargeIconsSave = true;
									requestLabelUpdate = true;
									reuploadAllTitles = true;
									settingsChanged = true;
								}
							}
						}
						break;
					case "smc_t":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Tap_Right_Selected_Command_Type)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_Selected_Command_Type - '{settings.Tap_Right_Selected_Command_Type}' => '{propertyValue}']");
							}
							// Same rule as the tap-left type: the flag is computed from the stored
							// type before it is replaced, and it is tested case-sensitively
							// against "NRPN".
							forceTapRightMaxMinStepSave = propertyValue == "NRPN" || settings.Tap_Right_Selected_Command_Type == "NRPN";
							settings.Tap_Right_Selected_Command_Type = propertyValue;

							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "cn_t":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Tap_Right_CC_Number)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_CC_Number - '{settings.Tap_Right_CC_Number}' => '{propertyValue}']");
							}
							settings.Tap_Right_CC_Number = propertyValue;

							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "ch_t":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Tap_Right_CC_Channel)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_CC_Channel - '{settings.Tap_Right_CC_Channel}' => '{propertyValue}']");
							}
							// The tap-right fields mirror tap-left. Nothing here copies values
							// between the two sides, apart from the large-icon flag.
							settings.Tap_Right_CC_Channel = propertyValue;

							reuploadAllTitles = true;
							settingsChanged = true;
						}
						break;
					case "sf_t":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Tap_Right_Selected_ButtonType)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_Selected_ButtonType - '{settings.Tap_Right_Selected_ButtonType}' => '{propertyValue}']");
							}
							settings.Tap_Right_Selected_ButtonType = propertyValue;

							settingsChanged = true;
						}
						break;
					case "on_t":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Tap_Right_onValue)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_onValue - '{settings.Tap_Right_onValue}' => '{propertyValue}']");
							}
							settings.Tap_Right_onValue = propertyValue;

							settingsChanged = true;
						}
						break;
					case "of_t":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.Tap_Right_offValue)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_offValue - '{settings.Tap_Right_offValue}' => '{propertyValue}']");
							}
							settings.Tap_Right_offValue = propertyValue;

							settingsChanged = true;
						}
						break;
					case "ao_t":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							if (bool.TryParse(propertyValue, out bool tap_Right_AllAboveIsOn))
							{
								if (!String.IsNullOrWhiteSpace(propertyValue) && tap_Right_AllAboveIsOn != settings.Tap_Right_AllAboveIsOn)
								{
									if (StreamDeckLogger.MyLogger.ShouldILog)
									{
										StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_AllAboveIsOn - '{settings.Tap_Right_AllAboveIsOn}' => '{propertyValue}']");
									}
									settings.Tap_Right_AllAboveIsOn = tap_Right_AllAboveIsOn;

									settingsChanged = true;
								}
							}
						}
						break;
					case "i_t":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							if (bool.TryParse(propertyValue, out bool tap_Right_ShowStateIcon))
							{
								if (!String.IsNullOrWhiteSpace(propertyValue) && tap_Right_ShowStateIcon != settings.Tap_Right_ShowStateIcon)
								{
									if (StreamDeckLogger.MyLogger.ShouldILog)
									{
										StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_ShowStateIcon - '{settings.Tap_Right_ShowStateIcon}' => '{propertyValue}']");
									}
									// Showing the state icon raises the same flags as on the left
									// side.
									settings.Tap_Right_ShowStateIcon = tap_Right_ShowStateIcon;
									requestLabelUpdate = true;

									reuploadAllTitles = true;
									settingsChanged = true;
								}
							}
						}
						break;
					case "ion_t":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							string onIconPath = Uri.UnescapeDataString(propertyValue).Replace(@"C:\fakepath\", "");

							if (onIconPath != settings.Tap_Right_OnIconPath)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_OnIconPath - '{settings.Tap_Right_OnIconPath}' => '{onIconPath}']");
								}
								settings.Tap_Right_OnIconPath = onIconPath;
								// The image field gets the same stripped path as the path field,
								// as on the left side.
								settings.Tap_Right_OnIconImage = onIconPath;

								reuploadAllTitles = true;
								settingsChanged = true;
							}
						}
						break;
					case "iof_t":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							string offIconPath = Uri.UnescapeDataString(propertyValue).Replace(@"C:\fakepath\", "");

							if (offIconPath != settings.Tap_Right_OffIconPath)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_OffIconPath - '{settings.Tap_Right_OffIconPath}' => '{offIconPath}']");
								}
								settings.Tap_Right_OffIconPath = offIconPath;
								settings.Tap_Right_OffIconImage = offIconPath;

								reuploadAllTitles = true;
								settingsChanged = true;
							}
						}
						break;
					case "sli_t":
						// Mirror of the left large-icon case, with the same first-wins rule.
						if (!String.IsNullOrWhiteSpace(propertyValue) && !sendTapLargeIconsSave)
						{
							if (bool.TryParse(propertyValue, out bool tap_Right_LargeIcons))
							{
								if (!String.IsNullOrWhiteSpace(propertyValue) && tap_Right_LargeIcons != settings.Tap_Right_ShowLargeIcons)
								{
									if (StreamDeckLogger.MyLogger.ShouldILog)
									{
										StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_ShowLargeIcons - '{settings.Tap_Left_ShowLargeIcons}' => '{propertyValue}']");
									}
									// Both sides are written, so after this case the left and
									// right flags hold the same value whichever key arrived first.
									settings.Tap_Right_ShowLargeIcons = tap_Right_LargeIcons;
									settings.Tap_Left_ShowLargeIcons = tap_Right_LargeIcons;
									sendTapLargeIconsSave = true;
									
									requestLabelUpdate = true;
									reuploadAllTitles = true;
									settingsChanged = true;
								}
							}
						}
						break;
					case "el":
						if (!String.IsNullOrWhiteSpace(propertyValue))
						{
							// The parse and the change test share one condition, so an unparsable
							// value and an unchanged value are both skipped without a log entry.
							if (bool.TryParse(propertyValue, out bool enableL) && settings.enableLogging != enableL)
							{
								if (StreamDeckLogger.MyLogger.ShouldILog)
								{
									StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} EnableLogging - '{settings.enableLogging}' => '{propertyValue}']");
								}
								// Logging is switched through a trigger file that is created or
								// deleted to match the new flag.
								settings.enableLogging = enableL;
								// The trigger file follows the new flag: it is created when
								// logging is turned on and deleted when it is turned off.
								if (settings.enableLogging)
								{
									StreamDeckLogger.MyLogger.CreateLogTriggerFile();
								}
								else
								{
									StreamDeckLogger.MyLogger.DeleteLogTriggerFile();
								}
								// The logging flag is stored per action only. It is not copied to
								// the global settings.
								settingsChanged = true;
							}
						}
						break;
					case "smi":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.selectedMidiInPort)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} selectedMidiInPort - '{settings.selectedMidiInPort}' => '{propertyValue}']");
							}
							settings.selectedMidiInPort = propertyValue;
							// The port is prepared immediately. The connection is rebuilt after
							// the loop.
							PrepareMidiInPort();

							// The reconnect is put off until after the loop, so it sees both ports
							// if the payload also changes the output port.
							reuploadMidiSetup = true;
							settingsChanged = true;

							if (propertyValue != GlobalSettings.globalSettings.selectedMidiInPort)
							{
								GlobalSettings.globalSettings.selectedMidiInPort = propertyValue;
								sendSave = true;
							}
						}
						break;
					case "smo":
						if (!String.IsNullOrWhiteSpace(propertyValue) && propertyValue != settings.selectedMidiOutPort)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
							{
								StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} selectedMidiOutPort - '{settings.selectedMidiOutPort}' => '{propertyValue}']");
							}
							settings.selectedMidiOutPort = propertyValue;
							// Prepared inside the loop like the input port. A payload carrying
							// both ports prepares each port once and reconnects once after the
							// loop.
							PrepareMidiOutPort();
							reuploadMidiSetup = true;
							settingsChanged = true;

							if (propertyValue != GlobalSettings.globalSettings.selectedMidiOutPort)
							{
								GlobalSettings.globalSettings.selectedMidiOutPort = propertyValue;
								sendSave = true;
							}
						}
						break;
					// Unknown keys are only logged. They never set settingsChanged.
					default:
						if (StreamDeckLogger.MyLogger.ShouldILog)
						{
							// The raw key and value are written to the log, so keys sent by the
							// panel but not handled here can be seen.
							StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} Unknown property: {propertyName} - {propertyValue}]");
						}
						break;
				}
			}

			// A changed layout counts as a change even if no property case reported one.
			string layoutSettingsFile = GetLayout();
			// If a key changed nothing but GetLayout now returns another file, this line alone
			// lets the round go on and move the watcher.
			settingsChanged = settingsChanged || oldLayout != layoutSettingsFile;

			// With no change, the method returns here, so nothing below runs: no rescale,
			// reattach, reupload or save.
			if (!settingsChanged)
			{
				// A round with no change is logged only at the second log level.
				if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
				{
					StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Dial:ReceivedSettings [{Connection.ContextId} No changes made]");
				}
				return;
			}

			// Cancels any pending background save before this round decides how to save. This
			// stops an older save from running after the new settings.
			SaveThreadToken?.Cancel();
			// The branch is chosen by the type now stored, not by the flag. The flag says only
			// that the scale must change.
			if (forceMaxMinStepSave)
			{
                if (IsHighValue(settings.Rotate_Selected_Command_Type))
                {
                    // Rescales the rotate range when the command type moves to or from a
                    // high-resolution type. For example, 64 becomes 64 * 16383 / 127 = 8256, and
                    // 8256 scales back down to exactly 64. Integer division truncates, so 100
                    // becomes 12899 and then comes back as 99: a round trip can lose one step.
                    // Math.Min clamps results above 16383.
                    settings.Rotate_CC_Max = (Math.Min((Tools.GetInt(settings.Rotate_CC_Max) * 16383) / 127, 16383)).ToString();
                    // The minimum and the step use the same formula. For example, a step of 1
                    // becomes 1 * 16383 / 127 = 129 exactly.
                    settings.Rotate_CC_Min = (Math.Min((Tools.GetInt(settings.Rotate_CC_Min) * 16383) / 127, 16383)).ToString();
                    settings.Rotate_CC_Step = (Math.Min((Tools.GetInt(settings.Rotate_CC_Step) * 16383) / 127, 16383)).ToString();
                }
                else
                {
                    // Scales down to 0..127, for example 16383 * 127 / 16383 = 127 and 8000 * 127
                    // / 16383 = 62. Any value above 16383 is clamped to 127.
                    settings.Rotate_CC_Max = (Math.Min((Tools.GetInt(settings.Rotate_CC_Max) * 127) / 16383, 127)).ToString();
                    // For example, a minimum of 100 becomes 100 * 127 / 16383 = 0, since 12700 /
                    // 16383 truncates to zero.
                    settings.Rotate_CC_Min = (Math.Min((Tools.GetInt(settings.Rotate_CC_Min) * 127) / 16383, 127)).ToString();
                    // For example, a step of 129 scales back to 129 * 127 / 16383 = 1, undoing the
                    // upward example above.
                    settings.Rotate_CC_Step = (Math.Min((Tools.GetInt(settings.Rotate_CC_Step) * 127) / 16383, 127)).ToString();
                }
            }
			// The same rescale for the RotateWP range, driven by the RotateWP type stored by
			// "rpsa".
			if (forceWPMaxMinStepSave)
			{
                // The branch is chosen by the RotateWP type now stored, not by the rotate type.
                if (IsHighValue(settings.RotateWP_Selected_Command_Type))
                {
                    settings.RotateWP_CC_Max = (Math.Min((Tools.GetInt(settings.RotateWP_CC_Max) * 16383) / 127, 16383)).ToString();
                    settings.RotateWP_CC_Min = (Math.Min((Tools.GetInt(settings.RotateWP_CC_Min) * 16383) / 127, 16383)).ToString();
                    settings.RotateWP_CC_Step = (Math.Min((Tools.GetInt(settings.RotateWP_CC_Step) * 16383) / 127, 16383)).ToString();
                }
                else
                {
                    settings.RotateWP_CC_Max = (Math.Min((Tools.GetInt(settings.RotateWP_CC_Max) * 127) / 16383, 127)).ToString();
                    settings.RotateWP_CC_Min = (Math.Min((Tools.GetInt(settings.RotateWP_CC_Min) * 127) / 16383, 127)).ToString();
                    settings.RotateWP_CC_Step = (Math.Min((Tools.GetInt(settings.RotateWP_CC_Step) * 127) / 16383, 127)).ToString();
                }
            }
			if (forcePressMaxMinStepSave)
			{
                // Scales the on/off values with the same formulas as the rotate range, for example
                // 127 becomes 16383 and 16383 becomes 127.
                if (IsHighValue(settings.Press_Selected_Command_Type))
                {
                    // For example, an on value of 1 becomes 129 and an off value of 0 stays 0.
                    settings.Press_onValue = (Math.Min((Tools.GetInt(settings.Press_onValue) * 16383) / 127, 16383)).ToString();
                    settings.Press_offValue = (Math.Min((Tools.GetInt(settings.Press_offValue) * 16383) / 127, 16383)).ToString();
                }
                else
                {
                    // For example, 8192 becomes 8192 * 127 / 16383 = 63, because 1040384 / 16383
                    // truncates to 63.
                    settings.Press_onValue = (Math.Min((Tools.GetInt(settings.Press_onValue) * 127) / 16383, 127)).ToString();
                    settings.Press_offValue = (Math.Min((Tools.GetInt(settings.Press_offValue) * 127) / 16383, 127)).ToString();
                }
            }
			// The tap sides rescale independently. A type change on one side leaves the other
			// side's on and off values unchanged.
			if (forceTapLeftMaxMinStepSave)
			{
                if (IsHighValue(settings.Tap_Left_Selected_Command_Type))
                {
                    settings.Tap_Left_onValue = (Math.Min((Tools.GetInt(settings.Tap_Left_onValue) * 16383) / 127, 16383)).ToString();
                    settings.Tap_Left_offValue = (Math.Min((Tools.GetInt(settings.Tap_Left_offValue) * 16383) / 127, 16383)).ToString();
                }
                else
                {
                    settings.Tap_Left_onValue = (Math.Min((Tools.GetInt(settings.Tap_Left_onValue) * 127) / 16383, 127)).ToString();
                    settings.Tap_Left_offValue = (Math.Min((Tools.GetInt(settings.Tap_Left_offValue) * 127) / 16383, 127)).ToString();
                }
            }
			if (forceTapRightMaxMinStepSave)
			{
                // The branch is chosen by the tap-right type now stored, as on the left side.
                if (IsHighValue(settings.Tap_Right_Selected_Command_Type))
                {
                    settings.Tap_Right_onValue = (Math.Min((Tools.GetInt(settings.Tap_Right_onValue) * 16383) / 127, 16383)).ToString();
                    settings.Tap_Right_offValue = (Math.Min((Tools.GetInt(settings.Tap_Right_offValue) * 16383) / 127, 16383)).ToString();
                }
                else
                {
                    settings.Tap_Right_onValue = (Math.Min((Tools.GetInt(settings.Tap_Right_onValue) * 127) / 16383, 127)).ToString();
                    settings.Tap_Right_offValue = (Math.Min((Tools.GetInt(settings.Tap_Right_offValue) * 127) / 16383, 127)).ToString();
                }
            }
            // The old layout watcher is detached before the new one is attached, so this action
            // never listens to two layout files.
            if (oldLayout != layoutSettingsFile)
			{
				// The detach uses oldLayout, read before the loop. This is why that value had to
				// be captured before any case ran.
				LayoutFileController.DetachFromLayoutFile(Connection.ContextId, oldLayout, LayoutFileChanged);
				LayoutFileController.AttachToLayoutFile(Connection.ContextId, layoutSettingsFile, LayoutFileChanged);
				// A layout move forces a title redraw even when no title field changed.
				reuploadAllTitles = true;
			}
			// ConnectMidi runs once after all port changes, so changing both ports in one payload
			// reconnects only once.
			if (reuploadMidiSetup)
			{
				ConnectMidi();
				// A reconnect forces a title redraw even when no title field changed.
				reuploadAllTitles = true;
			}
			if (reuploadAllFaders)
			{
				// Reattaches the fader and vpot design watchers with their change handlers. This
				// runs when a type or the display type changed.
				dial_common.HandleFaderVpotAttachement(FaderConfigFileChanged, VpotConfigFileChanged);
			}
			if (reuploadAllTranslations)
			{
				// The translation watchers are reattached first, then the translation names are
				// rebuilt.
				dial_common.HandleTranslationAttachement(TranslationFileChanged);
				PrepareTranslationFileNames();
			}
			// Titles are refreshed after faders, translations and MIDI are reloaded, so the
			// display uses the new data.
			if (reuploadAllTitles)
			{
				// Called before ShowValue(false) in this redraw step.
				GetDisplayObject();
				ShowValue(false);
			}

			// Runs after the refreshes above.
			PrepareThings(false);
			// Color changes are saved on a background thread that can be cancelled by the next
			// settings round. All other changes are saved synchronously.
			if (colorIsChanged)
			{
				// Each background save gets a new token source. The Cancel near the top of the
				// next round that has changes signals this token, which SaveHandler receives
				// through Thread.Start.
				SaveThreadToken = new CancellationTokenSource();
				SaveThread = new Thread(SaveHandler);
				SaveThread.Start(SaveThreadToken.Token);
			}
			else
			{
				// Exactly one of the two save paths runs for this action's settings in each round
				// that has changes.
				SaveSettings();
			}
			// Shared settings are saved only when a case changed a value that differs from the
			// global copy.
			if (sendSave)
			{
				// Runs after the action's own save has been started or finished, and only once per
				// round, however many global values changed.
				SaveGlobalSettings();
			}
		}
	}
}
