/*
 * Builds the dial's property-inspector lists from the commands of the selected layout file,
 * chooses the display object that draws the dial, and saves or pushes settings to the Stream Deck.
 * Area lists come from GetAreaItems with a filter, and function lists come from
 * PrepareFunctionDropdown. Both read and write settings properties by name through reflection
 * (GetS/SetS), so each section string must match a property prefix of PluginSettings_DialMCU. A
 * section's area dropdown has to be prepared before its function dropdown, because the function
 * list reads the selected area. Dispose tears down subscriptions and worker tokens and disposes
 * the connection last, guarded so it runs once.
 */
using BarRaider.SdTools;
using DisplayController.Dial;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi.Script;
using StreamDeckLogger;
using System.IO;
using System.Reflection;

namespace StreamDeck_Midi
{
	/// <summary>
	/// Drawing, saving and the area/function lists of the MCU dial. The lists are the same for every section:
	/// Rotate offers faders and V-Pots, RotateWP also switch pairs, Press and the taps the remaining functions.
	/// </summary>
	public partial class PluginActionDialMCU : EncoderBase
	{
		/// <summary>
		/// Delegates drawing to dial_common, handing it the display object last chosen by
		/// GetDisplayObject.
		/// </summary>
		private void ShowValue(bool forceupdate = false, int? ticks = null, bool sendFailed = false, bool selectedChannelUnknown = false, bool showLongValue = false)
		{
			dial_common.ShowValue(forceupdate, ticks, sendFailed, selectedChannelUnknown, displayObject);
		}

		/// <summary>
		/// Picks the display for the current settings: the channel selector while it is up, else the Rotate
		/// function's fader, bar or V-Pot (two large icons while idle). True when the display object was replaced.
		/// </summary>
		private bool GetDisplayObject()
		{
			// type stays null when Rotate is none of fader, bar or V-Pot.
			Type type = null;
			if (isSelector) type = typeof(Dial_Selector);
			else if (dial_common.IsFader("Rotate")) type = dial_common.AreLargeIconsShown && !isRotated ? typeof(Dial_2Icons) : typeof(Dial_Fader);
			else if (dial_common.IsBar("Rotate")) type = dial_common.AreLargeIconsShown && !isRotated ? typeof(Dial_2Icons) : typeof(Dial_Bar);
			else if (dial_common.IsVPot("Rotate")) type = dial_common.AreLargeIconsShown && !isRotated ? typeof(Dial_2Icons) : typeof(Dial_VPot);
			// Comparing with the current object's type avoids rebuilding an object of the same
			// kind. On the first call the null-conditional compares against null.
			if (type == displayObject?.GetType())
				return false;
			if (type == typeof(Dial_Selector))
			{
				// Only the channel group from GetAreaItems survives the "Ch." filter: Ch.1 to
				// Ch.8, Ch.Selected and Ch.Ma. The "Channel Strips" markers have an empty internal
				// name and drop out.
				List<DisplayController.Data.DisplayMidiItem> channels = GetPressAreaItems().Where(m => m.InternalName.StartsWith("Ch.")).Select(m => new DisplayController.Data.DisplayMidiItem(m.InternalName, m.Name, "")).ToList();
				// FindIndex gives -1 when the Rotate area is not a channel, and Math.Max turns
				// that into the first entry. For example, "Ch.3" gives index 2 and "Generic" gives
				// 0.
				displayObject = new Dial_Selector(Connection, channels, Math.Max(0, channels.FindIndex(m => m.InternalName == settings.Rotate_selectedArea)), string.Empty, false);
			}
			else if (type == typeof(Dial_2Icons)) displayObject = new Dial_2Icons(Connection, ButtonPosition);
			else if (type == typeof(Dial_Fader)) displayObject = new Dial_Fader(Connection, ButtonPosition);
			else if (type == typeof(Dial_Bar)) displayObject = new Dial_Bar(Connection, ButtonPosition);
			else if (type == typeof(Dial_VPot)) displayObject = new Dial_VPot(Connection, ButtonPosition);
			return true;
		}

