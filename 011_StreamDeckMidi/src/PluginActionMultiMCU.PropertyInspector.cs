using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.ComponentModel.Design;

using BarRaider.SdTools;

using TextCopy;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using StreamDeckTools;

// This action is based on PluginAcionDialMCU.cs. Unnecessary commentesr in the 
// code, concerning dial/knob functionality and Fader/VPot have been left in the code.

namespace StreamDeck_Midi
{
	#region Actions
	/// <summary>
	/// Class for MultiMCU - MCP-ish and a number of buttons.
	/// </summary>
	public partial class PluginActionMultiMCU : EncoderBase
	{
		#region StreamDeck overarching events

		/// <summary>
		/// Delayed save run with a cancellation token. It waits up to 500 ms, and a cancellation
		/// during the wait ends it without saving. Any exception, including a token that is not a
		/// CancellationToken, is swallowed and the run ends quietly.
		/// </summary>
		private void SaveHandler(object token)
		{
			try
			{
				CancellationToken stoken = (CancellationToken)token;
				int delay = 500;
				// WaitAny returns on cancellation or on timeout alike, so the next check is what
				// tells the two apart.
				WaitHandle.WaitAny(new WaitHandle[] { stoken.WaitHandle }, TimeSpan.FromMilliseconds(delay));
				if (stoken.IsCancellationRequested)
					return;

				if (StreamDeckLogger.MyLogger.ShouldILog)
					StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:SaveHandler [" + Connection?.ContextId + " saving settings]");
				SaveSettings();

				// Global settings are written after the button settings. The flag is cleared only
				// after SaveGlobalSettings returns, so if that throws, the flag stays set for the
				// next run.
				if (delayedGlobalSave)
				{
					SaveGlobalSettings();
					delayedGlobalSave = false;
				}
			}
			catch
			{
				;
			}
		}
		/// <summary>
		/// A null index gives an empty suffix, for example Rotate_Area_ instead of Rotate_Area_2.
		/// </summary>
		private void LogChange(string name, int? idx, string oldvalue, string value)
		{
			string buf = idx == null ? string.Empty : idx.ToString();
			if (StreamDeckLogger.MyLogger.ShouldILog)
				StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:ReceivedSettings [{Connection.ContextId} '{name}_{buf}' - '{oldvalue}' => '{value}']");
		}

		#endregion

		/// <summary>
		/// Dropdowns are rebuilt only while the panel is open, and the display is always redrawn.
		/// </summary>
		private void VpotConfigFileChanged(WatcherChangeTypes ct, string path, string oldFile = "")
		{
			if(IsVisibleInPropertyInspector)
			{
				PrepareVpotDisplayDropdowns();
			}
			ShowValue(false);
		}
		private void FaderConfigFileChanged(WatcherChangeTypes ct, string file, string oldFile = "")
		{
			if (StreamDeckLogger.MyLogger.ShouldILog)
				StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:FaderConfigFileChanged [{Connection.ContextId} {LogSpec()} Fader file '{file}' changed]");

			if (IsVisibleInPropertyInspector)
			{
				PrepareFaderDisplayDropdowns();
			}
			ShowValue(false);
		}
		private void MidiStateRestored()
		{
			ShowValue(true);
		}

		#region GlobalSettings

