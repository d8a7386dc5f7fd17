using BarRaider.SdTools;
using Midi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using TextCopy;

namespace StreamDeck_Midi {
	public partial class PluginActionDialMCU : EncoderBase {

		#region Private Methods

		/// <summary>
		/// Runs when a watched layout file changes on disk: the layout is reloaded before the panel
		/// is rebuilt, so the file check and section markers read the new content.
		/// </summary>
		private void LayoutFileChanged (LayoutFile ef) {
			if (StreamDeckLogger.MyLogger.ShouldILog) {
				StreamDeckLogger.MyLogger.Log (TracingLevel.DEBUG, $"Dial:LayoutFileChanged [{Connection.ContextId} Layout file '{ef.FullPath}'changed]");
			}
			dial_common.ReloadLayout ();
			if (IsVisibleInPropertyInspector) {
				PrepareLayoutFile ();
				SendToPI ();
			}
			// The display is redrawn even when the panel is closed, because the key shows values
			// laid out by the file.
			ShowValue (true);
		}
		/// <summary>
		/// Returns the layout file for this dial. A custom file wins; otherwise the Rotate section
		/// picks fader, bar or V-pot, and RotateWP only ever yields the bar layout. Returns an
		/// empty string when no section matches.
		/// </summary>
		private string GetLayout() {
			if (settings.CustomLayout_Use) {
				return settings.CustomLayout_Fullpath;
			} else {
				if (dial_common.IsSectionActive ("Rotate")) {
					if (dial_common.IsFader ("Rotate")) {
						return Path.Combine (Tools.PluginPath, "Layouts", "ts_fader.json");
					} else if (dial_common.IsBar ("Rotate")) {
						return Path.Combine (Tools.PluginPath, "Layouts", "ts_bar.json");
					} else if (dial_common.IsVPot ("Rotate")) {
						return Path.Combine (Tools.PluginPath, "Layouts", "ts_vpot.json");
					}
				} else if (dial_common.IsSectionActive ("RotateWP")) {
					if (dial_common.IsBar ("RotateWP")) {
						return Path.Combine (Tools.PluginPath, "Layouts", "ts_bar.json");
					}
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// Runs on its own thread with a CancellationToken as its state. It waits up to 500 ms, and
		/// a cancel in that window drops the save, so a burst of changes ends in one save.
		/// </summary>
		private void SaveHandler (object token) {
			try {
				CancellationToken ct = (CancellationToken) token;
				// WaitAny returns early when the token is signalled, so a cancel stops the wait at
				// once instead of after the full 500 ms.
				WaitHandle.WaitAny (new [] { ct.WaitHandle }, TimeSpan.FromMilliseconds (500));

				if (ct.IsCancellationRequested) {
					return;
				}
				if (StreamDeckLogger.MyLogger.ShouldILog) {
					StreamDeckLogger.MyLogger.Log (
						TracingLevel.DEBUG,
						"DialMCU:SaveHandler [" + Connection?.ContextId + " saving settings]"
					);
				}
				// Any exception here, including a bad cast of the token, is swallowed, so a failed
				// save leaves nothing in the log.
				SaveSettings ();
			} catch {

			}
		}
		/// <summary>
		/// Builds the HTML for the translation file labels in the panel. A tick is shown when the
		/// file is found and its steps parse, a warning with the step tooltip when they don't, and
		/// a warning with the path when the file is missing. RotateWP gets a label only when it
		/// differs from Rotate.
		/// </summary>
		private void PrepareRotateTranslationFileName () {
			if (settings.Rotate_selectedArea != "None") {
				if (settings.Rotate_Selected_Text == "TF") {
					if (string.IsNullOrWhiteSpace (settings.Rotate_TranslationFileFullPath)) {
						settings.Rotate_TranslationFileFilename = "<span class='ts-selectfile'>Click to select a file...</span>";
					} else {
						// The null-conditional chain counts a missing translation object as "not
						// found", so the warning branch handles it too.
						if (dial_common.Rotate_TranslationFile?.File.IsFound ?? false) {
							if (dial_common.Rotate_TranslationFile?.Steps.FileOK ?? false) {
								settings.Rotate_TranslationFileFilename = "<div class='tooltip-container'>" +
										"<img class='tsok'>" +
										"<b>" + Path.GetFileName (settings.Rotate_TranslationFileFullPath) + "</b>" +
										"<div class='tooltip-content'>" + settings.Rotate_TranslationFileFullPath + "</div>" +
									"</div>";
							} else {
								settings.Rotate_TranslationFileFilename = "<div class='tooltip-container-fast'>" +
									"<img class='tswarning'>" +
										"<b>" + Path.GetFileName (settings.Rotate_TranslationFileFullPath) + "</b>" +
										"<div class='tooltip-content'>" + dial_common.Rotate_TranslationFile.Steps.Tooltip + "</div>" +
										"</div>";
							}
						} else {
							// This log shows the previous label (HTML), not the path, since the
							// label is reassigned only after the log call.
							StreamDeckLogger.MyLogger.Log (TracingLevel.WARN, $"DialMCU:TransactionFile [{Connection.ContextId} Translation file '{settings.Rotate_TranslationFileFilename}' could not be found]");
							settings.Rotate_TranslationFileFilename = "<div class='tooltip-container-fast'>" +
								"<img class='tswarning'>" +
									"<b>" + Path.GetFileName (settings.Rotate_TranslationFileFullPath) + "</b>" +
									"<div class='tooltip-content'>File not found.<br/>" + settings.Rotate_TranslationFileFullPath + "</div>" +
									"</div>";
						}
					}
				}
			}
			// When RotateWP is "None" or "Same", its label is left as it was, because no separate
			// file applies.
			if (IsUniqueWP ()) {
				if (settings.RotateWP_Selected_Text == "TF") {
					if (string.IsNullOrWhiteSpace (settings.RotateWP_TranslationFileFullPath)) {
						settings.RotateWP_TranslationFileFilename = "<span class='ts-selectfile'>Click to select a file...</span>";
					} else {
						if (dial_common.RotateWP_TranslationFile?.File.IsFound ?? false) {
							if (dial_common.RotateWP_TranslationFile?.Steps.FileOK ?? false) {
								settings.RotateWP_TranslationFileFilename = "<div class='tooltip-container'>" +
										"<img class='tsok'>" +
										"<b>" + Path.GetFileName (settings.RotateWP_TranslationFileFullPath) + "</b>" +
										"<div class='tooltip-content'>" + settings.RotateWP_TranslationFileFullPath + "</div>" +
									"</div>";
							} else {
								settings.RotateWP_TranslationFileFilename = "<div class='tooltip-container-fast'>" +
									"<img class='tswarning'>" +
										"<b>" + Path.GetFileName (settings.RotateWP_TranslationFileFullPath) + "</b>" +
										"<div class='tooltip-content'>" + dial_common.RotateWP_TranslationFile.Steps.Tooltip + "</div>" +
										"</div>";
							}
						} else {
							StreamDeckLogger.MyLogger.Log (TracingLevel.WARN, $"DialMCU:TransactionFile [{Connection.ContextId} Translation file '{settings.RotateWP_TranslationFileFilename}' could not be found]");
							settings.RotateWP_TranslationFileFilename = "<div class='tooltip-container-fast'>" +
								"<img class='tswarning'>" +
									"<b>" + Path.GetFileName (settings.RotateWP_TranslationFileFullPath) + "</b>" +
									"<div class='tooltip-content'>File not found.<br/>" + settings.RotateWP_TranslationFileFullPath + "</div>" +
									"</div>";
						}
					}
				}
			}
		}
		/// <summary>
		/// True when the with-press rotate has its own command. That holds when it is neither
		/// "None" nor "Same", and it differs from Rotate in either area or command type. Matching
		/// area and type count as not unique.
		/// </summary>
		private bool IsUniqueWP () {
			switch (settings.RotateWP_Selected_Command_Type) {
				case "None":
				case "Same":
					return false;
				default:
					if (settings.Rotate_selectedArea != settings.RotateWP_selectedArea) {
						return true;
					} else {
						if (settings.Rotate_Selected_Command_Type != settings.RotateWP_Selected_Command_Type) {
							return true;
						} else {
							return false;
						}
					}
			}
		}

		// All MCUs will listen to this event
		// If this is the MCU displaying the VPot
		// We will check if a new display should be used, and update if so
		private void VpotConfigFileChanged (WatcherChangeTypes ct, string path, string oldFile = "") {
			// Only the dial whose V-pot display type matches the changed file reacts, so other
			// dials skip the redraw.
			if (path == settings.Rotate_Knob_Selected_Type) {
				if (IsVisibleInPropertyInspector) {
					PrepareThings ();
				}
				ShowValue (false);
			}
		}
		private void FaderConfigFileChanged (WatcherChangeTypes ct, string file, string oldFile = "") {
			if (file == settings.Rotate_Fader_Selected_Type) {
				if (IsVisibleInPropertyInspector) {
					PrepareThings ();
				}
				ShowValue (false);
			}
		}
		private void MidiStateRestored () {
			ShowValue (true);
		}
		/// <summary>
		/// Reconciles this dial with the shared settings. For a new instance on its first call,
		/// empty global values are filled from this dial and set ones overwrite the dial's.
		/// Afterwards, only the layout, ports and section setting are synced.
		/// </summary>
		private void GlobalSettingsChanged (bool calledFromConstructor = false) {
			// This flag is set around SetMCUPorts below, so the change event that call raises
			// doesn't re-enter this method.
			if (IgnoreGlobalSettings) {
				return;
			}
			bool UpdatePI = false;
			bool RefreshDisplay = false;
			bool NewPorts = false;
			bool SaveGlobalSettings = false;
			bool LayoutChanged = false;
			bool GlobalLayoutChanged = false;

			settings.showInit = false;
			// Global values take precedence: a new dial takes on the shared device number, layout
			// and display types, so all dials of one surface stay alike.
			if (!GlobalSettingsInitialized && NewInstance) {
				if (string.IsNullOrWhiteSpace (GlobalSettings.globalSettings.selectedDialMCUCommandType)) {
					GlobalSettings.globalSettings.selectedDialMCUCommandType = settings.Rotate_Selected_Command_Type;
					SaveGlobalSettings = true;
				}
				if (string.IsNullOrWhiteSpace (GlobalSettings.globalSettings.selectedDialMCUVpotType)) {
					GlobalSettings.globalSettings.selectedDialMCUVpotType = settings.Rotate_Knob_Selected_Type;
					SaveGlobalSettings = true;
				} else if (settings.Rotate_Knob_Selected_Type != GlobalSettings.globalSettings.selectedDialMCUVpotType) {
					UpdatePI = true;
					settings.Rotate_Knob_Selected_Type = GlobalSettings.globalSettings.selectedDialMCUVpotType;
					RefreshDisplay = true;
				}
				if (string.IsNullOrWhiteSpace (GlobalSettings.globalSettings.selectedDialMCUFaderType)) {
					GlobalSettings.globalSettings.selectedDialMCUFaderType = settings.Rotate_Fader_Selected_Type;
					SaveGlobalSettings = true;
				} else if (settings.Rotate_Fader_Selected_Type != GlobalSettings.globalSettings.selectedDialMCUFaderType) {
					UpdatePI = true;
					settings.Rotate_Fader_Selected_Type = GlobalSettings.globalSettings.selectedDialMCUFaderType;
					RefreshDisplay = true;
				}

				// Unlike the other fields, filling an empty device number doesn't set
				// SaveGlobalSettings, so it is written only if another change triggers a save.
				if (string.IsNullOrWhiteSpace (GlobalSettings.globalSettings.selectedMCUNr)) {
					GlobalSettings.globalSettings.selectedMCUNr = settings.SelectedDeviceNumber;
				} else if (settings.SelectedDeviceNumber != GlobalSettings.globalSettings.selectedMCUNr) {
					UpdatePI = true;
					settings.SelectedDeviceNumber = GlobalSettings.globalSettings.selectedMCUNr;
					RefreshDisplay = true;
				}
				// An empty global layout means first use. The init prompt is shown and this dial's
				// layout becomes the shared one.
				if (string.IsNullOrWhiteSpace (GlobalSettings.globalSettings.selectedMackieLayout)) {
					GlobalSettings.globalSettings.selectedMackieLayout = settings.selectedMackieLayout;
					SaveGlobalSettings = true;
					GlobalLayoutChanged = true;
					settings.showInit = true;
					UpdatePI = true;
				} else if (settings.selectedMackieLayout != GlobalSettings.globalSettings.selectedMackieLayout) {
					UpdatePI = true;
					LayoutChanged = true;
					settings.selectedMackieLayout = GlobalSettings.globalSettings.selectedMackieLayout;
				}

				// Ports are kept per device number. An uninitialized entry is seeded from this
				// dial's ports rather than the reverse.
				GlobalMCUItem mcu = GlobalSettings.globalSettings.GetMCUPorts (dial_common.iDeviceNr);

				if (mcu.IsInitialized) {
					NewPorts = settings.selectedMidiInPort != mcu.InPort || settings.selectedMidiOutPort != mcu.OutPort;
					// An update requested above for the layout or display types is kept.
					UpdatePI = UpdatePI || NewPorts;
					settings.selectedMidiInPort = mcu.InPort;
					settings.selectedMidiOutPort = mcu.OutPort;
					string Content = NewPorts ? " port info updated from global settings" : "port info unchanged";
					if (LayoutChanged) {
						Content += ", layout updated";
					}
					if (GlobalLayoutChanged) {
						Content += ", global layout updated";
					}
					if (StreamDeckLogger.MyLogger.ShouldILogLevel2) {
						StreamDeckLogger.MyLogger.Log (
							TracingLevel.DEBUG,
							$"DialMCU:GlobalSettingsChanged [{Connection.ContextId} New dial, {Content}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']"
						);
					}
				} else {
					// Guarded by IgnoreGlobalSettings, so the change event fired by SetMCUPorts
					// doesn't re-enter this method. The guard is cleared on return.
					IgnoreGlobalSettings = true;
					GlobalSettings.globalSettings.SetMCUPorts (DeviceNr, settings.selectedMidiInPort, settings.selectedMidiOutPort, false);
					IgnoreGlobalSettings = false;
					SaveGlobalSettings = true;
					settings.showInit = true;
					UpdatePI = true;
					string Content = " global port info missing, updated from button data";
					if (LayoutChanged) {
						Content += ", layout updated";
					}
					if (GlobalLayoutChanged) {
						Content += ", global layout updated";
					}
					if (StreamDeckLogger.MyLogger.ShouldILogLevel2) {
						StreamDeckLogger.MyLogger.Log (
							TracingLevel.DEBUG,
							$"DialMCU:GlobalSettingsChanged [{Connection.ContextId} New dial, {Content}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']"
						);
					}
				}
			} else {
				if (string.IsNullOrWhiteSpace (GlobalSettings.globalSettings.selectedMackieLayout)) {
					GlobalSettings.globalSettings.selectedMackieLayout = settings.selectedMackieLayout;
					SaveGlobalSettings = true;
					GlobalLayoutChanged = true;
				}
				GlobalMCUItem mcu = GlobalSettings.globalSettings.GetMCUPorts (dial_common.iDeviceNr);

				if (mcu.IsInitialized) {
					NewPorts = settings.selectedMidiInPort != mcu.InPort || settings.selectedMidiOutPort != mcu.OutPort;
					UpdatePI = NewPorts;
					settings.selectedMidiInPort = mcu.InPort;
					settings.selectedMidiOutPort = mcu.OutPort;
					string Content = NewPorts ? "port info updated from global settings" : "port info up to date";
					if (GlobalLayoutChanged) {
						Content += ", global layout updated";
					}
					if (StreamDeckLogger.MyLogger.ShouldILogLevel2) {
						StreamDeckLogger.MyLogger.Log (
							TracingLevel.DEBUG,
							$"DialMCU:GlobalSettingsChanged [{Connection.ContextId} Existing dial, {Content}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']"
						);
					}
				} else {
					IgnoreGlobalSettings = true;
					GlobalSettings.globalSettings.SetMCUPorts (DeviceNr, settings.selectedMidiInPort, settings.selectedMidiOutPort, false);
					IgnoreGlobalSettings = false;
					SaveGlobalSettings = true;
					string Content = " global port info missing, updated from button data";
					if (GlobalLayoutChanged) {
						Content += ", global layout updated";
					}
					if (StreamDeckLogger.MyLogger.ShouldILogLevel2) {
						StreamDeckLogger.MyLogger.Log (
							TracingLevel.DEBUG,
							$"DialMCU:GlobalSettingsChanged [{Connection.ContextId} Existing dial, {Content}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']"
						);
					}
				}
			}
			// This sync runs on every call, so the panel setting follows changes made from any
			// dial.
			if (GlobalSettings.globalSettings.keepSingleSectionOpen != settings.KeepSingleSectionOpen) {
				settings.KeepSingleSectionOpen = GlobalSettings.globalSettings.keepSingleSectionOpen;
				if (IsVisibleInPropertyInspector) {
					collapsableHandler.KeepSingleSectionOpen (string.Empty, settings.KeepSingleSectionOpen);
					UpdatePI = true;
				}
			}

			// The save skips the callback, so writing the global settings doesn't fire this
			// handler again.
			if (SaveGlobalSettings) {
				GlobalSettings.SaveGlobalSettingsNoCallback (Connection);
			}

			// During construction the MIDI connection and redraw are left for the constructor to
			// do, so they don't happen twice.
			if (NewPorts && !calledFromConstructor) {
				ConnectMidi ();
				RefreshDisplay = true;
			}
			if (UpdatePI) {
				if (IsVisibleInPropertyInspector) {
					if (StreamDeckLogger.MyLogger.ShouldILog) {
						StreamDeckLogger.MyLogger.Log (
							TracingLevel.DEBUG,
							$"DialMCU:GlobalSettingsChanged [{Connection.ContextId} {LogSpec ()}]"
						);
					}
					PrepareDropDowns ();
					// With new ports, SaveSettings is called. Otherwise SendToPI only refreshes
					// the panel without persisting.
					if (NewPorts) {
						SaveSettings ();
					} else {
						SendToPI ();
					}
				} else {
					SaveSettings ();
				}
			}
			// Both flags are cleared at the end, so the first-instance branch above runs at most
			// once per instance.
			if (RefreshDisplay && !calledFromConstructor) {
				dial_common.ShowValue (true, null, false, false, displayObject);
			}
			GlobalSettingsInitialized = true;
			NewInstance = false;
		}
		private void RemoveStreamDeckEvents () {
			Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
			Connection.OnSendToPlugin -= streamDeckConnection_OnSendToPlugin;
		}
		/// <summary>
		/// Unsubscribes first so repeated calls never attach the handlers twice. Removing a handler
		/// that isn't attached does nothing.
		/// </summary>
		private void AddStreamDeckEvents () {
			RemoveStreamDeckEvents ();
			Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
			Connection.OnSendToPlugin += streamDeckConnection_OnSendToPlugin;
		}
		private void StreamDeckConnection_OnPropertyInspectorDidDisappear (object sender, BarRaider.SdTools.Wrappers.SDEventReceivedEventArgs<BarRaider.SdTools.Communication.SDEvents.PropertyInspectorDidDisappearEvent> e) {
			// The connection event is shared, so only events for this action's context are
			// handled.
			if (e.Event.Context == Connection?.ContextId) {
				if (StreamDeckLogger.MyLogger.ShouldILog) {
					StreamDeckLogger.MyLogger.Log (
						TracingLevel.DEBUG,
						"DialMCU:OnPIDidDisappear [" + Connection?.ContextId + "]"
					);
				}
				IsVisibleInPropertyInspector = false;
				SaveSettings ();
			}
		}
		private void PrepareThings (bool sendToPI = false) {
			PrepareDropDowns ();
			PrepareRotateTranslationFileName ();
			PrepareLoggingCheckbox ();
			PrepareLayoutFile ();
			PrepareKeepSingleSectionOpen ();
			ShowHideThings ();
			if (sendToPI) {
				SendToPI ();
			}
		}
		private void PrepareTitlePositionDropdown () {
			settings.Rotate_TitlePosition = new List<DisplayMidiItem> ();
			if (dial_common.IsFader ("Rotate")) {
				settings.Rotate_TitlePosition.Add (new DisplayMidiItem ("Org", "Value at the top, Title on the fader"));
				settings.Rotate_TitlePosition.Add (new DisplayMidiItem ("Swap", "Title at the top, Value on the fader"));
				settings.Rotate_TitlePosition.Add (new DisplayMidiItem ("Overlap", "Title and Value at the top"));
			} else if (dial_common.IsVPot ("Rotate")) {
				if (settings.Rotate_Knob_Display_Full) {
					settings.Rotate_TitlePosition.Add (new DisplayMidiItem ("Org", "Value at the side, Title on the V-pot"));
					settings.Rotate_TitlePosition.Add (new DisplayMidiItem ("Swap", "Title at the side, Value on the V-pot"));
					settings.Rotate_TitlePosition.Add (new DisplayMidiItem ("Overlap", "Title and Value on the V-pot"));
				} else {
					settings.Rotate_TitlePosition.Add (new DisplayMidiItem ("Org", "Value at the top, Title on the V-pot"));
					settings.Rotate_TitlePosition.Add (new DisplayMidiItem ("Swap", "Title at the top, Value on the V-pot"));
					settings.Rotate_TitlePosition.Add (new DisplayMidiItem ("Overlap", "Title and Value at the top"));
				}
			}
		}
		private void PrepareKeepSingleSectionOpen () {
			settings.KeepSingleSectionOpen = GlobalSettings.globalSettings.keepSingleSectionOpen;
			collapsableHandler.KeepSingleSectionOpen (string.Empty, settings.KeepSingleSectionOpen);
		}
		private void MidiController_PortChangedEvent () {
			PrepareMidiOutPort ();
			PrepareMidiInPort ();
			SendToPI ();
		}
		/// <summary>
		/// Handles each property of a panel payload in turn. A collapse or expand command is saved
		/// at once, and the same key can still match one of the commands below.
		/// </summary>
		private void streamDeckConnection_OnSendToPlugin (object sender, BarRaider.SdTools.Wrappers.SDEventReceivedEventArgs<BarRaider.SdTools.Events.SendToPlugin> e) {
			if (e.Event.Context == Connection?.ContextId) {
				List<JToken> tk = ((JToken) e.Event.Payload).Children ().ToList ();
				foreach (JToken t in tk) {
					JProperty jp = (JProperty) t;
					string ID = jp.Name;
					string Value = jp.Value.ToObject<string> ();
					if (collapsableHandler?.TryHandle (ID, Value, settings.KeepSingleSectionOpen) ?? false) {
						SaveSettings ();
					}
					if (ID == "ViewLog") {
						IsVisibleInPropertyInspector = true;
						StreamDeckLogger.MyLogger.OpenLogFile ();
					} else if (ID == "ClearLog") {
						IsVisibleInPropertyInspector = true;
						StreamDeckLogger.MyLogger.ClearLogFile ();
					} else if (ID == "UploadLog") {
						IsVisibleInPropertyInspector = true;
						// Blocks on the upload, so this handler waits until the upload has
						// finished.
						FileStorage.UploadLogFileAsync (Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait ();
					} else if (ID == "Copy") {
						if (Value == "id") {
							ClipboardService.SetText (GlobalSettings.globalSettings.LogID);
						}
					} else if (ID == "LogFileInformation") {
						IsVisibleInPropertyInspector = true;
						SendPopupWindowToPI ("LogFileInformation.html");
					} else if (ID == "ok") {
						GlobalSettings.SetAcknowledgedVersionNumber (Connection);
						settings.versionMessage = string.Empty;
						ShowHideThings ();
						SendToPI ();
					} else if (ID == "Eca") {
						collapsableHandler.OpenAllSections ();
						SendToPI ();
					} else if (ID == "portsok") {
						settings.showInit = false;
						SendToPI ();
					} else if (Value == "propertyInspectorPresent") {
						// Skipped while the constructor runs or before global settings have
						// arrived, so the panel isn't built from partial state.
						if (!ConstructorRunning && (settings != null && GlobalSettings.IsReceived)) { // Don't do Refresh as part of init
							if (StreamDeckLogger.MyLogger.ShouldILog) {
								StreamDeckLogger.MyLogger.Log (
									TracingLevel.DEBUG,
									"DialMCU:OnSendToPlugin [" + Connection?.ContextId + " propertyInspectorPresent]"
								);
							}
							IsVisibleInPropertyInspector = true;
							SendPopupWindowToPI (GlobalSettings.NewsToDisplay (CurrentVersion, Connection));
							PrepareThings ();
							SaveSettings ();
						}
					} else if (ID == "ExplainAlgorithms") {
						IsVisibleInPropertyInspector = true;
						SendPopupWindowToPI ("ExplainAlgorithms.html");
					}
				}
			}
		}
		// Prepare all super-complicated dropdowns
		private void PrepareDropDowns () {
			if (StreamDeckLogger.MyLogger.ShouldILogLevel2) {
				StreamDeckLogger.MyLogger.Log (
					TracingLevel.DEBUG,
					$"DialMCU:PrepareDropDowns [{Connection?.ContextId} {LogSpec ()}]"
				);
			}
			// Order matters: device and layout lists come before the area and function dropdowns,
			// which read the selected layout, and the title dropdown comes last because it depends
			// on the rotate type.
			PrepareMidiOutPort ();
			PrepareMidiInPort ();
			PrepareVpotDisplayDropdown ();
			PrepareFaderDisplayDropdown ();
			PrepareDeviceList ();
			PrepareLayoutDropdown ();
			PrepareTextDropdowns ();
			PreparePressAreaDropdown ();
			PrepareTapRightAreaDropdown ();
			PrepareTapLeftAreaDropdown ();
			PreparePressFunctionDropdown ();
			PrepareTapLeftFunctionDropdown ();
			PrepareTapRightFunctionDropdown ();
			PrepareRotateAreaDropdown ();
			PrepareRotateFunctionDropdown ();
			PrepareRotateWPAreaDropdown ();
			PrepareRotateWPFunctionDropdown ();
			PrepareTitlePositionDropdown ();
		}
		// Prepare the layout file
		private void PrepareLayoutFile () {
			// The message is cleared first, so a stale error never shows once the custom layout is
			// turned off or fixed.
			settings.CustomLayout_Message = string.Empty;
			if (settings.CustomLayout_Use) {
				if (string.IsNullOrWhiteSpace (settings.CustomLayout_Fullpath)) {
					settings.CustomLayout_Filename = "<span class='ts-highlight'>No file is loaded, click to select a file...</span>";
				} else {
					LayoutFile lf = LayoutFileController.GetLayoutFileItem (settings.CustomLayout_Fullpath);
					if (lf?.IsFound ?? false) {
						if (lf.IsVerifiedOK) {
							settings.CustomLayout_Filename = "<div class='tooltip-container'>" +
								"<b>" + Path.GetFileName (settings.CustomLayout_Fullpath) + "</b>" +
								"<div class='tooltip-content'>" + settings.CustomLayout_Fullpath + "</div>" +
								"</div>";
						} else {
							settings.CustomLayout_Message = lf.Message;
							settings.CustomLayout_Filename = "<div class='tooltip-container-fast'>" +
								"<img class='tswarning'>" +
								"<b>" + Path.GetFileName (settings.CustomLayout_Fullpath) + "</b>" +
								"<div class='tooltip-content'>Syntax error.<br/>" + settings.CustomLayout_Fullpath + "</div>" +
								"</div>";
						}
					} else {
						settings.CustomLayout_Filename = "<div class='tooltip-container-fast'>" +
							"<img class='tswarning'>" +
							"<b>" + Path.GetFileName (settings.CustomLayout_Fullpath) + "</b>" +
							"<div class='tooltip-content'>File not found.<br/>" + settings.CustomLayout_Fullpath + "</div>" +
							"</div>";
						settings.CustomLayout_Message = "File not found";
					}
				}
			}
			GetLayoutSectionMarker ();
			// The message is shown only when a custom layout is in use and there is something to
			// report.
			settings.CustomLayout_Message_Show = !string.IsNullOrWhiteSpace (settings.CustomLayout_Message) && settings.CustomLayout_Use;
		}
		// Prepare the global logging checkbox
		private void PrepareLoggingCheckbox () {
			settings.enableLogging = StreamDeckLogger.MyLogger.ShouldILog;
			settings.LogID = settings.LogID = "<span class='ts-highlight4'>" + GlobalSettings.globalSettings.LogID + "</span>";
		}
		/// <summary>
		/// Rebuilds the Rotate area list with "None" at the front. An area not found by name is
		/// looked up through its command ID in the layout. An empty area falls back to "Generic",
		/// and an unknown one is kept as a "(Not found)" entry so the selection isn't lost.
		/// </summary>
		private void PrepareRotateAreaDropdown () {
			List<DisplayMidiItem> Items = GetRotateAreaItems (false);
			Items.Insert (0, new DisplayMidiItem ("None", "None"));
			settings.Rotate_Area = Items;
			DisplayMidiItem Item = Items.Where (m => m.InternalName == settings.Rotate_selectedArea).FirstOrDefault ();
			if (Item == null) {
				if (dial_common.SelectedLayoutFile != null) {
					// We have lost the original command type, try to find by command
					MCUButtonCommand Command = 
						dial_common.SelectedLayoutFile?.GetCommands ()
							.Where (m => m.ID == settings.Rotate_Selected_Command_Type)
						.FirstOrDefault ();
					if (Command != null) {
						Item = Items.Where (m => m.InternalName == Command.Area).FirstOrDefault ();
					}
				}
			}
			if (Item == null) {
				if (string.IsNullOrWhiteSpace (settings.Rotate_selectedArea)) {
					settings.Rotate_selectedArea = "Generic";
				} else {
					settings.Rotate_Area.Add (new DisplayMidiItem (settings.Rotate_selectedArea, settings.Rotate_selectedAreaName + " (Not found)"));
				}
			} else {
				settings.Rotate_selectedAreaName = Item.Name;
				settings.Rotate_selectedArea = Item.InternalName;
			}
		}
		private void PrepareRotateWPAreaDropdown () {
			List<DisplayMidiItem> Items = GetRotateAreaItems (true);
			// Both are inserted at index 0, so the final order is "None", "Same", then the
			// layout's areas.
			Items.Insert (0, new DisplayMidiItem ("Same", "Same section and function as above"));
			Items.Insert (0, new DisplayMidiItem ("None", "None"));
			settings.RotateWP_Area = Items;
			DisplayMidiItem Item = Items.Where (m => m.InternalName == settings.RotateWP_selectedArea).FirstOrDefault ();
			if (Item == null) {
				if (dial_common.SelectedLayoutFile != null) {
					// We have lost the original command type, try to find by command
					MCUButtonCommand Command =
						dial_common.SelectedLayoutFile?.GetCommands ()
							.Where (m => m.ID == settings.RotateWP_Selected_Command_Type)
						.FirstOrDefault ();
					if (Command != null) {
						Item = Items.Where (m => m.InternalName == Command.Area).FirstOrDefault ();
					}
				}
			}
			if (Item == null) {
				if (string.IsNullOrWhiteSpace (settings.RotateWP_selectedArea)) {
					settings.RotateWP_selectedArea = "Generic";
				} else {
					settings.RotateWP_Area.Add (new DisplayMidiItem (settings.RotateWP_selectedArea, settings.RotateWP_selectedAreaName + " (Not found)"));
				}
			} else {
				settings.RotateWP_selectedAreaName = Item.Name;
				settings.RotateWP_selectedArea = Item.InternalName;
			}
		}

		/// <summary>
		/// Checks the active sections in fixed order and returns at the first channel or master
		/// reference. It is false when no section is active.
		/// </summary>
		private bool AnyChannelReference () {
			// Returns true is there is any reference to Channel or Master functionality which requires to know channel number of the Mackie unit
			if (dial_common.IsSectionActive ("Rotate") && dial_common.IsChannelOrMaster ("Rotate")) {
				return true;
			} else if (dial_common.IsSectionActive ("RotateWP") && dial_common.IsChannelOrMaster ("RotateWP")) {
				return true;
			} else if (dial_common.IsSectionActive ("Press") && dial_common.IsChannelOrMaster ("Press")) {
				return true;
			} else if (dial_common.IsSectionActive ("Tap_Left") && dial_common.IsChannelOrMaster ("Tap_Left")) {
				return true;
			} else if (dial_common.IsSectionActive ("Tap_Right") && dial_common.IsChannelOrMaster ("Tap_Right")) {
				return true;
			}
			return false;
		}
		#endregion
	}
}