		/// <summary>
		/// The lists are rebuilt only while the inspector is visible, but commands are reattached
		/// and the dial redrawn in every case.
		/// </summary>
		private void MCUFileController_FilesChangedEvent(WatcherChangeTypes ct, string file, string oldFile)
		{
			if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"DialMCU:FileCtrl_ChangedEvent [{Connection.ContextId} {ct} '{file}']");
			if (IsVisibleInPropertyInspector)
			{
				PrepareDropDowns();
				SendToPI();
			}
			// Reattaching comes before TriggerShow so the redraw uses the commands of the changed
			// file.
			dial_common.AttachCommands();
			TriggerShow();
		}

		/// <summary>
		/// A VU checkbox is offered for a Rotate fader other than the master whose fader design has a VU image.
		/// </summary>
		private bool CanShowVU()
		{
			if (!dial_common.IsFader("Rotate") || dial_common.RotateCommand?.ID == "Ma.Fader") return false;
			// An unknown fader type makes GetItem's result null, the chain yields null, and the
			// method returns false.
			return !string.IsNullOrWhiteSpace(FaderV2.FaderFileController.GetItem(settings.Rotate_Fader_Selected_Type)?.VUImage_Dial);
		}

		/// <summary>
		/// Sets a three-way marker. It is null when the section is off. When a state icon path is
		/// set, it records whether that file exists, checking the On path before the Off path.
		/// Otherwise it is true.
		/// </summary>
		private void GetTapRightSectionMarker()
		{
			if (settings.Tap_Right_selectedArea == "None")
				settings.Tap_Right_ShowSectionActive = null;
			else if (settings.Tap_Right_ShowStateIcon && !string.IsNullOrWhiteSpace(settings.Tap_Right_OnIconPath))
				settings.Tap_Right_ShowSectionActive = File.Exists(settings.Tap_Right_OnIconPath);
			else if (settings.Tap_Right_ShowStateIcon && !string.IsNullOrWhiteSpace(settings.Tap_Right_OffIconPath))
				settings.Tap_Right_ShowSectionActive = File.Exists(settings.Tap_Right_OffIconPath);
			else
				settings.Tap_Right_ShowSectionActive = true;
		}

		private void PrepareTextDropdowns()
		{
			// TextItems may swap the selection for the name fixed by the curve controller, so the
			// result is written back.
			settings.Rotate_Text = TextItems(settings.Rotate_CC_Max, settings.Rotate_Selected_Text, out string rotateText);
			settings.Rotate_Selected_Text = rotateText;
			settings.RotateWP_Text = TextItems(settings.RotateWP_CC_Max, settings.RotateWP_Selected_Text, out string rotateWPText);
			settings.RotateWP_Selected_Text = rotateWPText;
		}

		// The value formats, then the dB curves for the range; an unknown selection is kept as "(Not found)".
		private List<DisplayMidiItem> TextItems(string max, string selected, out string newSelected)
		{
			List<DisplayMidiItem> items =
			[
				new("None", "None", ""), new("Number", "Number", ""), new("Percent", "Percent", ""), new("PercentMP", "Percent from midpoint", ""),
				new("P50", "Panning L50-R50", ""), new("P100", "Panning L100-R100", ""), new("TF", "Translation file", ""),
			];
			// GetAllCurves gets true only when max parses to more than 127. For example, "16383"
			// gives true, while "127" or a non-number gives false.
			items.AddRange(dbCurveController.GetAllCurves(int.TryParse(max, out int m) && m > 127, selected, out string fixedSelected));
			// A non-blank name returned by the curve controller replaces the stored selection.
			string sel = string.IsNullOrWhiteSpace(fixedSelected) ? selected : fixedSelected;
			if (!items.Any(i => i.InternalName == sel))
				items.Add(new DisplayMidiItem(sel, sel + " (Not found)", ""));
			newSelected = sel;
			return items;
		}