		/// <summary>
		/// Reconciles this button with the shared global settings. A global value that is empty is
		/// seeded from the button, and a global value that is set overwrites the button. The full
		/// comparison runs only for a new instance before global initialization. The closing lines
		/// set GlobalSettingsInitialized and clear NewInstance, so every later call only fills the
		/// layout and ports. With calledFromContructor set, reconnection and dropdown rebuilding
		/// are skipped because the constructor does them.
		/// </summary>
		private void GlobalSettingsChanged(bool calledFromContructor =  false)
		{
			// Re-entry guard. It is set around SetMCUPorts below, so any call back into this
			// method during that update returns here.
			if (IgnoreGlobalSettings)
				return;

			bool changedSettings = false;
			bool updateVPotList = false;
			bool updateFaderList = false;
			bool midiPortsChanged = false;
			bool updateFunctions = false;
			bool updateNoneActionLists = false;
			bool newGlobalItem = false;
			bool newPortSettings = false;
			bool updatedDeviceNumber = false;
			bool globalDeviceNumberChanged = false;
			bool updatedLayout = false;
			bool globalLayoutChanged = false;

			// If there are problems for existing buttons after updating a new version, this
			// is the suspected reason
			settings.showInit = false;

			// Is this a new instance (?) of the action and the GlobalSettings instntiated?
			if (!GlobalSettingsInitialized && NewInstance)
			{
				// Read button value and update GlobalSettings.

				// Values *should* be assigned if possible
				for (int buttonPos = 1; buttonPos < 5; buttonPos++) // For 1 to 4 buttons
				{
					// The global values are single while there are four buttons. When a global
					// value is empty, the first button with a value seeds it, and later buttons
					// are then overwritten from it. For example, with an empty global and button 1
					// holding X, the global becomes X and buttons 2 to 4 are set to X.
					if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedDialMCUCommandType))
					{
						GlobalSettings.globalSettings.selectedDialMCUCommandType = GSV("Rotate_Selected_Command_Type", buttonPos);
						newGlobalItem = true;
					}
					else if (GSV("Rotate_Selected_Command_Type", buttonPos) != GlobalSettings.globalSettings.selectedDialMCUCommandType)
					{
						changedSettings = true;
						SSV("Rotate_Selected_Command_Type", buttonPos, GlobalSettings.globalSettings.selectedDialMCUCommandType);
						updateVPotList = true; // RE-populate dropdown lists
						updateNoneActionLists = true;
					}
					if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedDialMCUVpotType))
					{
						GlobalSettings.globalSettings.selectedDialMCUVpotType = GSV("Rotate_Knob_Selected_Type", buttonPos);
						newGlobalItem = true;
					}
					else if (GSV("Rotate_Knob_Selected_Type", buttonPos) != GlobalSettings.globalSettings.selectedDialMCUVpotType)
					{
						changedSettings = true;
						SSV("Rotate_Knob_Selected_Type", buttonPos, GlobalSettings.globalSettings.selectedDialMCUVpotType);
						updateVPotList = true;
						updateNoneActionLists = true;
					}
					if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedDialMCUFaderType))
					{
						GlobalSettings.globalSettings.selectedDialMCUFaderType = GSV("Rotate_Fader_Selected_Type", buttonPos);
						newGlobalItem = true;
					}
					else if (GSV("Rotate_Fader_Selected_Type", buttonPos) != GlobalSettings.globalSettings.selectedDialMCUFaderType)
					{
						changedSettings = true;
						SSV("Rotate_Fader_Selected_Type", buttonPos, GlobalSettings.globalSettings.selectedDialMCUFaderType);
						updateFaderList = true;
						updateNoneActionLists = true;
					}
					if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedDialFrame))
					{
						GlobalSettings.globalSettings.selectedDialFrame = GSV("Rotate_Selected_Frame", buttonPos);
						newGlobalItem = true;
					}
					else if (GSV("Rotate_Selected_Frame", buttonPos) != GlobalSettings.globalSettings.selectedDialFrame)
					{
						changedSettings = true;
						SSV("Rotate_Selected_Frame", buttonPos, GlobalSettings.globalSettings.selectedDialFrame);
						updateFaderList = true;
						updateNoneActionLists = true;
					}
					if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedDialFrameColor))
					{
						GlobalSettings.globalSettings.selectedDialFrameColor = GSV("Rotate_Frame_Color", buttonPos);
						newGlobalItem = true;
					}
					else if (GSV("Rotate_Frame_Color", buttonPos) != GlobalSettings.globalSettings.selectedDialFrameColor)
					{
						changedSettings = true;
						SSV("Rotate_Frame_Color", buttonPos, GlobalSettings.globalSettings.selectedDialFrameColor);
						updateNoneActionLists = true;
					}
					// Frame codes are normalised per button after the globals have been copied in,
					// so a legacy code taken from the global is converted too.
					FixFrameProperties(buttonPos);
				}
				if (settings.NonSelectedItemsOpacity != GlobalSettings.globalSettings.selectedDialOpacity)
				{
					changedSettings = true;
					settings.NonSelectedItemsOpacity = GlobalSettings.globalSettings.selectedDialOpacity;
					updateNoneActionLists = true;
				}
				if (settings.Display4PotJagged != GlobalSettings.globalSettings.selectedDialJagged)
				{
					changedSettings = true;
					settings.Display4PotJagged = GlobalSettings.globalSettings.selectedDialJagged;
					// Jagged and straight are kept as opposites, so exactly one of them is set.
					settings.Display4PotStraight = !settings.Display4PotJagged;
					updateNoneActionLists = true;
				}
				// Device selector
				if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedMCUNr))
				{
					// An empty global device number is seeded from this button.
					GlobalSettings.globalSettings.selectedMCUNr = settings.SelectedDeviceNumber;
					newGlobalItem = true;
				}
				else if(settings.SelectedDeviceNumber != GlobalSettings.globalSettings.selectedMCUNr)
				{
					changedSettings = true;
					settings.SelectedDeviceNumber = GlobalSettings.globalSettings.selectedMCUNr;
					updateNoneActionLists = true;
				}
				// Layout. This can be updated though other means than GlobalSettings such as Settings Panel and ExternalStreamDeckController.ds.
				if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedMackieLayout))
				{
					// The layout is seeded from the button, and the button is marked to show the
					// init warning. changedSettings forces a save so that flag is persisted.
					GlobalSettings.globalSettings.selectedMackieLayout = settings.selectedMackieLayout;
					updatedLayout = true;
					newGlobalItem = true;
					settings.showInit = true; // Show warning icon on buttons for "old" systems
					changedSettings = true; // Must save the button values!
				}
				else if (settings.selectedMackieLayout != GlobalSettings.globalSettings.selectedMackieLayout)
				{
					changedSettings = true;
					updateFunctions = true;
					globalLayoutChanged = true;
					settings.selectedMackieLayout = GlobalSettings.globalSettings.selectedMackieLayout;
				}

				// Device Ports. During a new install, both buttons and globals are empty and must be populated
				// once communication is established with the plugin, which hopefully kicks off with the first
				// newly created button, setting global values for ports AFTER button data has been filled in...
				GlobalMCUItem mcu = GlobalSettings.globalSettings.GetMCUPorts(multi_common.iDeviceNr);
				// Once the global port entry for the device exists, its ports always replace the
				// button's ports.
				if (mcu.IsInitialized)
				{
					// Compare stored port settings
					midiPortsChanged = settings.selectedMidiInPort != mcu.InPort ||
						settings.selectedMidiOutPort != mcu.OutPort;
					changedSettings = changedSettings || midiPortsChanged;
					settings.selectedMidiInPort = mcu.InPort;
					settings.selectedMidiOutPort = mcu.OutPort;
					string messagePort = midiPortsChanged ? " port info updated from global settings" : "port info unchanged";
					if (updatedDeviceNumber) messagePort += ", device number updated";
					if (globalDeviceNumberChanged) messagePort += ", global device number updated";
					if (globalLayoutChanged) messagePort += ", layout updated";
					if (updatedLayout) messagePort += ", global layout updated";
					if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
						StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:GlobalSettingsChanged [{Connection.ContextId} New dial, {messagePort}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
				}
				else
				{
					// Never initialized and GlobalSettins port values for device is missing.
					// This action case has just been added to the new system, either through
					// plugin update or new install, but no buttons of this device type exist.
					// The plugin *should* have created global device info, though...
					// Seems like this happens, but maybe not the init phase, but later when the 
					// PI update the settings.
					IgnoreGlobalSettings = true; // Avoid loop
					// No global port entry yet, so the button's ports become the global ones for
					// this device.
					GlobalSettings.globalSettings.SetMCUPorts(DeviceNr, settings.selectedMidiInPort, settings.selectedMidiOutPort);
					IgnoreGlobalSettings = false;
					newGlobalItem = true;
					settings.showInit = true; // Show warning icon on buttons for "old" systems
					changedSettings = true; // Must save the button values!
					string messagePort = " global port info missing, updated from button data";
					if (updatedDeviceNumber) messagePort += ", device number updated";
					if (globalDeviceNumberChanged) messagePort += ", global device number updated";
					if (globalLayoutChanged) messagePort += ", layout updated";
					if (updatedLayout) messagePort += ", global layout updated";
					if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
						StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:GlobalSettingsChanged [{Connection.ContextId} New dial, {messagePort}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
				}
			}
			else // Already initialized or not a new instance
			{
				// The global settings called from the constructor should use the button settings
				// to open ports and such.
				if(string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedMackieLayout))
				{
					GlobalSettings.globalSettings.selectedMackieLayout = settings.selectedMackieLayout;
					newGlobalItem = true;
					updatedLayout = true;
				}
				GlobalMCUItem mcu = GlobalSettings.globalSettings.GetMCUPorts(multi_common.iDeviceNr);
				if (mcu.IsInitialized)
				{
					// Compare stored port settings
					midiPortsChanged = settings.selectedMidiInPort != mcu.InPort ||
						settings.selectedMidiOutPort != mcu.OutPort;
					changedSettings = midiPortsChanged;
					settings.selectedMidiInPort = mcu.InPort;
					settings.selectedMidiOutPort = mcu.OutPort;
					string messagePort = midiPortsChanged ? "port info updated from global settings" : "port info up to date";
					if (updatedLayout) messagePort += ", global layout updated";
					if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
						StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:GlobalSettingsChanged [{Connection.ContextId} Existing dial, {messagePort}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
				}
				else
				{
					// Never initialized and GlobalSettings port values for device is missing.
					// This action case has just been added to the new system, either through
					// plugin update or new install, but no buttons of this device type exist.
					// The plugin *should* have created global device info, though...
					// Seems like this happens, but maybe not the init phase, but later when the 
					// PI update the settings.
					IgnoreGlobalSettings = true; // Avoid loop
					GlobalSettings.globalSettings.SetMCUPorts(DeviceNr, settings.selectedMidiInPort, settings.selectedMidiOutPort);
					IgnoreGlobalSettings = false;
					newGlobalItem = true;
					string messagePort = " global port info missing, updated from button data";
					if (updatedLayout) messagePort += ", global layout updated";
					if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
						StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:GlobalSettingsChanged [{Connection.ContextId} Existing dial, {messagePort}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
				}
			}
			
			// Save global settings if new global items were added
			if (newGlobalItem)
				GlobalSettings.SaveGlobalSettingsNoCallback(Connection);

			// Reset ports if needed
			if (midiPortsChanged && !calledFromContructor)
			{
				// Reconnects only when the ports really differ and the call does not come from the
				// constructor, and then forces a redraw.
				ConnectMidi(); // Update Midi "links"
				updateNoneActionLists = true;
			}
			if (changedSettings)
			{
				// With the settings panel open, dropdowns are rebuilt as flagged. A port change is
				// saved with SaveSettings, which also sends to the panel, and any other change is
				// only sent.
				if (IsVisibleInPropertyInspector)
				{
					if (StreamDeckLogger.MyLogger.ShouldILog)
						StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:GlobalSettingsChanged [{Connection.ContextId} {LogSpec()} - selectedMidiOutPort({settings.selectedMidiOutPort})]");
					if (updateFaderList && !calledFromContructor) // Will be updated by constructor
						PrepareFaderDisplayDropdowns();
					if (updateVPotList && !calledFromContructor) // Will be updated by constructor
						PrepareVpotDisplayDropdowns();
					if (updateFunctions && !calledFromContructor) // Will be updated by constructor
					{
						PrepareAreaDropdowns();
						PrepareFunctionDropDowns();
					}
					// If ports changed no need to save twice, SaveSettings saves globalsettings too
					if (midiPortsChanged) // Save settings will send to plug in
						SaveSettings();
					else
						SendToPI();
				}
				else
				{
					SaveSettings(); // Will send to pi too
				}
			}
			if(updateNoneActionLists && !calledFromContructor)
			{
				// Redraws using the current press and rotate state.
				multi_common.ShowValue(isPressed, isRotating, ButtonPosition, false);
			}

			// Make sure this is only done once
			GlobalSettingsInitialized = true;
			// New instances in "open" mode swallows first move/press
			NewInstance = false;
		}
		/// <summary>
		/// Converts frame codes that combine shape and colour into a shape code, F or AT, plus an
		/// eight-digit hex colour. For example, Y becomes F with #FFF75CFF. Any other code,
		/// including F and AT themselves, is left as is, so running it again changes nothing.
		/// </summary>
		private void FixFrameProperties(int idx)
		{
			switch (GSV("Rotate_Selected_Frame", idx))
			{
				case "W":
					SSV("Rotate_Selected_Frame", idx, "F");
					SSV("Rotate_Frame_Color", idx, "#FFFFFFFF");
					break;
				case "Y":
					SSV("Rotate_Selected_Frame", idx, "F");
					SSV("Rotate_Frame_Color", idx, "#FFF75CFF");
					break;
				case "G":
					SSV("Rotate_Selected_Frame", idx, "F");
					SSV("Rotate_Frame_Color", idx, "#5FFF5DFF");
					break;
				case "B":
					SSV("Rotate_Selected_Frame", idx, "F");
					SSV("Rotate_Frame_Color", idx, "#5C5DFFFF");
					break;
				case "R":
					SSV("Rotate_Selected_Frame", idx, "F");
					SSV("Rotate_Frame_Color", idx, "#FF2D2DFF");
					break;
				case "Bl":
					SSV("Rotate_Selected_Frame", idx, "F");
					SSV("Rotate_Frame_Color", idx, "#000000FF");
					break;
				case "WA":
					SSV("Rotate_Selected_Frame", idx, "AT");
					SSV("Rotate_Frame_Color", idx, "#FFFFFFFF");
					break;
				case "YA":
					SSV("Rotate_Selected_Frame", idx, "AT");
					SSV("Rotate_Frame_Color", idx, "#f9d903FF");
					break;
				case "GA":
					SSV("Rotate_Selected_Frame", idx, "AT");
					SSV("Rotate_Frame_Color", idx, "#43f903FF");
					break;
				case "BA":
					SSV("Rotate_Selected_Frame", idx, "AT");
					SSV("Rotate_Frame_Color", idx, "#0388f9FF");
					break;
				case "RA":
					SSV("Rotate_Selected_Frame", idx, "AT");
					SSV("Rotate_Frame_Color", idx, "#f90309FF");
					break;
			}
		}
		#endregion

		/// <summary>
		/// Removing first means repeated calls leave one subscription. Removing a handler that was
		/// never added does nothing.
		/// </summary>
		private void AddStreamDeckEvents()
		{
			RemoveStreamDeckEvents(); // To prevent double connections
			Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
			Connection.OnSendToPlugin += streamDeckConnection_OnSendToPlugin;
		}

		private void RemoveStreamDeckEvents()
		{
			Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
			Connection.OnSendToPlugin -= streamDeckConnection_OnSendToPlugin;
		}

		private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, BarRaider.SdTools.Wrappers.SDEventReceivedEventArgs<BarRaider.SdTools.Communication.SDEvents.PropertyInspectorDidDisappearEvent> e)
		{
			// Only the event for this button's context is handled.
			if (e.Event.Context == Connection?.ContextId)
			{
				if (StreamDeckLogger.MyLogger.ShouldILog)
					StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MultiMCU:OnPIDidDisappear [" + Connection?.ContextId + "]");
				// Saving when the panel closes keeps the choices made in it.
				IsVisibleInPropertyInspector = false;
				SaveSettings();
			}
		}

		/// <summary>
		/// ShowHideThings runs after the lists and checkboxes are filled, and the result goes to
		/// the panel only when sendToPI is set.
		/// </summary>
		private void PrepareThings(bool sendToPI = false)
		{
			PrepareDropDowns();
			PrepareTranslationFileNames();
			PrepareLoggingCheckbox();
			PrepareKeepSingleSectionOpen();
			ShowHideThings();
			if (sendToPI)
				SendToPI();
		}
		/// <summary>
		/// The global value is copied into the button before it is applied, so the panel shows the
		/// shared choice.
		/// </summary>
		private void PrepareKeepSingleSectionOpen()
		{
			settings.KeepSingleSectionOpen = GlobalSettings.globalSettings.keepSingleSectionOpen;
			collapsableHandler.KeepSingleSectionOpen(string.Empty, settings.KeepSingleSectionOpen);
		}
		/// <summary>
		/// Called when midi ports changes, needed to update PI
		/// </summary>
		private void DawController_PortChangedEvent()
		{
			PrepareMidiOutPort();
			PrepareMidiInPort();
			SendToPI();
		}
		/// <summary>
		/// The payload is a flat object, and each property is handled in turn. The section handler
		/// is tried for every property, and the command checks still run after it.
		/// </summary>
		private void streamDeckConnection_OnSendToPlugin(object sender, BarRaider.SdTools.Wrappers.SDEventReceivedEventArgs<BarRaider.SdTools.Events.SendToPlugin> e)
		{
			if (e.Event.Context == Connection?.ContextId)
			{
				var eventItems = ((JToken)e.Event.Payload).Children().ToList();

				foreach (var item in eventItems)
				{
					var jProperty = (JProperty)item;
					string name = jProperty.Name;
					string value = jProperty.Value.ToObject<string>();

					if (collapsableHandler?.TryHandle(name, value, settings.KeepSingleSectionOpen) ?? false)
					{
						SaveSettings();
					}

					if (name == "ViewLog")
					{
						// Sent on button press
						IsVisibleInPropertyInspector = true;
						StreamDeckLogger.MyLogger.OpenLogFile();
					}
					else if (name == "ClearLog")
					{
						// Sent on button press
						IsVisibleInPropertyInspector = true;
						StreamDeckLogger.MyLogger.ClearLogFile();
					}
					else if (name == "UploadLog")
					{
						// Sent on button press
						IsVisibleInPropertyInspector = true;
						// Seems UploadLog only runs async when action is restarted by clicking
						// the image in actionlist. (Not when dragging the same action and dropping
						// again, nor "selecting" the button in the streambar.) Why? :-/
						FileStorage.UploadLogFileAsync(this.Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
					}
					else if (name == "Copy")
					{
						// Button press
						if (value == "id")
						{
							// Copies only when the value is id, and any other value is ignored.
							ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
						}
					}
					else if (name == "LogFileInformation")
					{
						IsVisibleInPropertyInspector = true;
						SendPopupWindowToPI("LogFileInformation.html");
					}
					else if (name == "ok")
					{
						// Acknowledging clears the version message, and ShowHideThings then hides
						// it on the panel.
						GlobalSettings.SetAcknowledgedVersionNumber(Connection);
						settings.versionMessage = string.Empty;
						ShowHideThings();
						SendToPI();
					}
					else if (name == "Eca")
					{
						collapsableHandler.OpenAllSections();
						SendToPI();
					}
					else if (name == "portsok")
					{
						// Port problems are presented to the user when upgrading actions/plugin.
						// When the user has clicked on the warnings in the PI, the notification should
						// disappear on pages when next they are opened.
						settings.showInit = false;
						SendToPI();
					}
					else if (value == "propertyInspectorPresent")
					{
						// Mainly to update information (news) on the PI
						if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog)
								StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MultiMCU:OnSendToPlugin [" + Connection?.ContextId + " propertyInspectorPresent]");
							// Reached only once the constructor has finished and global settings
							// have been received. An earlier request is ignored and does nothing.
							IsVisibleInPropertyInspector = true;
							SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, Connection));
							PrepareThings();
							SaveSettings(); // Will also call SendToPI, saving dropdown values or the like.
						}
					}
					else if (name == "ExplainAlgorithms")
					{
						if (StreamDeckLogger.MyLogger.ShouldILog)
		
						StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialScript:ExplainAlgorithms [{Connection?.ContextId} {value}]");
						// Don't save settings, this is just an internal event
						IsVisibleInPropertyInspector = true;
						SendPopupWindowToPI("ExplainAlgorithms.html");
					}


				}
			}
		}

		/// <summary>
		/// Returns whether the lists had entries before they were replaced by empty ones. Both
		/// lists are counted, and a null list counts as 0. For example, an empty in-list with five
		/// out-ports gives 5 and true.
		/// </summary>
		private bool ClearDropdowns()
		{
			int? count = (settings.MidiInPort?.Count ?? 0) + (settings.MidiOutPort?.Count ?? 0);
			if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
				StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:ClearDropdowns [{Connection?.ContextId} {LogSpec()} count = {count.GetValueOrDefault()}]");
			settings.MidiInPort = new List<DisplayMidiItem>();
			settings.MidiOutPort = new List<DisplayMidiItem>();
			return count.GetValueOrDefault() > 0;
		}

		/// <summary>
		/// Special design, need fix layout names
		/// </summary>
		private void PrepareLayoutDropdown()
		{
			// A selected layout that is not loaded is kept as an extra entry with its last known
			// name plus (Not found), so the dropdown still shows it. A layout that is found
			// refreshes the stored display name.
			List<DisplayMidiItem> layout = MCUFileController.GetLoadedLayouts();

			DisplayMidiItem selItem = layout.Where(m => m.InternalName == settings.selectedMackieLayout).FirstOrDefault();
			if (selItem == null)
			{
				layout.Add(new DisplayMidiItem(settings.selectedMackieLayout, $"{settings.selectedLayoutName} (Not found)", string.Empty));
			}
			else
			{
				settings.selectedLayoutName = selItem.Name;
			}

			settings.layout = layout;
		}

		/// <summary>
		/// Device numbers 1 to 8, stored as strings. For example, 3 is labelled "3 - Extender" when
		/// GetExtender(3) is true.
		/// </summary>
		private void PrepareDeviceList()
		{
			settings.DeviceNumber = new List<DisplayMidiItem>();
			for (int i = 1; i < 9; i++)
			{
				string ext = UserSettings.GetExtender(i) ? "Extender": "Main device";
				settings.DeviceNumber.Add(new DisplayMidiItem($"{i}", $"{i} - {ext}", string.Empty));
			}
		}

		/// <summary>
		/// None is always the first entry. A stored value is resolved in order: as an area internal
		/// name, then as a command ID in the loaded layout whose area is taken, then as empty,
		/// which becomes Generic. An unknown value is kept as an extra entry marked (Not found).
		/// When a command ID resolves to an area, the setting is rewritten to that area's internal
		/// name, so the ID itself is no longer stored.
		/// </summary>
		private void PrepareRotateAreaDropdown()
		{
			var areaitems = GetRotateAreaItems();
			areaitems.Insert(0, new DisplayMidiItem("None", "None", string.Empty));

			// Get selected or name for lists
			for (int buttonidx = 1; buttonidx < 5; buttonidx++)
			{
				string selItem = GSV("Rotate_selectedArea", buttonidx);
				var item = areaitems.Where(m => m.InternalName == selItem).FirstOrDefault();
				if (item == null)
				{
					if (multi_common.SelectedLayoutFile != null)
					{
						// Front end action select by ID name (aka Generad-2-ButtonRotateRight)
						MCUButtonCommand mcuAction = multi_common.SelectedLayoutFile?.GetCommands().Where(m => m.ID == selItem).FirstOrDefault();
						if (mcuAction != null)
						{
							// So, somewhat inaccurately - when using dropdown lists - pick Generic-Generic instead.
							item = areaitems.Where(m => m.InternalName == mcuAction.Area).FirstOrDefault();
						}
					}
				}
				if (item == null)
				{
					if (string.IsNullOrWhiteSpace(selItem))
						SSV("Rotate_selectedArea", buttonidx, "Generic");
					else
						areaitems.Add(new DisplayMidiItem(selItem, $"{GSV("Rotate_selectedArea", buttonidx)} (Not found)", string.Empty));
				}
				else
				{
					SSV("Rotate_selectedAreaName", buttonidx, item.Name);
					SSV("Rotate_selectedArea", buttonidx, item.InternalName);
				}
				SL("Rotate_Area", buttonidx, areaitems);
			}
		}
		/// <summary>
		/// Insert(0) pushes earlier entries down, so Same goes in first and None second. The list
		/// then starts None, Same and the areas.
		/// </summary>
		private void PrepareRotateWPAreaDropdown()
		{
			var areaitems = GetRotateAreaItems(true);
			areaitems.Insert(0, new DisplayMidiItem("Same", "Same section and function as above", string.Empty));
			areaitems.Insert(0, new DisplayMidiItem("None", "None", string.Empty));

			// Get selected or name for lists
			for (int buttonidx = 1; buttonidx < 5; buttonidx++)
			{
				string selItem = GSV("RotateWP_selectedArea", buttonidx);
				var item = areaitems.Where(m => m.InternalName == selItem).FirstOrDefault();
				if (item == null)
				{
					if (multi_common.SelectedLayoutFile != null)
					{
						// Front end action select by ID name (aka Generad-2-ButtonRotateRight)
						MCUButtonCommand mcuAction = multi_common.SelectedLayoutFile?.GetCommands().Where(m => m.ID == selItem).FirstOrDefault();
						if (mcuAction != null)
						{
							// So, somewhat inaccurately - when using dropdown lists - pick Generic-Generic instead.
							item = areaitems.Where(m => m.InternalName == mcuAction.Area).FirstOrDefault();
						}
					}
				}
				if (item == null)
				{
					if (string.IsNullOrWhiteSpace(selItem))
						SSV("RotateWP_selectedArea", buttonidx, "Generic");
					else
						areaitems.Add(new DisplayMidiItem(selItem, $"{GSV("RotateWP_selectedArea", buttonidx)} (Not found)", string.Empty));
				}
				else
				{
					SSV("RotateWP_selectedAreaName", buttonidx, item.Name);
					SSV("RotateWP_selectedArea", buttonidx, item.InternalName);
				}
				SL("RotateWP_Area", buttonidx, areaitems);
			}
		}
		/// <summary>
		/// Follows the same resolution rules as the rotate area list.
		/// </summary>
		private void PreparePressAreaDropdown()
		{
			// PrepPressAreaDropdown
			var areaitems = GetPressAreaItems();
			areaitems.Insert(0, new DisplayMidiItem("None", "None", string.Empty));

			// Get selected or name for lists
			for (int buttonidx = 1; buttonidx < 5; buttonidx++)
			{
				string selItem = GSV("Press_selectedArea", buttonidx);
				var item = areaitems.Where(m => m.InternalName == selItem).FirstOrDefault();
				if (item == null)
				{
					if (multi_common.SelectedLayoutFile != null)
					{
						MCUButtonCommand mcuAction = multi_common.SelectedLayoutFile?.GetCommands().Where(m => m.ID == selItem).FirstOrDefault();
						if (mcuAction != null)
						{
							item = areaitems.Where(m => m.InternalName == mcuAction.Area).FirstOrDefault();
						}
					}
				}
				if (item == null)
				{
					if (string.IsNullOrWhiteSpace(selItem))
						SSV("Press_selectedArea", buttonidx, "Generic");
					else
						areaitems.Add(new DisplayMidiItem(selItem, $"{GSV("Press_selectedArea", buttonidx)} (Not found)", string.Empty));
				}
				else
				{
					SSV("Press_selectedAreaName", buttonidx, item.Name);
					SSV("Press_selectedArea", buttonidx, item.InternalName);
				}
				SL("Press_Area", buttonidx, areaitems);
			}
		}
		/// <summary>
		/// Tap uses the press area items and follows the same resolution rules.
		/// </summary>
		private void PrepareTapAreaDropdown()
		{
			// PrepareTapAreaDropdown
			var areaitems = GetPressAreaItems();
			areaitems.Insert(0, new DisplayMidiItem("None", "None", string.Empty));

			// Get selected or name for lists
			for (int buttonidx = 1; buttonidx < 5; buttonidx++)
			{
				string selItem = GSV("Tap_selectedArea", buttonidx);
				var item = areaitems.Where(m => m.InternalName == selItem).FirstOrDefault();
				if (item == null)
				{
					if (multi_common.SelectedLayoutFile != null)
					{
						MCUButtonCommand mcuAction = multi_common.SelectedLayoutFile?.GetCommands().Where(m => m.ID == selItem).FirstOrDefault();
						if (mcuAction != null)
						{
							item = areaitems.Where(m => m.InternalName == mcuAction.Area).FirstOrDefault();
						}
					}
				}
				if (item == null)
				{
					if (string.IsNullOrWhiteSpace(selItem))
						SSV("Tap_selectedArea", buttonidx, "Generic");
					else
						areaitems.Add(new DisplayMidiItem(selItem, $"{GSV("Tap_selectedArea", buttonidx)} (Not found)", string.Empty));
				}
				else
				{
					SSV("Tap_selectedAreaName", buttonidx, item.Name);
					SSV("Tap_selectedArea", buttonidx, item.InternalName);
				}
				SL("Tap_Area", buttonidx, areaitems);
			}
		}
		/// <summary>
		/// Reads each button's stored area, so values normalised by the area dropdown methods are
		/// seen only if those ran first.
		/// </summary>
		private void PrepareRotateFunctionDropdowns()
		{
			for (int buttonidx = 1; buttonidx < 5; buttonidx++)
			{
				string area = GSV("Rotate_selectedArea", buttonidx);
				PrepareRotateFunctionDropdown(string.Empty, area, area, false, buttonidx);
			}
		}
	}
	#endregion
}