		/// <summary>
		/// Built on first use and cached in excludedFunctions: the selected-channel LCD, Ch.1LCD to
		/// Ch.8LCD, the scrub wheel and the master fader, 11 IDs in all.
		/// </summary>
		private List<string> Press_ExcludedFunctions => excludedFunctions ??= ["Ch.SelectedLCD", .. Enumerable.Range(1, 8).Select(i => $"Ch.{i}LCD"), "TRA.ScrubWheel", "Ma.Fader"];

		/// <summary>
		/// The areas of the layout; channel areas as one group (Ch.1 to Ch.8, selected, master) where Ch.1 occurs.
		/// </summary>
		private List<DisplayMidiItem> GetAreaItems(Func<MCUButtonCommand, bool> filter)
		{
			List<DisplayMidiItem> ret = new List<DisplayMidiItem>();
			// A missing layout yields no areas. Distinct keeps first-seen order, so the channel
			// group sits where Ch.1 first appears.
			foreach (string area in dial_common.SelectedLayoutFile?.GetCommands().Where(filter).Select(m => m.Area).Distinct() ?? [])
			{
				// The channel group is added once, at Ch.1. Other "Ch." areas are skipped, so a
				// layout without Ch.1 offers no channel entries.
				if (area == "Ch.1")
				{
					ret.Add(new DisplayMidiItem("", "Channel Strips", "start"));
					ret.AddRange(Enumerable.Range(1, 8).Select(i => new DisplayMidiItem($"Ch.{i}", $"Channel {i}", "")));
					ret.Add(new DisplayMidiItem("Ch.Selected", "Selected channel", ""));
					ret.Add(new DisplayMidiItem("Ch.Ma", "Master channel", ""));
					ret.Add(new DisplayMidiItem("", "Channel Strips", "end"));
				}
				else if (!area.StartsWith("Ch.") && !excluedAreas.Contains(area))
					ret.Add(new DisplayMidiItem(area, area, ""));
			}
			return ret;
		}

		/// <summary>
		/// Switch pairs count only when includePairs is set, which only the RotateWP lists do.
		/// </summary>
		private bool IsRotateFunction(MCUButtonCommand c, bool includePairs) => c.IsFader || c.IsVpot || (includePairs && c.IsPair);
		private bool IsPressFunction(MCUButtonCommand c) => !Press_ExcludedButtonTypes.Contains(c.ButtonType) && !Press_ExcludedFunctions.Contains(c.ID);

		private List<DisplayMidiItem> GetPressAreaItems() => GetAreaItems(c => true);
		private List<DisplayMidiItem> GetRotateAreaItems(bool includePairs) => GetAreaItems(c => IsRotateFunction(c, includePairs));

		/// <summary>
		/// GetProperty returns null for an unknown name, so a misspelled section makes GetS or SetS
		/// throw a NullReferenceException.
		/// </summary>
		private static PropertyInfo Prop(string name) => typeof(PluginSettings_DialMCU).GetProperty(name);
		private string GetS(string name) => Prop(name).GetValue(settings) as string;
		private void SetS(string name, object value) => Prop(name).SetValue(settings, value);

		/// <summary>
		/// Area list of a section with "None" (and "Same" for the taps) in front. A lost area is taken from the
		/// selected function's area; an empty one becomes "Generic", an unknown one is kept as "(Not found)".
		/// </summary>
		private void PrepareAreaDropdown(string section, List<DisplayMidiItem> items)
		{
			// Both inserts go to index 0, so the final order is "None", "Same", then the areas.
			if (section.StartsWith("Tap")) items.Insert(0, new DisplayMidiItem("Same", "Same as press", ""));
			items.Insert(0, new DisplayMidiItem("None", "None", ""));
			// The list is stored before the fallbacks run, so a later "(Not found)" entry is added
			// to the same list the settings hold.
			SetS($"{section}_Area", items);
			string selected = GetS($"{section}_selectedArea");
			DisplayMidiItem item = items.FirstOrDefault(m => m.InternalName == selected);
			if (item == null)
			{
				// When the stored area no longer exists, the area of the selected command is tried
				// instead.
				string area = dial_common.SelectedLayoutFile?.GetCommands().FirstOrDefault(m => m.ID == GetS($"{section}_Selected_Command_Type"))?.Area;
				item = items.FirstOrDefault(m => area != null && m.InternalName == area);
			}
			if (item != null)
			{
				// Both the internal name and the display name are stored, so a later "(Not found)"
				// label can reuse the name.
				SetS($"{section}_selectedArea", item.InternalName);
				SetS($"{section}_selectedAreaName", item.Name);
			}
			else if (string.IsNullOrWhiteSpace(selected))
				SetS($"{section}_selectedArea", "Generic");
			else
				items.Add(new DisplayMidiItem(selected, GetS($"{section}_selectedAreaName") + " (Not found)", ""));
		}

		private void PreparePressAreaDropdown() => PrepareAreaDropdown("Press", GetPressAreaItems());
		private void PrepareTapLeftAreaDropdown() => PrepareAreaDropdown("Tap_Left", GetPressAreaItems());
		private void PrepareTapRightAreaDropdown() => PrepareAreaDropdown("Tap_Right", GetPressAreaItems());

		/// <summary>
		/// Function list of a section: the area's functions by name. A non-blank selectedItem becomes the
		/// selection if listed; a selection not in the list becomes the first function when forced, else it is
		/// kept as "(Not found)". Unless suppressed, the dial takes the new functions and redraws.
		/// </summary>
		private void PrepareFunctionDropdown(string section, Func<MCUButtonCommand, bool> filter, string selectedItem, bool forceFirstAvailable, bool suppressShow)
		{
			// This reads the area written by PrepareAreaDropdown for the same section.
			string area = GetS($"{section}_selectedArea");
			// Functions are sorted by display name; a missing layout gives an empty list.
			List<DisplayMidiItem> items = dial_common.SelectedLayoutFile?.GetCommands().Where(c => c.Area == area && filter(c))
				.Select(c => new DisplayMidiItem(c.ID, c.Name, "")).OrderBy(x => x.Name).ToList() ?? [];
			if (!string.IsNullOrWhiteSpace(selectedItem) && items.Any(m => m.InternalName == selectedItem))
				SetS($"{section}_Selected_Command_Type", selectedItem);
			DisplayMidiItem item = items.FirstOrDefault(m => m.InternalName == GetS($"{section}_Selected_Command_Type"));
			// Forcing on an empty list sets the command type to an empty string and leaves item
			// null.
			if (item == null && forceFirstAvailable)
			{
				item = items.FirstOrDefault();
				SetS($"{section}_Selected_Command_Type", item?.InternalName ?? string.Empty);
			}
			// An unmatched selection that is not forced gets a "(Not found)" entry, even when the
			// stored ID is blank.
			if (item != null)
				SetS($"{section}_Selected_Command_TypeName", item.Name);
			else if (!forceFirstAvailable)
				items.Add(new DisplayMidiItem(GetS($"{section}_Selected_Command_Type"), GetS($"{section}_Selected_Command_TypeName") + " (Not found)", ""));
			SetS($"{section}_Function", items);
			// With suppressShow set, commands are neither reattached nor redrawn here.
			if (!suppressShow)
			{
				dial_common.AttachCommands();
				TriggerShow();
			}
		}

		private void PrepareRotateFunctionDropdown(string selectedItem = "", bool forceFirstAvailable = false, bool suppressShow = false) => PrepareFunctionDropdown("Rotate", c => IsRotateFunction(c, false), selectedItem, forceFirstAvailable, suppressShow);
		private void PrepareRotateWPFunctionDropdown(string selectedItem = "", bool forceFirstAvailable = false, bool suppressShow = false) => PrepareFunctionDropdown("RotateWP", c => IsRotateFunction(c, true), selectedItem, forceFirstAvailable, suppressShow);
		private void PreparePressFunctionDropdown(string selectedItem = "", bool forceFirstAvailable = false, bool suppressShow = false) => PrepareFunctionDropdown("Press", IsPressFunction, selectedItem, forceFirstAvailable, suppressShow);
		private void PrepareTapLeftFunctionDropdown(string selectedItem = "", bool forceFirstAvailable = false, bool suppressShow = false) => PrepareFunctionDropdown("Tap_Left", IsPressFunction, selectedItem, forceFirstAvailable, suppressShow);
		private void PrepareTapRightFunctionDropdown(string selectedItem = "", bool forceFirstAvailable = false, bool suppressShow = false) => PrepareFunctionDropdown("Tap_Right", IsPressFunction, selectedItem, forceFirstAvailable, suppressShow);

		/// <summary>
		/// The null-conditionals let this run before Connection or settings exist.
		/// </summary>
		private string LogSpec() => $"Device({Connection?.DeviceId}) MCU({settings?.SelectedDeviceNumber}) Layout({settings?.selectedMackieLayout})";

		private Task SaveGlobalSettings()
		{
			return GlobalSettings.SaveGlobalSettings(Connection);
		}

		/// <summary>
		/// Saves without the property inspector lists, puts them back, then refreshes the inspector.
		/// </summary>
		private Task SaveSettings()
		{
			// Each save stamps settings version 1.
			settings.Version = 1;
			// The inspector lists are stripped only for serialization. JObject.FromObject copies
			// the settings before the send, so restoring right after does not change what is
			// saved.
			SaveDynamicData();
			Task retVal = Connection.SetSettingsAsync(JObject.FromObject(settings));
			RestoreDynamicData();
			// Runs after the restore so the inspector receives the full lists.
			SendToPI();
			return retVal;
		}

		private Task SendToPI()
		{
			// With the inspector hidden nothing is sent, and a completed task is returned.
			if (!IsVisibleInPropertyInspector)
				return Task.CompletedTask;
			if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"DialMCU:SendToPI [{Connection.ContextId} {LogSpec()}]");
			return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
		}

		private void SendPopupWindowToPI(string popupWindowPath)
		{
			// The send is not awaited.
			if (IsVisibleInPropertyInspector && !string.IsNullOrEmpty(popupWindowPath))
				Connection.SendToPropertyInspectorAsync(new JObject { { "action", "showPopupWindow" }, { "path", popupWindowPath } });
		}

		/// <summary>
		/// A second activation forces a full redraw.
		/// </summary>
		public override void SecondActivation()
		{
			ShowValue(true);
		}

		public override void Dispose()
		{
			// Guards against a second Dispose repeating the teardown.
			if (disposedValue)
				return;
			disposedValue = true;
			if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"DialMCU:Dispose [{Connection.ContextId} {LogSpec()}]");
			BackgroundScriptController.RemoveSDConnection((SDConnection)Connection);
			MCUFileController.DetachFromMCUFile(Connection.ContextId, settings.selectedMackieLayout, MCUFileController_FilesChangedEvent);
			LayoutFileController.DetachFromLayoutFile(Connection.ContextId, GetLayout(), LayoutFileChanged);
			GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;
			GlobalSettings.MidiStateRestoredEvent -= MidiStateRestored;
			// Tokens that were never created are skipped by the null-conditional.
			foreach (CancellationTokenSource token in new[] { ShowToken, SelectorThreadToken, RotateThreadToken, FaderTouchThreadToken, SaveThreadToken })
				token?.Cancel();
			// Runs before DisconnectMidi, while the MIDI connection is still open.
			SendFaderTouchOffWithLock();
			dial_common.DetachAllTranslationFiles();
			dial_common.DetachAllVpotFaderFiles();
			dial_common.Dispose();
			DisconnectMidi();
			RemoveStreamDeckEvents();
			// Disposed last because the earlier steps still use Connection and its ContextId.
			Connection.Dispose();
		}
	}
}
