/*
 * Runs the shared logic for one Stream Deck dial action. It reads the action's settings by
 * property name through reflection, gets current values either from plain MIDI input or from an
 * MCU connection, and draws them on the dial as a bar, knob, fader, two-icon or popup view.
 * ShowValue is the entry point: it picks a display object from the active sections (Rotate,
 * RotateWP, Tap_Left, Tap_Right), builds a configuration item and a state item through the
 * Get…Configuration and Get…State helpers, and passes both to that object. A warning popup
 * replaces the current view for two seconds on a background thread, and the replaced view is
 * cloned and restored on the next normal call. In MCU mode HandleMCULayout must run before
 * AttachCommands, because AttachCommands resolves the command fields from the layout file it
 * loads. Translation, fader and vpot files are attached per context id and released on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using BarRaider.SdTools;
using BarRaider.SdTools.Backend;
using DisplayController.Dial;
using DisplayController.Dial.LayoutItems;
using DisplayController.Data;
using ImageCacheController2;
using Midi;
using NaturalSort.Extension;
using SkiaSharp;
using StreamDeck_Midi.FaderV2;
using StreamDeckLogger;
using SystemVU = System.CodeDom;


namespace StreamDeck_Midi
	{
	/// <summary>
	/// Holds the state for one dial context. The settings object must be a PluginSettings_Dial or a
	/// PluginSettings_DialMCU, because every settings accessor below picks one of those two types
	/// by reflection.
	/// </summary>
	internal class Dial_Common : IDisposable
		{
		private SDConnection? connection;
		private PluginSettings_DialBase? settings;
		private List<MCUConnectionItem> MCUconnections = new List<MCUConnectionItem>();
		/// <summary>
		/// Set only through UpdateConnections. GetMCUValue, GetPotType, GetFaderState and the title
		/// builders use mcuConnection and selectedMCUConnection directly, so in MCU mode both must
		/// be set before ShowValue runs.
		/// </summary>
		private MCUConnection? mcuConnection;
		private SelectedMCUConnection? selectedMCUConnection;
		private Connection? midiConnection;
		/// <summary>
		/// Set by SetPressedState. While it is true, the RotateWP settings take over the shown
		/// value, the endless check and the title logic, wherever IsUniqueWP or the MCU pair test
		/// allows it.
		/// </summary>
		private bool isPressed;
		private string buttonposition;
		/// <summary>
		/// Passed to each display object's Show so that it rebuilds its layout. It is set by
		/// ResetLayoutLoadedFlag and whenever ShowValue swaps in a new display object, and it is
		/// cleared only after a Rotate render.
		/// </summary>
		internal bool resetLayout = false;
		private bool resetFaderTitle = false;
		/// <summary>
		/// Set by SetRotatedState. Together with isPressed it decides whether an MCU RotateWP pair
		/// on the selected track counts as being turned, and whether large tap icons replace the
		/// bar.
		/// </summary>
		private bool isRotated;
		/// <summary>
		/// RotateCommand and the four command fields below are resolved from SelectedLayoutFile by
		/// AttachCommands. Each one is null when its section's area is None, when no layout is
		/// loaded, or when no command has the selected ID.
		/// </summary>
		internal MCUButtonCommand? RotateCommand;
		internal MCUButtonCommand? RotateWPCommand;
		internal MCUButtonCommand? PressCommand;
		internal MCUButtonCommand? TapRightCommand;
		internal MCUButtonCommand? TapLeftCommand;
		/// <summary>
		/// The MCU layout file attached by HandleMCULayout. A change in the selectedMackieLayout
		/// setting is detected by comparing against its FileName.
		/// </summary>
		internal MCUFileEntry? SelectedLayoutFile;
		private bool isNRPN { get => GSV("Rotate_Selected_Command_Type") == "NRPN"; }
		/// <summary>
		/// True when the configured output port resolves to MidiController.NoMidiOutput. ShowValue
		/// uses it to pick the wording of the send-failed popup.
		/// </summary>
		private bool OutputPortNoSet { get => Tools.GetPort(GSV("selectedMidiOutPort")) == MidiController.NoMidiOutput; }

		/// <summary>
		/// Command types that carry no controller number of their own. For these, GetOnValue reads
		/// the on-value from the CC_Number setting, GetIconState passes no number to the value
		/// lookup, and GetAllAboveIsOn always answers false.
		/// </summary>
		private List<string> ChannelCommands = new List<string>
		{
			"PC", "CP", "PB"
		};

		private bool isMCU;

		/// <summary>
		/// The view currently drawn on the dial. ShowValue replaces it whenever the required view
		/// type changes, and ReloadLayout forwards to it.
		/// </summary>
		private DisplayController.Dial.Dial_DisplayObject displayObject;
		/// <summary>
		/// A clone of the view that a popup or the two-icon view displaced. It is filled only when
		/// empty (??=), so a second warning in a row keeps the real view. The next ShowValue that
		/// is not a warning restores it and clears it.
		/// </summary>
		private DisplayController.Dial.Dial_DisplayObject displayObject_saved;

		/// <summary>
		/// The thread and token behind the two-second warning timeout. Each new ShowValue cancels
		/// the pending token first, so an older timer cannot restore the view over a newer state.
		/// </summary>
		private Thread WarningThread = null;
		private CancellationTokenSource WarningThreadToken;

		/// <summary>
		/// A virtual position from 0 to 127 for endless encoders, which send only relative ticks.
		/// GetNewCWCCWPosition advances it, and GetVPotState shows it in place of a real value.
		/// </summary>
		private int CWCCWPosition = 0;
		private List<string> TranslationFileEnabledCommands = new List<string>
		{
			"CC",
			"CCW"
		};

		/// <summary>
		/// Translation entries used when the selected text is "TF". Rotate and RotateWP may point
		/// to the same entry object when they name the same file, and HandleTranslationAttachement
		/// detaches an entry only when the other section does not use it.
		/// </summary>
		internal TranslationFileEntry Rotate_TranslationFile;
		internal TranslationFileEntry RotateWP_TranslationFile;

		/// <summary>
		/// The callback given to the last HandleTranslationAttachement. DetachAllTranslationFiles
		/// reuses it, because the detach call needs the same callback that was used to attach.
		/// </summary>
		TranslationController.FileChanged _translationFileChanged;

		/// <summary>
		/// Rotate command types for which HandleFaderVpotAttachement attaches a fader file.
		/// IsFader("Rotate") must hold as well.
		/// </summary>
		private List<string> FaderFileEnabledCommands = new List<string>
		{
			"CC",
			"CCW",
			"NRPN",
			"PB",
			"CP",
			"PC",
			"Ch.1Fader",
			"Ch.2Fader",
			"Ch.3Fader",
			"Ch.4Fader",
			"Ch.5Fader",
			"Ch.6Fader",
			"Ch.7Fader",
			"Ch.8.Fader",
			"Ma.Fader",
			"Ch.SelectedFader" 
		};
		/// <summary>
		/// The fader callback and file name currently attached. A detach always uses the stored
		/// pair, so a later attach with a new callback still releases the old file correctly.
		/// </summary>
		StreamDeck_Midi.FaderV2.FaderFileController.FileChanged FaderConfigFileChanged;
		private string AttachedFaderFile = string.Empty;

		/// <summary>
		/// Rotate command types for which HandleFaderVpotAttachement attaches a vpot file.
		/// IsVPot("Rotate") must hold as well.
		/// </summary>
		private List<string> VpotFileEnabledCommands = new List<string>
		{
			"CC",
			"CCW",
			"NRPN",
			"PB",
			"CP",
			"PC",
			"Ch.1Pot",
			"Ch.2Pot",
			"Ch.3Pot",
			"Ch.4Pot",
			"Ch.5Pot",
			"Ch.6Pot",
			"Ch.7Pot",
			"Ch.8Pot",
			"Ch.SelectedPot",
			"TRA.ScrubWheel"
		};

		/// <summary>
		/// The vpot callback and file name currently attached. They mirror the fader pair above and
		/// are used in the same way on detach.
		/// </summary>
		VPotFileController.FileChanged VpotConfigFileChanged;
		private string AttachedVPotFile = string.Empty;



		/// <summary>
		/// Keeps the connection and settings and fixes MIDI or MCU mode for the lifetime of the
		/// instance. isMCU changes which settings keys IsSectionActive and the Is… helpers read, so
		/// it cannot change afterwards.
		/// </summary>
		internal Dial_Common(SDConnection _connection, PluginSettings_DialBase _settings, bool _isMCU = false)
			{
			connection = _connection;
			settings = _settings;
			isMCU = _isMCU;
			for (int c = 0; c < 8; c++)
				{
				MCUconnections.Add(new MCUConnectionItem());
				}
			}


		/// <summary>
		/// Used in plain MIDI mode. Values are read through DialConnectionController, not through
		/// this connection.
		/// </summary>
		internal void UpdateConnections(Connection? _midiConnection)
			{
			midiConnection = _midiConnection;
			}


		/// <summary>
		/// Used in MCU mode. Both objects are read directly by the value and title helpers, so they
		/// must be set before ShowValue.
		/// </summary>
		internal void UpdateConnections(MCUConnection _mcuConnection, SelectedMCUConnection _selectedMCUConnection)
			{
			mcuConnection = _mcuConnection;
			selectedMCUConnection = _selectedMCUConnection;
			}


		internal void SetPressedState(bool _isPressed)
			{
			isPressed = _isPressed;
			}

		internal void SetRotatedState(bool _isRotated)
			{
			isRotated = _isRotated;
			}


		/// <summary>
		/// True when either tap section is active and has both its state icon and its large-icons
		/// option turned on. ShowValue then uses the two-icon view instead of the bar while the
		/// dial is not being turned.
		/// </summary>
		internal bool AreLargeIconsShown
			{
			get
				{
				if (IsSectionActive("Tap_Left") && (GBV("Tap_Left_ShowStateIcon") && GBV("Tap_Left_ShowLargeIcons")))
					return true;
				if (IsSectionActive("Tap_Right") && (GBV("Tap_Right_ShowStateIcon") && GBV("Tap_Right_ShowLargeIcons")))
					return true;
				return false;
				}
			}

		/// <summary>
		/// Renders the dial and returns nothing. The order of checks is: unknown selected channel,
		/// then send failure, and only then the normal view. Warnings show a popup and start a
		/// timer thread that calls this method again after two seconds. A normal render first
		/// restores any saved view, then chooses bar, knob or fader from the Rotate display type.
		/// When only RotateWP is active it uses the bar or two-icon view, then large icons, and
		/// otherwise a "No action" popup. Any exception is logged and swallowed, so a failed render
		/// leaves the previous image in place.
		/// </summary>
		internal void ShowValue(bool forceupdate = false, int? ticks = null, bool sendFailed = false, bool selectedChannelUnknown = false, DisplayController.Dial.Dial_DisplayObject? dObject = null)
			{
			try
				{

				// Cancels a pending warning timer so that it cannot restore an older view over the
				// one being drawn now.
				WarningThreadToken?.Cancel();

				if (selectedChannelUnknown)
					{
					// The clone is stored only when nothing is saved yet. Repeated warnings
					// therefore keep the original view, not a popup.
					displayObject_saved ??= (DisplayController.Dial.Dial_DisplayObject?)displayObject?.Clone();
					displayObject = new Dial_Popup(connection, buttonposition);
					((Dial_Popup)displayObject).Show(Dial_Popup.eIcon.Warning, "Selected channel", "is not known");

					// A new token per warning. WarningHandler receives the token as its start
					// argument and gives up quietly once it is cancelled.
					WarningThreadToken = new CancellationTokenSource();
					WarningThread = new Thread(WarningHandler);
					WarningThread.Start(WarningThreadToken.Token);

					}
				else
				if (sendFailed)
					{
					displayObject_saved ??= (DisplayController.Dial.Dial_DisplayObject?)displayObject?.Clone();
					displayObject = new Dial_Popup(connection, buttonposition);
					// The popup wording depends on the cause: an output port that is not
					// configured comes first, then a port that is configured but not open, and
					// otherwise a general send failure.
					if (OutputPortNoSet)
						((Dial_Popup)displayObject).Show(Dial_Popup.eIcon.Warning, "Midi output port", "is not defined");
					else
					if (!MidiController.Instance.IsOutPortOpen(Tools.GetPort(GSV("selectedMidiOutPort"))))
						((Dial_Popup)displayObject).Show(Dial_Popup.eIcon.Warning, "Midi output port", "is not connected");
					else
						((Dial_Popup)displayObject).Show(Dial_Popup.eIcon.Warning, "Failed to send", "Midi command");

					WarningThreadToken = new CancellationTokenSource();
					WarningThread = new Thread(WarningHandler);
					WarningThread.Start(WarningThreadToken.Token);

					}
				else
					{
					// Restores the view that was replaced by a warning or by the two-icon view,
					// then clears the saved copy so that it is used only once.
					if (displayObject_saved != null)
						{
						displayObject = (DisplayController.Dial.Dial_DisplayObject?)displayObject_saved?.Clone();
						displayObject_saved = null;
						}

					if (IsSectionActive("Rotate"))
						{

						// "pan" and "horizontal" share the bar path, "fader" takes the fader path,
						// and every other value, including "knob", falls to the default vpot path.
						// The fader case works even though it is written after default.
						switch (GSV("Rotate_Selected_Display_Type"))
							{
							case "pan":
							case "horizontal":

								var barState = GetBarState();
								var barConfiguration = GetBarConfiguration();

								// A caller may supply a display object of a different type. It
								// replaces the current one and forces a full redraw, because the
								// old layout does not fit the new view.
								if (dObject is not null && displayObject?.GetType() != dObject?.GetType())
									{
									displayObject = dObject;
									forceupdate = true;
									}

								// A bar view receives the custom layout path only when
								// CustomLayout_Use is set. The two-icon view gets neither a path
								// nor layout objects.
								if ((displayObject as Dial_Bar) is { } barDo)
									barDo.Show(barConfiguration, barState, forceupdate, resetLayout, GBV("CustomLayout_Use") ? GSV("CustomLayout_Fullpath") : "", LayoutFileController.GetLayoutObjects(GetLayout()));
								else
								if ((displayObject as Dial_2Icons) is { } _2icons)
									_2icons.Show(barConfiguration, barState, forceupdate, resetLayout);

								break;

							default:

								var vpotState = GetVPotState(ticks);
								var vpotConfiguration = GetVPotConfiguration();

								if (dObject is not null && displayObject?.GetType() != dObject?.GetType())
									{
									displayObject = dObject;
									forceupdate = true;
									}

								if ((displayObject as Dial_VPot) is { } vpot)
									vpot.Show(vpotConfiguration, vpotState, forceupdate, resetLayout, GBV("CustomLayout_Use") ? GSV("CustomLayout_Fullpath") : "", LayoutFileController.GetLayoutObjects(GetLayout()));
								else
								if ((displayObject as Dial_2Icons) is { } _2icons)
									_2icons.ShowForVPot(vpotConfiguration, vpotState, forceupdate, resetLayout);

								break;


							case "fader":

								var faderState = GetFaderState(ticks);
								var faderConfiguration = GetFaderConfiguration();

								if (dObject is not null && displayObject?.GetType() != dObject?.GetType())
									{
									displayObject = dObject;
									forceupdate = true;
									}

								if ((displayObject as Dial_Fader) is { } fader)
									fader.Show(faderConfiguration, faderState, forceupdate, resetLayout, GBV("CustomLayout_Use") ? GSV("CustomLayout_Fullpath") : "", LayoutFileController.GetLayoutObjects(GetLayout()));
								else
								if ((displayObject as Dial_2Icons) is { } _2icons)
									_2icons.ShowForFader(faderConfiguration, faderState, forceupdate, resetLayout);

								break;
							}

						// The layout has now been applied by whichever view ran, so the next
						// render can update values without rebuilding it.
						resetLayout = false;

						}
					else
					if (IsSectionActive("RotateWP"))
						{
						// With RotateWP display set to "None" nothing is drawn, and the current
						// image stays on the dial.
						if (GSV("RotateWP_Selected_Display") != "None")
							{
							var barState = GetBarState();
							var barConfiguration = GetBarConfiguration();

							Type? doType = null;

							// Large tap icons replace the bar only while the dial is not being
							// turned, so turning the dial shows the value bar again.
							if (AreLargeIconsShown && !isRotated)
								doType = typeof(DisplayController.Dial.Dial_2Icons);
							else
								doType = typeof(DisplayController.Dial.Dial_Bar);

							// When the view type changes, a new object is created and resetLayout
							// is set, so its first Show builds the layout from scratch.
							if (doType != displayObject?.GetType())
								{
								resetLayout = true;
								if (doType == typeof(Dial_2Icons))
									displayObject = new Dial_2Icons(connection, buttonposition);
								else
								if (doType == typeof(Dial_Bar))
									displayObject = new Dial_Bar(connection, buttonposition);
								}

							// In this path the view is drawn without a custom layout and without a
							// reset flag, even when resetLayout was just set. The flag is carried
							// over to the next render.
							if ((displayObject as Dial_Bar) is { } barDo)
								barDo.Show(barConfiguration, barState, forceupdate, false, "", []);
							else
							if ((displayObject as Dial_2Icons) is { } _2icons)
								_2icons.Show(barConfiguration, barState, forceupdate, false);

							}
						}
					else
					if (AreLargeIconsShown && !isRotated)
						{
						var state = GetBarState();
						var configuration = GetBarConfiguration();
						// Entering the two-icon view stores the current view, so that the next
						// render in which the icons no longer apply can go back to it.
						if (displayObject?.GetType() != typeof(Dial_2Icons))
							{
							displayObject_saved ??= (DisplayController.Dial.Dial_DisplayObject?)displayObject?.Clone();

							resetLayout = true;
							displayObject = new Dial_2Icons(connection, buttonposition);
							}
						(displayObject as Dial_2Icons)?.Show(configuration, state, forceupdate, false);
						}
					else
						{
						// With no active section and no icons, a fixed "No action" popup is shown.
						// The view is created only once, and the earlier view is saved.
						if (displayObject?.GetType() != typeof(Dial_Popup))
							{
							displayObject_saved ??= (DisplayController.Dial.Dial_DisplayObject?)displayObject?.Clone();

							displayObject = new Dial_Popup(connection, buttonposition);
							resetLayout = true;
							}
						((Dial_Popup)displayObject).Show(Dial_Popup.eIcon.Warning, "No action", "is defined");

						}

					}

				}
			catch (Exception ex)
				{
				// The exception is only logged. The caller sees no failure, and the dial keeps its
				// last image.
				if (MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:ShowValue [{connection?.ContextId} Exception2: {ex}]");
				}
			}

		/// <summary>
		/// Makes the next ShowValue pass resetLayout to the display object, which rebuilds its
		/// layout.
		/// </summary>
		internal void ResetLayoutLoadedFlag()
			{
			resetLayout = true;
			}


		/// <summary>
		/// Returns the layout JSON path for the active view. Rotate takes priority over RotateWP,
		/// and for Rotate a custom layout wins over the built-in fader, bar and vpot files. Only
		/// the bar file is offered for RotateWP. An empty string comes back when no case matches,
		/// including an active Rotate section whose display type fits none of the three checks.
		/// </summary>
		internal string GetLayout()
			{
			if (IsSectionActive("Rotate"))
				{ 
				if (GBV("CustomLayout_Use"))
				return GSV("CustomLayout_Fullpath");
					else
				if (IsFader("Rotate"))
					{
					return Path.Combine(Tools.PluginPath, "Layouts", "ts_fader.json");
					}
				else
				    if (IsBar("Rotate"))
					{
					return Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json");
					}
				else
					if (IsVPot("Rotate"))
					{
					return Path.Combine(Tools.PluginPath, "Layouts", "ts_vpot.json");
					}
				}
			else
				if (IsSectionActive("RotateWP"))
					{
					if (IsBar("RotateWP"))
						{
						return Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json");
						}
					}
			return string.Empty;
			}

		/// <summary>
		/// Builds the knob configuration from the vpot file named in Rotate_Knob_Selected_Type,
		/// plus the tap icon and color settings. When that file is not found, a default item is
		/// returned with none of these fields set.
		/// </summary>
		private Dial_VPotConfigurationItem GetVPotConfiguration()
			{
			Dial_VPotConfigurationItem configurationItem = new Dial_VPotConfigurationItem();

			// The file item is cloned so that the values copied from it are not tied to the shared
			// cached item.
			var vpot = VPotFileController.GetItem(GSV("Rotate_Knob_Selected_Type"))?.Clone();
			if (vpot != null)
				{
				configurationItem.IsFullVPot = !GBV("Rotate_Knob_Display_Half");
				configurationItem.BackgroundImage_Dial = vpot.BackgroundImage_Dial;
				configurationItem.RotaryImage = vpot.RotaryImage;
				configurationItem.RingImage = vpot.RingImage;
				configurationItem.PotType = GetPotType();
				configurationItem.FixedImageCCW = vpot.FixedImageCCW;
				configurationItem.FixedImageCW = vpot.FixedImageCW;
				configurationItem.LeftIcon_Show = IsSectionActive("Tap_Left") && GBV("Tap_Left_ShowStateIcon");
				configurationItem.LeftIcon_OnPath = GSV("Tap_Left_OnIconPath");
				configurationItem.LeftIcon_OffPath = GSV("Tap_Left_OffIconPath");
				configurationItem.RightIcon_Show = IsSectionActive("Tap_Right") && GBV("Tap_Right_ShowStateIcon");
				configurationItem.RightIcon_OnPath = GSV("Tap_Right_OnIconPath");
				configurationItem.RightIcon_OffPath = GSV("Tap_Right_OffIconPath");
				configurationItem.ValueColor = GSV("Rotate_Value_Color");
				configurationItem.TitleColor = GSV("Rotate_Title_Color");
				configurationItem.MinWidth = vpot.MinWidth;
				configurationItem.MaxAngle = vpot.MaxAngle;
				// Limits the sweep angle. A half knob is capped at 90 degrees, so a file MaxAngle
				// of 135 becomes 90. A full knob on an endless encoder gets 180 degrees whatever
				// the file says.
				if (configurationItem.IsHalfVPot)
					configurationItem.MaxAngle = Math.Min(vpot.MaxAngle, 90);
				else
					if (IsEndless())
					configurationItem.MaxAngle = 180;
				}

			return configurationItem;
			}



		/// <summary>
		/// Builds the knob state. It reads both the Rotate and the RotateWP value, shows the
		/// RotateWP value when the dial is pressed and IsUniqueWP holds, and sets the knob position
		/// from Rotate and the bar from RotateWP. An endless encoder replaces both with the virtual
		/// position. After that the titles are laid out, and the tap icon states and the pan or
		/// volume bar flags are filled in.
		/// </summary>
		private Dial_VPotStateItem GetVPotState(int? ticks)
			{
			// Pressing switches to the RotateWP value only when RotateWP does not share Rotate's
			// control. Otherwise the Rotate value stays on screen.
			bool RotateWP = isPressed && IsUniqueWP();

			var stateItem = new Dial_VPotStateItem();

			// In MCU mode the value comes from the connection state of the resolved command.
			// Otherwise it comes from DialConnectionController, using the command type, number,
			// input port and channel taken from the settings.
			int value = isMCU ? GetMCUValue(RotateCommand) : DialConnectionController.GetValue(GSV("Rotate_Selected_Command_Type"), GSV("Rotate_CC_Number"), Tools.GetPort(GSV("selectedMidiInPort")), GSV("Rotate_CC_Channel"));
			int valueWP = isMCU ? GetMCUValue(RotateWPCommand) : DialConnectionController.GetValue(GSV("RotateWP_Selected_Command_Type"), GSV("RotateWP_CC_Number"), Tools.GetPort(GSV("selectedMidiInPort")), GSV("RotateWP_CC_Channel"));

			stateItem.Value = RotateWP ? valueWP : value;

			// The raw value together with the section's Min and Max settings. The percentages and
			// limited values used for display come from this object.
			var valueData = new DialValueData(
				RotateCommand,
				isMCU,
				value,
				Tools.GetInt(GSV("Rotate_CC_Min")),
				Tools.GetInt(GSV("Rotate_CC_Max"))
				);

			var valueDataWP = new DialValueData(
				RotateWPCommand,
				isMCU,
				valueWP,
				Tools.GetInt(GSV("RotateWP_CC_Min")),
				Tools.GetInt(GSV("RotateWP_CC_Max"))
				);

			//
			// In MCU mode, but both RE/FE and WP are on the same display of the same fader-pair (strip), the value should only be shown once!
			//
			bool isMCUPairRotateWPRotate = isMCU && RotateWP && isRotated && (RotateWPCommand?.IsPair ?? false) && (RotateWPCommand?.IsForSelectedTrack ?? false);


			// The RotateWP text is used only while RotateWP is in force, its text mode is not
			// "None", and the MCU pair case is not active.
			stateItem.ValueText = RotateWP && GetSelectedText("RotateWP") != "None" && !isMCUPairRotateWPRotate ?
				GetDisplayValue(valueDataWP, GetSelectedText("RotateWP"), RotateWP_TranslationFile) :
				GetDisplayValue(valueData, GetSelectedText("Rotate"), Rotate_TranslationFile);

			stateItem.PositionPercent = valueData.RealPercent;
			stateItem.BarPercent = valueDataWP.RealPercent;

			// An endless encoder has no absolute value, so the virtual position drives the knob
			// and the text. ticks is null on a redraw that was not caused by turning, and then the
			// position does not move.
			if (!RotateWP && IsEndless())
				{
				if (ticks.HasValue)
					GetNewCWCCWPosition(ticks.Value);
				// A range of 0 to 127 and no command, so the percentage is computed from the
				// virtual position alone.
				var valueDataDummy = new DialValueData(null, isMCU, CWCCWPosition, 0, 127);
				stateItem.PositionPercent = (float)valueDataDummy.MidiPercent127;
				stateItem.ValueText = GetDisplayValue(valueDataDummy, GetSelectedText("Rotate"), Rotate_TranslationFile);
				}

			// Must run after ValueText has been set, because the "Swap" and "Overlap" title modes
			// move text between the title and the value.
			GetVPotTitleText2(ref stateItem);

			if (IsSectionActive("Tap_Left") && GBV("Tap_Left_ShowStateIcon"))
				{
				// A tap section set to "Same" reflects the Press command's state, so the icon
				// reads the "Press" settings or command.
				var prefix = IsSectionUsingPress("Tap_Left") ? "Press" : "Tap_Left";
				stateItem.LeftIcon_StateIsOn = GetIconState(prefix);
				}

			if (IsSectionActive("Tap_Right") && GBV("Tap_Right_ShowStateIcon"))
				{
				var prefix = IsSectionUsingPress("Tap_Right") ? "Press" : "Tap_Right";
				stateItem.RightIcon_StateIsOn = GetIconState(prefix);
				}
			
			// The pan and volume bars appear only while RotateWP is in force, and they are hidden
			// in the MCU pair case so that the value is not shown twice.
			stateItem.PanBar_Show = RotateWP && GSV("RotateWP_Selected_Display") == "pan" && !isMCUPairRotateWPRotate;
			stateItem.VolBar_Show = RotateWP && GSV("RotateWP_Selected_Display") == "vol" && !isMCUPairRotateWPRotate;

			return stateItem;
			}


		/// <summary>
		/// Chooses the ring style. An endless encoder is always drawn as a position ring. In MCU
		/// mode the style follows the LED ring mode that the host reports for the vpot, with
		/// unknown modes shown as volume. In plain MIDI mode it follows Rotate_Knob_Selected_Span,
		/// with unknown spans shown as infinite.
		/// </summary>
		private DisplayController.Data.VPotItem.eType GetPotType()
			{
			if (IsEndless())
				return DisplayController.Data.VPotItem.eType.Type_POSITION;

			if (isMCU)
				{
				// The selected-track connection is indexed by the command's VpotNr as well.
				// RotateCommand must be set here, because it is used without a null check.
				var mcuvpot =  RotateCommand.IsForSelectedTrack ? selectedMCUConnection.Get_Vpot(RotateCommand.VpotNr) : mcuConnection.Get_Vpot(RotateCommand.VpotNr);
				switch (mcuvpot.LedRingMode)
					{
					case MCUVPot.eMode.MCU_LED_RING_MODE_PAN:
						return DisplayController.Data.VPotItem.eType.Type_PAN;
					case MCUVPot.eMode.MCU_LED_RING_MODE_SINGLE:
						return DisplayController.Data.VPotItem.eType.Type_POSITION;
					case MCUVPot.eMode.MCU_LED_RING_MODE_SPREAD:
						return DisplayController.Data.VPotItem.eType.Type_SPREAD;
					case MCUVPot.eMode.MCU_LED_RING_MODE_VOLUME:
						return DisplayController.Data.VPotItem.eType.Type_VOLUME;
					default:
						return DisplayController.Data.VPotItem.eType.Type_VOLUME;
					}
				}
			else
				{
				switch (GSV("Rotate_Knob_Selected_Span"))
					{
					case "Pan":
						return DisplayController.Data.VPotItem.eType.Type_PAN;
					case "Pos":
						return DisplayController.Data.VPotItem.eType.Type_POSITION;
					case "Vol":
						return DisplayController.Data.VPotItem.eType.Type_VOLUME;
					case "Spread":
						return DisplayController.Data.VPotItem.eType.Type_SPREAD;
					default:
						return DisplayController.Data.VPotItem.eType.Type_INFINITE;
					}

				}
			}

		/// <summary>
		/// The bar configuration holds only the tap icon options and the colors. Bar images are not
		/// taken from any file.
		/// </summary>
		private Dial_BarConfigurationItem GetBarConfiguration()
			{
			var configurationItem = new Dial_BarConfigurationItem()
				{
				LeftIcon_Show = IsSectionActive("Tap_Left") && GBV("Tap_Left_ShowStateIcon"),
				LeftIcon_OnPath = GSV("Tap_Left_OnIconPath"),
				LeftIcon_OffPath = GSV("Tap_Left_OffIconPath"),
				RightIcon_Show = IsSectionActive("Tap_Right") && GBV("Tap_Right_ShowStateIcon"),
				RightIcon_OnPath = GSV("Tap_Right_OnIconPath"),
				RightIcon_OffPath = GSV("Tap_Right_OffIconPath"),
				ValueColor = GSV("Rotate_Value_Color"),
				TitleColor = GSV("Rotate_Title_Color")
				};

			return configurationItem;
			}

		/// <summary>
		/// Builds the bar state. The main bar always shows the Rotate percentage. The sub-bar shows
		/// the RotateWP percentage when a pan or volume sub-bar is enabled, or when the main
		/// horizontal bar is off. The value text switches to RotateWP in the same cases in which
		/// the shown value does.
		/// </summary>
		private Dial_BarStateItem GetBarState()
			{
			// RotateWP is also used when it is the only active section, because there is then no
			// Rotate value to show.
			bool RotateWP = (isPressed && IsUniqueWP()) || (IsSectionActive("RotateWP") && !IsSectionActive("Rotate"));

			var stateItem = new Dial_BarStateItem();

			int value = isMCU ? GetMCUValue(RotateCommand) : DialConnectionController.GetValue(GSV("Rotate_Selected_Command_Type"), GSV("Rotate_CC_Number"), Tools.GetPort(GSV("selectedMidiInPort")), GSV("Rotate_CC_Channel"));
			int valueWP = isMCU ? GetMCUValue(RotateWPCommand) : DialConnectionController.GetValue(GSV("RotateWP_Selected_Command_Type"), GSV("RotateWP_CC_Number"), Tools.GetPort(GSV("selectedMidiInPort")), GSV("RotateWP_CC_Channel"));

			stateItem.Value = RotateWP ? valueWP : value;

			var valueData = new DialValueData(
				RotateCommand,
				isMCU,
				value,
				Tools.GetInt(GSV("Rotate_CC_Min")),
				Tools.GetInt(GSV("Rotate_CC_Max"))
				);

			stateItem.ValueText = GetDisplayValue(valueData, GetSelectedText("Rotate"), Rotate_TranslationFile);
			stateItem.MainBarPercent = valueData.RealPercent;
			// MainBar_Show and MainPanBar_Show follow the Rotate display type. The sub-bar flags
			// follow RotateWP_Selected_Display.
			stateItem.MainBar_Show = IsSectionActive("Rotate") && GSV("Rotate_Selected_Display_Type") == "horizontal";
			stateItem.MainPanBar_Show = IsSectionActive("Rotate") && GSV("Rotate_Selected_Display_Type") == "pan";
			stateItem.VolBar_Show = IsSectionActive("RotateWP") && GSV("RotateWP_Selected_Display") == "vol";
			stateItem.PanBar_Show = IsSectionActive("RotateWP") && GSV("RotateWP_Selected_Display") == "pan";

			
			// The sub-bar is also filled when the main bar is off. That covers a pan-style Rotate
			// bar and a RotateWP-only setup, in which the sub-bar holds the only value.
			if (stateItem.VolBar_Show || stateItem.PanBar_Show || !stateItem.MainBar_Show)
				{
				valueData = new DialValueData(
				RotateWPCommand,
				isMCU,
				valueWP,
				Tools.GetInt(GSV("RotateWP_CC_Min")),
				Tools.GetInt(GSV("RotateWP_CC_Max"))
				);

				stateItem.SubBarPercent = valueData.RealPercent;

				if (RotateWP)
					stateItem.ValueText = GetDisplayValue(valueData, GetSelectedText("RotateWP"), RotateWP_TranslationFile);

				}

			// Bar titles have no "Swap" or "Overlap" handling. They are the title text with the
			// LCD placeholders filled in.
			stateItem.title = GetBarTitleText();

			if (IsSectionActive("Tap_Left") && GBV("Tap_Left_ShowStateIcon"))
				{
				var prefix = IsSectionUsingPress("Tap_Left") ? "Press" : "Tap_Left";
				stateItem.LeftIcon_StateIsOn = GetIconState(prefix);
				}

			if (IsSectionActive("Tap_Right") && GBV("Tap_Right_ShowStateIcon"))
				{
				var prefix = IsSectionUsingPress("Tap_Right") ? "Press" : "Tap_Right";
				stateItem.RightIcon_StateIsOn = GetIconState(prefix);
				}

			return stateItem;
			}


		/// <summary>
		/// Builds the fader configuration from the fader file named in Rotate_Fader_Selected_Type,
		/// plus the icon and color settings. When the file is not found, a default item is
		/// returned.
		/// </summary>
		private Dial_FaderConfigurationItem GetFaderConfiguration()
			{
			var configurationItem = new Dial_FaderConfigurationItem();
			var faderItem = StreamDeck_Midi.FaderV2.FaderFileController.GetItem(GSV("Rotate_Fader_Selected_Type"))?.Clone();

			if (faderItem is not null)
				{

				configurationItem.BackgroundImage_Dial = faderItem.BackgroundImage_Dial;
				configurationItem.BackgroundImage_Dial_Muted = faderItem.BackgroundImage_Dial_Muted;
				configurationItem.HandleImage_Dial = faderItem.HandleImage_Dial;
				configurationItem.HandleShadow_Dial = faderItem.HandleShadow_Dial;
				configurationItem.HandleBarImage_Dial = faderItem.HandleBarImage_Dial;
				configurationItem.HandleImageVisualCenter = faderItem.HandleImageVisualCenter;
				configurationItem.HandleImage_Dial_Muted = faderItem.HandleImage_Dial_Muted;
				configurationItem.VUImage_Dial = faderItem.VUImage_Dial;
				configurationItem.VUImage_DialFront = faderItem.VUImage_DialFront;
				configurationItem.Usage_Button = faderItem.Usage_Button;
				configurationItem.Usage_DialHorizontal = faderItem.Usage_DialHorizontal;
				configurationItem.Usage_DialVertical = faderItem.Usage_DialVertical;
				configurationItem.Usage_DialVU = faderItem.Usage_DialVU;
				configurationItem.LeftIcon_Show = IsSectionActive("Tap_Left") && GBV("Tap_Left_ShowStateIcon");
				configurationItem.LeftIcon_OnPath = GSV("Tap_Left_OnIconPath");
				configurationItem.LeftIcon_OffPath = GSV("Tap_Left_OffIconPath");
				configurationItem.RightIcon_Show = IsSectionActive("Tap_Right") && GBV("Tap_Right_ShowStateIcon");
				configurationItem.RightIcon_OnPath = GSV("Tap_Right_OnIconPath"); 
				configurationItem.RightIcon_OffPath = GSV("Tap_Right_OffIconPath");
				configurationItem.ValueColor = GSV("Rotate_Value_Color");
				configurationItem.TitleColor = GSV("Rotate_Title_Color");
				configurationItem.TitleBackgroundColor = GSV("Rotate_Title_Background");

				// Mute styling exists only in MCU mode, because only the MCU connection reports a
				// mute state.
				if (isMCU)
					{
					configurationItem.Fader_MuteState_Background = GBV("Rotate_Mute_Background");
					configurationItem.Fader_MuteState_Color = ImageCacheController2.ImageController.GetColorFromRGBA((GSV("Rotate_Mute_Color")));
					configurationItem.Fader_MuteState_Colorize = GBV("Rotate_Mute_Colorize");
					configurationItem.Fader_MuteState_Handle = GBV("Rotate_Mute_Handle");
					configurationItem.Fader_MuteState_Show = GBV("Rotate_MuteStateDisplay");
					}

				}

			return configurationItem;
			}

		/// <summary>
		/// Builds the fader state. The position always comes from Rotate. The RotateWP value fills
		/// the bar when a pan or volume bar is shown or when pressing gives RotateWP priority. In
		/// MCU mode the VU level and the mute state of the channel strip are added.
		/// </summary>
		private Dial_FaderStateItem GetFaderState(int? ticks)
			{
			// RotateWP here is the MCU pair case on the selected track while pressed and turned.
			// It hides the extra bars, so that the same strip's value is not drawn twice.
			// RotateWP_Priority is the ordinary pressed case, in which the RotateWP settings take
			// over.
			bool RotateWP = isMCU && IsSectionActive("RotateWP") && isPressed && isRotated && (RotateWPCommand?.IsPair ?? false) && (RotateWPCommand?.IsForSelectedTrack ?? false);
			bool RotateWP_Priority = isPressed && IsUniqueWP();

			var stateItem = new Dial_FaderStateItem();
			stateItem.IsCustomLayout = GBV("CustomLayout_Use");
			// A program change has no controller number, so an empty number is passed for it.
			int value = isMCU ? GetMCUValue(RotateCommand) : DialConnectionController.GetValue(GSV("Rotate_Selected_Command_Type"), GSV("Rotate_Selected_Command_Type") != "PC" ? GSV("Rotate_CC_Number") : string.Empty, Tools.GetPort(GSV("selectedMidiInPort")), GSV("Rotate_CC_Channel"));
			int valueWP = isMCU ? GetMCUValue(RotateWPCommand) : DialConnectionController.GetValue(GSV("RotateWP_Selected_Command_Type"), GSV("RotateWP_CC_Number"), Tools.GetPort(GSV("selectedMidiInPort")), GSV("RotateWP_CC_Channel"));

			stateItem.Value = RotateWP_Priority ? valueWP : value;

			var valueData = new DialValueData(
				RotateCommand,
				isMCU,
				value,
				Tools.GetInt(GSV("Rotate_CC_Min")),
				Tools.GetInt(GSV("Rotate_CC_Max"))
				);

			stateItem.ValueText = GetDisplayValue(valueData, GetSelectedText("Rotate"), Rotate_TranslationFile);
			stateItem.PositionPercent = valueData.RealPercent;

			stateItem.VolBar_Show = IsSectionActive("RotateWP") && GSV("RotateWP_Selected_Display") == "vol" && !RotateWP;
			stateItem.PanBar_Show = IsSectionActive("RotateWP") && GSV("RotateWP_Selected_Display") == "pan" && !RotateWP;

			if (stateItem.VolBar_Show || stateItem.PanBar_Show || RotateWP_Priority)
				{
				valueData = new DialValueData(
				RotateWPCommand,
				isMCU,
				valueWP,
				Tools.GetInt(GSV("RotateWP_CC_Min")),
				Tools.GetInt(GSV("RotateWP_CC_Max"))
				);

				stateItem.BarPercent = valueData.RealPercent;

				// The RotateWP text replaces the Rotate text only under priority, with a text mode
				// other than "None", and outside the MCU pair case.
				if (RotateWP_Priority && GetSelectedText("RotateWP") != "None" && !RotateWP)
					stateItem.ValueText = GetDisplayValue(valueData, GetSelectedText("RotateWP"), RotateWP_TranslationFile);

				}



			// Must run after ValueText and PositionPercent are set. The title modes move the value
			// text, and collision avoidance reads the position.
			GetFaderText(ref stateItem);


			if (IsSectionActive("Tap_Left") && GBV("Tap_Left_ShowStateIcon"))
				{
				var prefix = IsSectionUsingPress("Tap_Left") ? "Press" : "Tap_Left";
				stateItem.LeftIcon_StateIsOn = GetIconState(prefix);
				}

			if (IsSectionActive("Tap_Right") && GBV("Tap_Right_ShowStateIcon"))
				{
				var prefix = IsSectionUsingPress("Tap_Right") ? "Press" : "Tap_Right";
				stateItem.RightIcon_StateIsOn = GetIconState(prefix);
				}


			if (isMCU)
				{
				if (IsShowingVU())
					{
					// Scales the reported VU level to percent with 12 as full scale: a level of 6
					// gives 100*6/12 = 50. Integer division rounds down, and a muted channel shows
					// 0.
					var vu = RotateCommand.IsForSelectedTrack ? selectedMCUConnection.Get_VU(RotateCommand.Track) : mcuConnection.Get_VU(RotateCommand.Track);
					if (vu?.IsMuted ?? false)
						stateItem.VUPercent = 0;
					else
						stateItem.VUPercent = (100 * (vu?.VUValue ?? 0)) / 12;
					}

				if (RotateCommand is not null)
					{
					// The selected-track connection keeps its single strip at index 0, so the mute
					// state is read from 0 and not from Track.
					if (RotateCommand.IsForSelectedTrack)
						stateItem.IsMuted = selectedMCUConnection.GetState_Mute(0);
					else
						stateItem.IsMuted = mcuConnection.GetState_Mute(RotateCommand.Track);
					}

				}

			return stateItem;
			}

		/// <summary>
		/// Returns whether a tap or press icon should show its "on" image. In MCU mode the matching
		/// command's value must be exactly 127, which is what GetMCUValue gives for a switch that
		/// is on. Otherwise the MIDI value is compared with the on-value: exactly, or at or above
		/// it when the all-above option is set. An unknown prefix maps to a null command, which
		/// reads as 0 and therefore off.
		/// </summary>
		private bool GetIconState (string prefix)
			{
			if (isMCU)
				{
				MCUButtonCommand? mbc = prefix switch
							{
							"Press" => PressCommand,
							"Tap_Left" => TapLeftCommand,
							"Tap_Right" => TapRightCommand,
							_ => null
							};

				return GetMCUValue(mbc) == 127;
				}
			else
				{
				// Channel commands such as program change have no controller number, so an empty
				// one is passed for them.
				string? cc = ChannelCommands.Contains(GSV(prefix + "_Selected_Command_Type")) ? string.Empty : GSV(prefix + "_CC_Number");
				var value = DialConnectionController.GetValue(
					GSV(prefix + "_Selected_Command_Type"),
					cc,
					Tools.GetPort(GSV("selectedMidiInPort")),
					GSV(prefix + "_CC_Channel"));
				int onValue = GetOnValue(prefix);
				// With an on-value of 64, the all-above option makes 100 count as on, while
				// without it only 64 itself is on.
				return GetAllAboveIsOn(prefix) ? value >= onValue : value == onValue;
				}
			}

		private bool GetAllAboveIsOn(string prefix)
			{
			if (ChannelCommands.Contains(GSV(prefix + "_Selected_Command_Type")))
				return false;
			return GBV(prefix + "_AllAboveIsOn");
			}
		/// <summary>
		/// For a program change, CC_Number holds the program that means "on", so that number
		/// becomes the on-value. Other commands use the separate onValue setting.
		/// </summary>
		private int GetOnValue(string prefix)
			{
			if (ChannelCommands.Contains(GSV(prefix + "_Selected_Command_Type")))
				return Tools.GetInt(GSV(prefix + "_CC_Number"));
			else
				return Tools.GetInt(GSV(prefix + "_onValue"));
			}


		/// <summary>
		/// A VU meter is shown only in MCU mode, only for a fader command, and only on a channel
		/// strip other than the master, and then only when Rotate_VUMeterDisplay is set.
		/// </summary>
		private bool IsShowingVU()
			{
			if (!isMCU)
				return false;

			if (RotateCommand?.IsFader != true)
				return false;

			if (IsChannelButNotMaster("Rotate"))
				return GBV("Rotate_VUMeterDisplay");
			return false;

			}

		/// <summary>
		/// Returns the text mode for "Rotate" or, for any other argument, for "RotateWP". MCU pair
		/// commands and the scrub wheel have no meaningful value, so they get an empty mode, which
		/// GetDisplayValue turns into no text.
		/// </summary>
		private string GetSelectedText (string commandType)
			{
			if (isMCU)
				{
				if (commandType == "Rotate")
					{
					if (RotateCommand?.ButtonType == MCUButtonCommand.eButtonType.Pair || RotateCommand?.ID == "TRA.ScrubWheel")
						return string.Empty;
					}
				else
					{ 
					if (RotateWPCommand?.ButtonType == MCUButtonCommand.eButtonType.Pair || RotateWPCommand?.ID == "TRA.ScrubWheel")
						return string.Empty;
					}
				}

			return GSV(commandType + "_Selected_Text");
			}

		/// <summary>
		/// Reads the current value of an MCU command from the connection state. A fader gives its
		/// value, a vpot its position, and a switch gives 127 when on and 0 when off. A null
		/// command, or a command that is none of these, gives 0.
		/// </summary>
		private int GetMCUValue(MCUButtonCommand? command)
			{
			if (command is null)
				return 0;

			// The selected-track connection holds a single strip, so its fader and vpot are read
			// at index 0. Switches still use the command's SwitchNr.
			if (command.IsForSelectedTrack)
				{
				if (command.IsFader)
					{
					var fader = selectedMCUConnection.Get_Fader(0);
					return fader?.Value ?? 0;
					}
				else
					if (command.IsVpot)
					{
					var vPot = selectedMCUConnection.Get_Vpot(0);
					return vPot?.Position ?? 0;
					}
				else
					if (command.IsSwitch)
					{
					var sw = selectedMCUConnection.Get_Switch(command.SwitchNr);
					return sw?.IsOn == true ? 127 : 0;
					}
				return 0;
				}
			else
				{
				if (command.IsFader)
					{
					var fader = mcuConnection.Get_Fader(command.FaderNr);
					return fader?.Value ?? 0;
					}
				else
					if (command.IsVpot)
					{
					var vPot = mcuConnection.Get_Vpot(command.VpotNr);
					return vPot?.Position ?? 0;
					}
				else
					if (command.IsSwitch)
					{
					var sw = mcuConnection.Get_Switch(command.SwitchNr);
					return sw?.IsOn == true ? 127 : 0;
					}
				return 0;
				}
			}

		/// <summary>
		/// True when Rotate_CC_Max parses to a number above 127: "16383" gives true, "127" gives
		/// false. A value that is empty or not a number also gives false.
		/// </summary>
		internal bool IsShowingFullFaderValue()
			{
			if (Int32.TryParse(GSV("Rotate_CC_Max"), out int max))
				{
				return max > 127;
				}

			return false;

			}


		/// <summary>
		/// Runs on the warning thread. It waits up to two seconds, or less if cancelled. When no
		/// newer ShowValue has cancelled the token, it redraws with both warning flags off, which
		/// restores the saved view. All exceptions are swallowed, so a failure on this thread
		/// leaves the popup in place.
		/// </summary>
		private void WarningHandler(object token)
			{
			try
				{
				CancellationToken t = (CancellationToken)token;
				// A cancellation ends the wait early. The check below then drops out without
				// redrawing.
				WaitHandle.WaitAny(new[] { t.WaitHandle }, TimeSpan.FromSeconds(2));

				if (t.IsCancellationRequested)
					return;

				if (MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.DEBUG, $"Dial_Common:WarningHandler [{connection?.ContextId} removing warning]");

				ShowValue(true, selectedChannelUnknown: false, sendFailed: false);
				}
			catch
				{
				}

			}

		/// <summary>
		/// Each tick moves the virtual position by 3 and wraps it with a step of 127. From 120,
		/// three ticks give 129, which becomes 2. From 4, two ticks back give -2, which becomes
		/// 125. The wrap is applied once per call.
		/// </summary>
		private void GetNewCWCCWPosition(int ticks)
			{
			CWCCWPosition += 3 * ticks;
			if (CWCCWPosition > 127)
				CWCCWPosition -= 127;
			if (CWCCWPosition < 0)
				CWCCWPosition += 127;
			}


		/// <summary>
		/// Tells whether the active control is an endless encoder, which has no absolute position.
		/// While pressed, the RotateWP settings decide, except in the MCU pair case on the selected
		/// track, which is treated as absolute. Otherwise Rotate decides. A "CCW" command type, an
		/// MCU pair command or the scrub wheel counts as endless.
		/// </summary>
		internal bool IsEndless()
			{
			if(isPressed)
				{
				if (isMCU && IsSectionActive("RotateWP") && isPressed && isRotated && (RotateWPCommand?.IsPair ?? false) && (RotateWPCommand?.IsForSelectedTrack ?? false))
					return false;

				if (GSV("RotateWP_Selected_Command_Type") == "CCW")
					return true;

				if (RotateWPCommand?.ButtonType == MCUButtonCommand.eButtonType.Pair)
					return true;
				else
					if (RotateWPCommand?.ID == "TRA.ScrubWheel")
					return true;
				}
			else
				{
				if (GSV("Rotate_Selected_Command_Type") == "CCW")
					return true;
				if (RotateCommand?.ButtonType == MCUButtonCommand.eButtonType.Pair)
					return true;
				else
					if (RotateCommand?.ID == "TRA.ScrubWheel")
					return true;
				}
			return false;
			}


		/// <summary>
		/// A section is active when its key is not "None". MCU mode reads the _selectedArea key and
		/// MIDI mode reads the _Selected_Command_Type key.
		/// </summary>
		internal bool IsSectionActive(string section)
			{
			if (isMCU)
				return GSV(section + "_selectedArea") != "None";
			else
				return GSV(section + "_Selected_Command_Type") != "None";
			}

		/// <summary>
		/// A section set to "Same" reuses the Press command, which is how the tap icons decide to
		/// read the Press state.
		/// </summary>
		internal bool IsSectionUsingPress(string section)
			{
			if (isMCU)
				return GSV(section + "_selectedArea") == "Same";
			else
				return GSV(section + "_Selected_Command_Type") == "Same";
			}

		internal bool IsVPotOrFader(string section)
			{
			if (IsFader(section))
				return true;
			else
				if (IsVPot(section))
				return true;

			return false;


			}


		/// <summary>
		/// True for "Ch."-prefixed areas other than "Ch.Ma". A null area gives false.
		/// </summary>
		internal bool IsChannelButNotMaster(string section)
			{
			var areaSelected = GSV(section + "_selectedArea");
			return areaSelected?.StartsWith("Ch.") == true && areaSelected != "Ch.Ma";
			}


		/// <summary>
		/// A tap section set to "Same" is judged by the Press area, which it reuses.
		/// </summary>
		internal bool IsChannelOrMaster(string section)
			{
			var areaSelected = GSV(section + "_selectedArea");
			if (areaSelected == "Same" && section.StartsWith("Tap"))
				areaSelected = GSV("Press_selectedArea");

			return areaSelected?.StartsWith("Ch.") ?? false;
			}


		internal bool IsMaster(string section)
			{
			var areaSelected = GSV(section + "_selectedArea");
			return areaSelected == "Ch.Ma";
			}

		/// <summary>
		/// True only for the selected-channel area combined with a "Ch." function ending in
		/// SelPlus, SelMinus or SelPlusMinus.
		/// </summary>
		internal bool IsSelectedChannelPlusMinus(string section)
			{
			var areaSelected = GSV(section + "_selectedArea");

			if (areaSelected != "Ch.Selected")
				return false;

			var funcSelected = GSV(section + "_Selected_Command_Type");
			return funcSelected?.StartsWith("Ch.") == true && (funcSelected?.EndsWith("SelPlus") == true || funcSelected?.EndsWith("SelMinus") == true || funcSelected?.EndsWith("SelPlusMinus") == true);
			}


		/// <summary>
		/// In MCU mode the resolved command decides. In MIDI mode only Rotate can be a knob, and
		/// only when its display type is "knob".
		/// </summary>
		internal bool IsVPot(string section)
			{
			if (isMCU)
				{
				if (section == "Rotate" && GSV("Rotate_selectedArea") != "None" && RotateCommand?.IsVpot == true)
					return true;
				if (section == "RotateWP" && GSV("RotateWP_selectedArea") != "None" && RotateWPCommand?.IsVpot == true)
					return true;
				}
			else
				{
				if (section == "Rotate" && GSV("Rotate_Selected_Command_Type") != "None" && GSV("Rotate_Selected_Display_Type") == "knob")
					return true;
				}

			return false;
			}

		/// <summary>
		/// Works like IsVPot but tests for a fader command, or in MIDI mode for the "fader" display
		/// type.
		/// </summary>
		internal bool IsFader(string section)
			{
			if (isMCU)
				{
				if (section == "Rotate" && GSV("Rotate_selectedArea") != "None" && RotateCommand?.IsFader == true)
					return true;
				if (section == "RotateWP" && GSV("RotateWP_selectedArea") != "None" && RotateWPCommand?.IsFader == true)
					return true;
				}
			else
				{
				if (section == "Rotate" && GSV("Rotate_Selected_Command_Type") != "None" && GSV("Rotate_Selected_Display_Type") == "fader")
					return true;
				}
			return false;
			}

		/// <summary>
		/// In MCU mode a fader command also counts as a bar, so GetLayout takes the fader layout
		/// for Rotate before this check runs. In MIDI mode only a "horizontal" or "pan" Rotate
		/// display is a bar.
		/// </summary>
		internal bool IsBar(string section)
			{
			if (isMCU)
				{

				if (section == "Rotate" && GSV("Rotate_selectedArea") != "None" && RotateCommand?.IsFader == true)
					return true;
				if (section == "RotateWP" && GSV("RotateWP_selectedArea") != "None" && RotateWPCommand?.IsFader == true)
					return true;
				}
			else
				{

				if (section == "Rotate" && IsSectionActive(section) && (GSV("Rotate_Selected_Display_Type") == "horizontal" || GSV("Rotate_Selected_Display_Type") == "pan"))
					return true;
				}
			return false;
			}

		/// <summary>
		/// Compares by reference, so the argument must be the same object as RotateCommand or
		/// RotateWPCommand. The matching section must also be active.
		/// </summary>
		internal bool IsPair(MCUButtonCommand command)
			{
			if (command == RotateCommand && GSV("Rotate_selectedArea") != "None" && RotateCommand?.IsPair == true)
				return true;
			if (command == RotateWPCommand && GSV("RotateWP_selectedArea") != "None" && RotateWPCommand?.IsPair == true)
				return true;
			return false;
			}


		/// <summary>
		/// Turns the Rotate title into a single line, with line breaks turned into spaces and
		/// backslashes removed. The #LCDU# and #LCDL# placeholders are replaced by the strip's LCD
		/// rows. An exception gives an empty title.
		/// </summary>
		private string GetBarTitleText()
			{
			try
				{
				var commandText = GSV("Rotate_TitleText").Replace('\n', ' ').Replace("\\", "");

				GetTrackName(out var upper, out var lower);

				commandText = commandText.Replace("#LCDU#", upper)
						.Replace("#LCDL#", lower);

				return commandText;

				}
			catch (Exception ex)
				{
				if (MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:GetBarTitleText [{connection?.ContextId} Exception: {ex}]");
				}
			return string.Empty;
			}

		/// <summary>
		/// Lays out the knob titles, and may change the value text. It splits the title at the
		/// first line break, fills MCU placeholders for vpot commands, applies the "Swap" or
		/// "Overlap" mode, and then places one line in the middle slot or two lines in the upper
		/// and lower slots. A color that cannot be parsed throws before any title is set, so all
		/// three slots stay empty.
		/// </summary>
		private void GetVPotTitleText2(ref Dial_VPotStateItem stateItem)
			{
			// The MCU pair case on the selected track while pressed and turned. In "Overlap" mode
			// it keeps the title in place of the value.
			bool RotateWP = isMCU && IsSectionActive("RotateWP") && isPressed && isRotated && (RotateWPCommand?.IsPair ?? false) && (RotateWPCommand?.IsForSelectedTrack ?? false);

			// Cleared first so that an exception further down leaves empty titles rather than
			// stale ones.
			stateItem.title_lower = string.Empty;
			stateItem.title_middle = string.Empty;
			stateItem.title_upper = string.Empty;

			try
				{
				var rgb = SkiaSharp.SKColor.Parse(GSV("Rotate_Title_Color").Replace("#", ""));
				double brightness = 0.2126 * (rgb.Red) + 0.7152 * (rgb.Green) + 0.0722 * (rgb.Blue);

				string title_upper = GSV("Rotate_TitleText");
				string title_lower = string.Empty;

				// The first line goes to the upper title and the rest to the lower title.
				// Backslashes are removed only when there is no line break.
				var idx = GSV("Rotate_TitleText").IndexOf('\n');
				if (idx >= 0)
					{
					title_upper = GSV("Rotate_TitleText").Substring(0, idx);
					title_lower = GSV("Rotate_TitleText").Substring(idx + 1);
					}
				else
					{
					title_upper = title_upper?.Replace("\\", "");
					}


				if (isMCU)
					{

					if (RotateCommand is not null)
						if (RotateCommand.IsVpot)
							{
							try
								{
								GetTrackName(out string upper, out string lower);
								// #CHNR# is the zero-based track and #CHNR1# the one-based track:
								// Track 2 gives "2" and "3". For the selected track, #CHNR#
								// becomes the selected track number, or empty when that is not
								// known, while #CHNR1# still uses Track+1.
								string channelNumber = RotateCommand?.Track.ToString();
								string channelNumber1 = (RotateCommand?.Track + 1).ToString();
								if (RotateCommand.IsForSelectedTrack)
									{
									channelNumber = selectedMCUConnection.SelectedTrackKnown ? selectedMCUConnection.SelectedTrack.ToString() : string.Empty;
									}

								// With the title "Vol\nCh#CHNR1#" on Track 2, the upper title
								// becomes "Vol" and the lower title "Ch3".
								title_upper = title_upper.Replace("#LCDU#", upper).Replace("#LCDL#", lower).Replace("#CHNR#", channelNumber).Replace("#CHNR1#", channelNumber1);
								title_lower = title_lower.Replace("#LCDU#", upper).Replace("#LCDL#", lower).Replace("#CHNR#", channelNumber).Replace("#CHNR1#", channelNumber1);

								}
								catch
								{
								}
							}

					}

				// Any other position value leaves the title and the value text as they are.
				switch (GSV("Rotate_SelectedTitlePosition"))
					{

					case "Swap":

						// Show title in middle and Selected_Text Above it
						var temp1 = title_upper;
						title_upper = stateItem.ValueText;
						stateItem.ValueText = temp1;
						title_lower = string.Empty;

						break;

					// On a full knob the value or the title goes to the upper title line and the
					// value text is cleared. Otherwise the title is moved into the value text when
					// it should win, and both title lines are cleared.
					case "Overlap":

						if (GBV("Rotate_Knob_Display_Full"))
							{
							// While turning, a non-empty value replaces the title, outside the MCU
							// pair case. When idle, the value is shown only if there is no title.
							if (isRotated && !string.IsNullOrWhiteSpace(stateItem.ValueText) && !RotateWP)
								{
								title_upper = stateItem.ValueText;
								title_lower = string.Empty;
								}
							else
							if (string.IsNullOrWhiteSpace(title_upper))
								{
								title_upper = stateItem.ValueText;
								title_lower = string.Empty;
								}
							stateItem.ValueText = string.Empty;
							}
						else
							{
							if (RotateWP)
								{
								stateItem.ValueText = title_upper;

								title_upper = string.Empty;
								title_lower = string.Empty;

								}
							else
								{
								// While turning with a value present, the value text stays.
								// Otherwise a non-empty title takes its place.
								if (isRotated && !string.IsNullOrWhiteSpace(stateItem.ValueText))
									{
									}
								else
									{
									if (!string.IsNullOrWhiteSpace(title_upper))
										stateItem.ValueText = title_upper;
									}

								title_upper = string.Empty;
								title_lower = string.Empty;

								}


							}


						break;

					default:
						break;

					}


				// A single line goes to the middle slot, whether it came from the upper or the
				// lower title. Two lines, or none, fill the upper and lower slots.
				if (title_upper == string.Empty && title_lower?.Length > 0)
					{
					stateItem.title_middle = title_lower;
					}
				else
					{
					if (title_upper?.Length > 0 && title_lower?.Length == 0)
						{
						stateItem.title_middle = title_upper;
						}
					else
						{
						stateItem.title_upper = title_upper;
						stateItem.title_lower = title_lower;
						}
					}

				}
			catch (Exception ex)
				{
				if (MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:GetKnobTitle [{connection?.ContextId} Exception: {ex}]");
				}
			return;
			}	


		/// <summary>
		/// Lays out the fader title text. It splits the title at the first line break, fills MCU
		/// placeholders for fader commands, applies the "Swap" or "Overlap" mode, and then places
		/// the text on the left or right side, or hides it, depending on the fader position. An
		/// exception, such as from a color that is not plain hex, leaves the four text fields as
		/// they were reset.
		/// </summary>
		private void GetFaderText(ref Dial_FaderStateItem stateItem)
			{
			try
				{
				bool RotateWP = isMCU && IsSectionActive("RotateWP") && isPressed && isRotated && (RotateWPCommand?.IsPair ?? false) && (RotateWPCommand?.IsForSelectedTrack ?? false);
				bool RotateWP_Priority = (isPressed && IsUniqueWP());


				stateItem.fadertext_left_upper = string.Empty;
				stateItem.fadertext_left_upper = string.Empty;
				stateItem.fadertext_right_upper = string.Empty;
				stateItem.fadertext_right_lower = string.Empty;


				var source = GSV("Rotate_Title_Color").Replace("#", "");
				int n = int.Parse(source, System.Globalization.NumberStyles.HexNumber);

				var rgb = SkiaSharp.SKColor.Parse(GSV("Rotate_Title_Color").Replace("#", ""));
				double brightness = 0.2126 * (rgb.Red) + 0.7152 * (rgb.Green) + 0.0722 * (rgb.Blue);

				GetTrackName(out var upper, out var lower);

				// title_l receives the first line and title_u the rest. They end up in the upper
				// and lower text slots.
				var idx = GSV("Rotate_TitleText").IndexOf('\n');

				string title_l = GSV("Rotate_TitleText");
				string title_u = string.Empty;

				if (idx >= 0)
					{
					title_l = GSV("Rotate_TitleText").Substring(0, idx);
					title_u = GSV("Rotate_TitleText").Substring(idx + 1);
					}
				else
					{
					title_l = title_l?.Replace("\\", "");
					}


				if (isMCU)
					{

					if (RotateCommand is not null)
						if (RotateCommand.IsFader)
							{
							try
								{
								// #CHNR# is zero-based and #CHNR1# one-based. For the selected
								// track, #CHNR# becomes the selected track number, or empty when
								// that is unknown.
								string channelNumber = RotateCommand?.Track.ToString();
								string channelNumber1 = (RotateCommand?.Track + 1).ToString();
								if (RotateCommand.IsForSelectedTrack)
									{
									channelNumber = selectedMCUConnection.SelectedTrackKnown ? selectedMCUConnection.SelectedTrack.ToString() : string.Empty;
									}

								title_l = title_l?.Replace("#LCDU#", upper)?.Replace("#LCDL#", lower)?.Replace("#CHNR#", channelNumber).Replace("#CHNR1#", channelNumber1);
								title_u = title_u?.Replace("#LCDU#", upper)?.Replace("#LCDL#", lower)?.Replace("#CHNR#", channelNumber).Replace("#CHNR1#", channelNumber1);

								}
							catch
								{
								}
							}

					}


				switch (GSV("Rotate_SelectedTitlePosition"))
					{

					case "Swap":

						// A custom layout puts both title lines into the value text, joined by a
						// line break. The built-in layout uses only the first line.
						if (GBV("CustomLayout_Use"))
							{
							var temp1 = title_l + "\n" + title_u;
							title_l = stateItem.ValueText;
							stateItem.ValueText = temp1 ?? "";
							title_u = string.Empty;
							}
						else
							{
							var temp1 = title_l;
							title_l = stateItem.ValueText;
							stateItem.ValueText = temp1 ?? "";
							title_u = string.Empty;
							}

						break;

					case "Overlap":

						// When idle, or in the MCU pair case, a non-empty title replaces the value
						// text. While turning, the title is used only when there is no value to
						// show, or when RotateWP has priority and its text mode is "None".
						if (!isRotated || RotateWP)
							{
							if (!string.IsNullOrWhiteSpace(title_l))
								stateItem.ValueText = title_l;
							}
						else
							{
							if (RotateWP_Priority)
								{
								if (GetSelectedText("RotateWP") == "None")
									stateItem.ValueText = title_l;
								else
									if (string.IsNullOrWhiteSpace(stateItem.ValueText))
									stateItem.ValueText = title_l;
								}
							else
								{
								if (string.IsNullOrWhiteSpace(stateItem.ValueText))
									stateItem.ValueText = title_l;
								}
							}

						// In "Overlap" mode the title now lives in the value text, so both side
						// slots are cleared.
						title_l = string.Empty;
						title_u = string.Empty;

						break;

					}

				// "Move" puts the text on the side away from the handle: at 30 percent it goes
				// right, at 70 percent it goes left. "Hide" shows it on the left at 50 percent or
				// more and drops it below that. Any other value always uses the left side.
				switch (GSV("Rotate_Selected_AvoidCollision"))
					{

					default:
						stateItem.fadertext_left_upper = title_l ?? string.Empty;
						stateItem.fadertext_left_lower = title_u ?? string.Empty;
						break;

					case "Move":
						if (stateItem.PositionPercent < 50)
							{
							stateItem.fadertext_right_upper = title_l ?? string.Empty;
							stateItem.fadertext_right_lower = title_u ?? string.Empty;
							}
						else
							{
							stateItem.fadertext_left_upper = title_l ?? string.Empty;
							stateItem.fadertext_left_lower = title_u ?? string.Empty;
							}
						break;

					case "Hide":
						if (stateItem.PositionPercent >= 50)
							{
							stateItem.fadertext_left_upper = title_l ?? string.Empty;
							stateItem.fadertext_left_lower = title_u ?? string.Empty;
							}
						break;
					}

				}
			catch (Exception ex)
				{
				if (MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:AddFaderTitle [{connection?.ContextId} Exception: {ex}]");
				}
			}

		/// <summary>
		/// Gives the two LCD rows of the Rotate strip, trimmed, in MCU mode for channel-strip
		/// commands only. Otherwise both stay empty. The selected track reads from
		/// SelectedChannelController, and other strips read by input port and track.
		/// </summary>
		private void GetTrackName(out string upper, out string lower)
			{
			upper = string.Empty;
			lower = string.Empty;
			if (isMCU && RotateCommand?.IsChannelStrip == true)
				{
				if (RotateCommand?.IsForSelectedTrack ?? false)
					{
					upper = SelectedChannelController.Instance.GetLCDRow("Upper").Trim();
					lower = SelectedChannelController.Instance.GetLCDRow("Lower").Trim();
					}
				else
					{
					upper = MCUProtocolController.Instance.GetLCDRow(Tools.GetPort(GSV("selectedMidiInPort")), RotateCommand.Track, "Upper").Trim();
					lower = MCUProtocolController.Instance.GetLCDRow(Tools.GetPort(GSV("selectedMidiInPort")), RotateCommand.Track, "Lower").Trim();
					}
				}
			}

		/// <summary>
		/// Formats a value according to the text mode. "Number" gives the full-range or the 0..127
		/// value, "Percent" a percentage, and "PercentMP" a percentage centred on zero: 75 gives
		/// "25%". "P50" and "P100" use the pan tables, "TF" uses the translation steps, and any
		/// other mode is taken as the name of a dB curve. Empty or "None" gives no text.
		/// </summary>
		internal string GetDisplayValue(DialValueData valueData, string Selected_Text, TranslationFileEntry? tfe = null)
			{
			if (string.IsNullOrWhiteSpace(Selected_Text))
				return string.Empty;

			if (Selected_Text == "None")
				return string.Empty;

			if (Selected_Text == "Number")
				return valueData.ParametersUseHighRange ? valueData.LimitedRealVal.ToString() : valueData.LimitedVal127.ToString();
			else
			if (Selected_Text == "Percent")
				return valueData.MidiPercent127.ToString() + "%";
			else
			if (Selected_Text == "PercentMP")
				return (valueData.MidiPercent127 - 50).ToString() + "%";
			else
			if (Selected_Text == "P50")
				{
				// Looks up the pan label at the LimitedVal127 index of the Pan50 table. P100 below
				// uses the Pan100 table the same way.
				return Panning.Pan50[valueData.LimitedVal127].DisplayValue;
				}
			else
			if (Selected_Text == "P100")
				{
				return Panning.Pan100[valueData.LimitedVal127].DisplayValue;
				}
			else
				if (Selected_Text == "TF")
				{
				// An exact step match is used first. Failing that, the nearest step at or above
				// the value is used, and failing that, the plain number. With no translation entry
				// the result is the plain number.
				var step = tfe?.Steps.GetStep(valueData.LimitedVal127);

				if (step is not null)
					{
					return step.DisplayValue;
					}
				else
					{
					step = tfe?.Steps?.GetClosestStepOnOrAbove(valueData.LimitedVal127);
					if (step is not null)
						{
						// Moves valueData.LimitedVal127 to the MIDI value of the step that was
						// used.
						valueData.LimitedVal127 = step.MidiValue;
						return step.DisplayValue;
						}
					else
						{
						return valueData.LimitedRealVal.ToString();
						}
					}
				}
			else
				{
				// Looks the curve up by name with false first and then with true.
				var curve = dbCurveController.GetCurve(Selected_Text, false);
				if (curve == null)
					curve = dbCurveController.GetCurve(Selected_Text, true);

				if (curve != null)
					{

					// The value is given in the resolution the curve expects. A 0..127 curve gets
					// LimitedVal127 even in MCU or high-range mode, and a high-range curve in
					// plain 0..127 mode gets the value converted by Tools.ConvertToHighRange.
					bool useHighRes = isMCU || valueData.ParametersUseHighRange;
					int value = useHighRes ? valueData.LimitedRealVal : valueData.LimitedVal127;
					if (curve.Is127 && useHighRes)
						value = valueData.LimitedVal127;
					if (!curve.Is127 && !useHighRes)
						value = Tools.ConvertToHighRange(valueData.LimitedVal127);

					var dB = curve.GetdbValue(value);

					// Formatted with the invariant culture, so the decimal point does not depend
					// on the machine's locale. A value with no dB result shows the curve's
					// MinText.
					var result = dB.HasValue ? dB.Value.ToString(curve.GetFormat(dB.Value), System.Globalization.CultureInfo.InvariantCulture) : curve.MinText;

					return result;
					}

				else
					{
					// A name that matches no curve falls back to the raw full-range number.
					return valueData.LimitedRealVal.ToString();
					}
				}
			}

		/// <summary>
		/// Reads a string setting by property name, with idx appended when given, so
		/// "Rotate_CC_Number" with idx 2 reads "Rotate_CC_Number2". An unknown name gives a null
		/// PropertyInfo, and the exception that follows is caught, logged and turned into an empty
		/// string. A property that is not a string gives null.
		/// </summary>
		internal string? GSV(string prop, int? idx = null)
			{
			try
				{
				if (settings is PluginSettings_Dial)
					{
					Type type = typeof(PluginSettings_Dial);
					PropertyInfo? prop1 = idx.HasValue ? type.GetProperty($"{prop}{idx}") : type.GetProperty(prop);

					var item = (prop1.GetValue(settings) as string);
					return item;
					}
				else
					{
					Type type = typeof(PluginSettings_DialMCU);
					PropertyInfo? prop1 = idx.HasValue ? type.GetProperty($"{prop}{idx}") : type.GetProperty(prop);

					var item = (prop1.GetValue(settings) as string);
					return item;
					}

				}
			catch (Exception)
				{
				MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:GSV [{connection?.ContextId} Unknown property: {prop}{(idx.HasValue ? idx : "")}]");

				return string.Empty;
				}
			}

		/// <summary>
		/// Writes a string setting. A null idx adds nothing to the name, so the plain property is
		/// set. An unknown name or a wrong value type is logged and otherwise ignored.
		/// </summary>
		private void SSV(string prop, string value, int? idx = null)
			{
			try
				{
				Type type = settings is PluginSettings_Dial ? typeof(PluginSettings_Dial) : typeof(PluginSettings_DialMCU);
				PropertyInfo? prop1 = type.GetProperty($"{prop}{idx}");

				prop1.SetValue(settings, value);

				}
			catch (Exception)
				{
				MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:SSV [{connection?.ContextId} Unknown property: {prop}{idx}]");
				}
			}

		/// <summary>
		/// Reads a bool setting in the same way as GSV. A missing or non-bool property gives false,
		/// and a missing one is also logged.
		/// </summary>
		internal bool GBV(string prop, int? idx = null)
			{
			try
				{
				Type type = settings is PluginSettings_Dial ? typeof(PluginSettings_Dial) : typeof(PluginSettings_DialMCU);

				PropertyInfo? prop1 = idx.HasValue ? type.GetProperty($"{prop}{idx}") : type.GetProperty(prop);

				var item = (prop1.GetValue(settings) as bool?) ?? false;
				return item;
				}
			catch (Exception)
				{

				MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:GBV [{connection?.ContextId} Unknown property: {prop}{(idx.HasValue ? idx : "")}]");

				return false;
				}
			}

		/// <summary>
		/// Reads an int setting in the same way as GSV. A missing or non-int property gives 0.
		/// </summary>
		internal int GIV(string prop, int? idx = null)
			{
			try
				{
				Type type = settings is PluginSettings_Dial ? typeof(PluginSettings_Dial) : typeof(PluginSettings_DialMCU);

				PropertyInfo? prop1 = idx.HasValue ? type.GetProperty($"{prop}{idx}") : type.GetProperty(prop);

				var item = (prop1.GetValue(settings) as int?) ?? 0;
				return item;
				}
			catch (Exception)
				{

				MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:GIV [{connection?.ContextId} Unknown property: {prop}{(idx.HasValue ? idx : "")}]");

				return 0;
				}
			}

		/// <summary>
		/// Writes a bool setting. Unlike GBV, it always appends the index to the name.
		/// </summary>
		private void SBV(string prop, int idx, bool value)
			{
			try
				{
				Type type = settings is PluginSettings_Dial ? typeof(PluginSettings_Dial) : typeof(PluginSettings_DialMCU);

				PropertyInfo? prop1 = type.GetProperty($"{prop}{idx}");

				prop1.SetValue(settings, value);

				}
			catch (Exception)
				{

				MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:SBV [{connection?.ContextId} Unknown property: {prop}{idx}]");
				}
			}

		/// <summary>
		/// Brings the Rotate and RotateWP translation entries in line with the settings. A section
		/// needs an entry only when its text mode is "TF" and a file path is set. A section takes
		/// over the other section's entry when the paths match, and only calls the controller when
		/// it needs a new file. An entry is detached only when the other section does not hold the
		/// same path. The callback is stored for DetachAllTranslationFiles.
		/// </summary>
		internal void HandleTranslationAttachement(TranslationController.FileChanged translationFileChanged)
			{
			_translationFileChanged = translationFileChanged;

			var rotateCommandType = GSV("Rotate_Selected_Command_Type");
			var rotate_Selected_Text = GSV("Rotate_Selected_Text");
			var rotateTranslationFile = GSV("Rotate_TranslationFileFullPath");
			// With text mode "TF" and no path, the section is treated as needing no file, and any
			// entry it holds is dropped.
			if (rotate_Selected_Text == "TF" && !string.IsNullOrWhiteSpace(rotateTranslationFile))
				{
				// If we need a file
				if (Rotate_TranslationFile is not null)
					{
					//we need a file
					if (Rotate_TranslationFile?.File?.Path != rotateTranslationFile)
						{
						// But we need another file
						if (RotateWP_TranslationFile?.File?.Path == rotateTranslationFile)
							{
							// If it is the RotateWP file, just use it
							Rotate_TranslationFile = RotateWP_TranslationFile;
							}
						else
							{
							// Else load the new file
							TranslationController.DetachFromTranslationFile(connection.ContextId, Rotate_TranslationFile.File?.Path, translationFileChanged);
							Rotate_TranslationFile = TranslationController.AttachToTranslationFile(connection.ContextId, rotateTranslationFile, translationFileChanged);
							}
						}
					}
				else
					{
					// We need a file, but don't have one now
					if (RotateWP_TranslationFile?.File?.Path == rotateTranslationFile)
						Rotate_TranslationFile = RotateWP_TranslationFile;  // Use the already loaded one
					else
						Rotate_TranslationFile = TranslationController.AttachToTranslationFile(connection.ContextId, rotateTranslationFile, translationFileChanged); // Else load the new file
					}
				}
			else
				{
				// If we no file
				if (Rotate_TranslationFile is not null)
					{
					// But have one now
					if (RotateWP_TranslationFile?.File?.Path != Rotate_TranslationFile?.File?.Path)
						TranslationController.DetachFromTranslationFile(connection.ContextId, Rotate_TranslationFile.File?.Path, translationFileChanged);

					// The reference is dropped even when the file is kept open for RotateWP, which
					// still holds it.
					Rotate_TranslationFile = null;

					}
				}


			// The same steps as for Rotate, now for RotateWP. Rotate is already settled at this
			// point, so RotateWP can take over its entry.
			rotateCommandType = isMCU ? GSV("RotateWP_Selected_Command_Type") : GSV("RotateWP_Selected_Command_Type");
			rotate_Selected_Text = GSV("RotateWP_Selected_Text");
			rotateTranslationFile = GSV("RotateWP_TranslationFileFullPath");
			if (rotate_Selected_Text == "TF" && !string.IsNullOrWhiteSpace(rotateTranslationFile))
				{
				// If we need a file
				if (RotateWP_TranslationFile is not null)
					{
					//we need a file
					if (RotateWP_TranslationFile?.File?.Path != rotateTranslationFile)
						{
						// But we need another file
						if (Rotate_TranslationFile?.File?.Path == rotateTranslationFile)
							{
							// If it is the Rotate file, just use it
							RotateWP_TranslationFile = Rotate_TranslationFile;
							}
						else
							{
							// Else load the new file
							TranslationController.DetachFromTranslationFile(connection.ContextId, RotateWP_TranslationFile.File?.Path, translationFileChanged);
							RotateWP_TranslationFile = null;
							RotateWP_TranslationFile = TranslationController.AttachToTranslationFile(connection.ContextId, rotateTranslationFile, translationFileChanged);
							}
						}
					}
				else
					{
					// We need a file, but don't have one now
					if (Rotate_TranslationFile?.File?.Path == rotateTranslationFile)
						RotateWP_TranslationFile = Rotate_TranslationFile;  // Use the already loaded one
					else
						RotateWP_TranslationFile = TranslationController.AttachToTranslationFile(connection.ContextId, rotateTranslationFile, translationFileChanged); // Else load the new file
					}
				}
			else
				{
				// If we no file
				if (RotateWP_TranslationFile is not null)
					{
					// But have one now
					if (Rotate_TranslationFile?.File?.Path != RotateWP_TranslationFile?.File?.Path)
						TranslationController.DetachFromTranslationFile(connection.ContextId, RotateWP_TranslationFile.File?.Path, translationFileChanged);

					RotateWP_TranslationFile = null;

					}
				}


			}

		/// <summary>
		/// Detaches both translation entries using the callback from the last attachment. The
		/// fields themselves are left set.
		/// </summary>
		internal void DetachAllTranslationFiles()
			{
			if (Rotate_TranslationFile is not null)
				{
				TranslationController.DetachFromTranslationFile(connection.ContextId, Rotate_TranslationFile.File?.Path, _translationFileChanged);
				}
			if (RotateWP_TranslationFile is not null)
				{
				TranslationController.DetachFromTranslationFile(connection.ContextId, RotateWP_TranslationFile.File?.Path, _translationFileChanged);
				}
			}

		/// <summary>
		/// Attaches the fader or vpot file for the Rotate section when the command type and display
		/// allow it. It acts only when the file name has changed: the old file is detached with the
		/// old callback and the new one attached with the new callback. An empty name only
		/// detaches. When the command type or display no longer fits, the attached file stays as it
		/// is.
		/// </summary>
		internal void HandleFaderVpotAttachement(StreamDeck_Midi.FaderV2.FaderFileController.FileChanged faderConfigFileChanged, VPotFileController.FileChanged vpotConfigFileChanged)
			{
			var rotateCommandType = GSV("Rotate_Selected_Command_Type");
			var faderFile = GSV("Rotate_Fader_Selected_Type");
			var vpotFile = GSV("Rotate_Knob_Selected_Type");

			if (FaderFileEnabledCommands.Contains(rotateCommandType) && IsFader("Rotate"))
				{
				if (faderFile != AttachedFaderFile)
					{
					FaderConfigFileChanged = faderConfigFileChanged;

					if (!string.IsNullOrWhiteSpace(AttachedFaderFile))
						StreamDeck_Midi.FaderV2.FaderFileController.DetachFromFaderFile(connection.ContextId, AttachedFaderFile, FaderConfigFileChanged);

					if (!string.IsNullOrWhiteSpace(faderFile))
						StreamDeck_Midi.FaderV2.FaderFileController.AttachToFaderFile(connection.ContextId, faderFile, FaderConfigFileChanged);

					AttachedFaderFile = faderFile;


					}
				}

			if (VpotFileEnabledCommands.Contains(rotateCommandType) && IsVPot("Rotate"))
				{
				if (vpotFile != AttachedVPotFile)
					{
					VpotConfigFileChanged = vpotConfigFileChanged;

					if (!string.IsNullOrWhiteSpace(AttachedVPotFile))
						VPotFileController.DetachFromVPotFile(connection.ContextId, AttachedVPotFile, VpotConfigFileChanged);

					if (!string.IsNullOrWhiteSpace(vpotFile))
						VPotFileController.AttachToVPotFile(connection.ContextId, vpotFile, VpotConfigFileChanged);

					AttachedVPotFile = vpotFile;


					}
				}


			}

		/// <summary>
		/// Releases the fader and vpot files recorded by HandleFaderVpotAttachement, each with the
		/// callback it was attached with.
		/// </summary>
		internal void DetachAllVpotFaderFiles()
			{
			if (!string.IsNullOrWhiteSpace(AttachedFaderFile))
				StreamDeck_Midi.FaderV2.FaderFileController.DetachFromFaderFile(connection.ContextId, AttachedFaderFile, FaderConfigFileChanged);

			if (!string.IsNullOrWhiteSpace(AttachedVPotFile))
				VPotFileController.DetachFromVPotFile(connection.ContextId, AttachedVPotFile, VpotConfigFileChanged);
			}


		/// <summary>
		/// Tells whether RotateWP drives a different control than Rotate, so that pressing may
		/// switch the display to it. With Rotate inactive there is no conflict. In MCU mode, a
		/// different area or command counts as different, while "None" and "Same" do not. In MIDI
		/// mode, CC 7 on channel 1 against CC 7 on channel 2 gives true, and the same number on the
		/// same channel gives false. Channel messages compare type and channel only.
		/// </summary>
		private bool IsUniqueWP()
			{
			// If RotateCommandType is not active, we can use RotateWP functions because no conflict of knob or button usages
			//
			if (!IsSectionActive("Rotate"))
				return true;


			if (isMCU)
				{
				switch (GSV("RotateWP_selectedArea"))
					{
					case "None":
						return false;
					case "Same":
						return false;

					default:
						if (GSV("Rotate_selectedArea") != GSV("RotateWP_selectedArea"))
							return true;
						break;
					}

				if (GSV("Rotate_Selected_Command_Type") != GSV("RotateWP_Selected_Command_Type"))
					return true;
				}
			else
				{
				switch (GSV("RotateWP_Selected_Command_Type"))
					{
					case "None":
						return false;
					case "Same":
						return false;
					case "CCW":
						return true;
					case "PC":
						if (GSV("Rotate_Selected_Command_Type") != "PC")
							return true;
						if (GSV("RotateWP_CC_Channel") != GSV("Rotate_CC_Channel"))
							return true;
						return false;

					case "CP":
						if (GSV("Rotate_Selected_Command_Type") != "CP")
							return true;
						if (GSV("RotateWP_CC_Channel") != GSV("Rotate_CC_Channel"))
							return true;
						return false;

					case "PB":
						if (GSV("Rotate_Selected_Command_Type") != "PB")
							return true;
						if (GSV("RotateWP_CC_Channel") != GSV("Rotate_CC_Channel"))
							return true;
						return false;

					case "CC":
						if (GSV("Rotate_Selected_Command_Type") != "CC")
							return true;
						if (GSV("RotateWP_CC_Number") != GSV("Rotate_CC_Number"))
							return true;
						if (GSV("RotateWP_CC_Channel") != GSV("Rotate_CC_Channel"))
							return true;
						return false;
					}
				// RotateWP types not listed, such as NRPN, always count as separate from Rotate.
				return true;
				}
			return false;
			}


		/// <summary>
		/// The device number from the settings, with any value below 1, or text that Tools.GetInt
		/// turns into 0, read as device 1.
		/// </summary>
		internal int iDeviceNr
			{
			get
				{
				int device = Tools.GetInt(GSV("SelectedDeviceNumber"));
				if (device > 0)
					return device;
				else
					return 1;
				}
			}

		/// <summary>
		/// Loads the MCU layout named in the settings when it differs from the attached one. All
		/// command fields are cleared first, so AttachCommands has to run afterwards to resolve
		/// them against the new file.
		/// </summary>
		public void HandleMCULayout(MCUFileController.FilesChanged changedEvent)
			{
			if (GSV("selectedMackieLayout") != SelectedLayoutFile?.File?.FileName)
				{
				if (MyLogger.ShouldILogLevel2)
					MyLogger.Log(TracingLevel.DEBUG, $"Dial_Common:HandleMCUDevice [{connection?.ContextId} Switching Mackie layout: {SelectedLayoutFile?.Name}=>{GSV("selectedMackieLayout")}]");

				// The old commands come from the previous layout file, so they are cleared before
				// the new file is attached.
				DetachAllActions();
				SelectedLayoutFile = MCUFileController.AttachToMCUFile(connection.ContextId, GSV("selectedMackieLayout"), changedEvent);
				}


			}


		private void DetachAllActions()
			{
			RotateCommand = null;
			RotateWPCommand = null;
			PressCommand = null;
			TapRightCommand = null;
			TapLeftCommand = null;
			}


		/// <summary>
		/// Looks up the command whose ID matches the selected function in the current layout file.
		/// The first match wins, and the result is null when there is none, when the area is "None"
		/// or when no layout is loaded.
		/// </summary>
		private void AttachCommand(ref MCUButtonCommand? dialCommand, string section, string selectedArea, string selectedFunction)
			{
			if (selectedArea == "None" || SelectedLayoutFile == null)
				{
				dialCommand = null;
				return;
				}

			dialCommand = SelectedLayoutFile?.GetCommands().Where(m => m.ID == selectedFunction).FirstOrDefault();
			}


		/// <summary>
		/// Resolves the five command fields from the current settings. It needs SelectedLayoutFile
		/// to be set, otherwise every command becomes null.
		/// </summary>
		internal void AttachCommands()
			{
			AttachCommand(ref RotateCommand, "Rotate", GSV("Rotate_selectedArea"), GSV("Rotate_Selected_Command_Type"));
			AttachCommand(ref RotateWPCommand, "RotateWP", GSV("RotateWP_selectedArea"), GSV("RotateWP_Selected_Command_Type"));
			AttachCommand(ref PressCommand, "Press", GSV("Press_selectedArea"), GSV("Press_Selected_Command_Type"));
			AttachCommand(ref TapLeftCommand, "Tap_Left", GSV("Tap_Left_selectedArea"), GSV("Tap_Left_Selected_Command_Type"));
			AttachCommand(ref TapRightCommand, "Tap_Right", GSV("Tap_Right_selectedArea"), GSV("Tap_Right_Selected_Command_Type"));
			}

		#region IDisposable Support

		private bool disposedValue;

		/// <summary>
		/// Cancels any warning timer before disposing its token, so the warning thread stops
		/// waiting and does not redraw. It then clears the MCU commands and releases the
		/// translation, fader and vpot files registered under this context.
		/// </summary>
		protected virtual void Dispose(bool disposing)
			{
			if (!disposedValue)
				{
				if (disposing)
					{
					WarningThreadToken?.Cancel();
					WarningThreadToken?.Dispose();
					DetachAllActions();
					DetachAllTranslationFiles();
					DetachAllVpotFaderFiles();
					}
				disposedValue = true;
				}
			}

		public void Dispose()
			{
			Dispose(true);
			GC.SuppressFinalize(this);
			}
		#endregion


		/// <summary>
		/// Passes the reload on to the current view if it is a fader, bar or knob. Popup and
		/// two-icon views are left alone.
		/// </summary>
		internal void ReloadLayout ()
			{
			(displayObject as Dial_Fader)?.ReloadLayout();
			(displayObject as Dial_Bar)?.ReloadLayout();
			(displayObject as Dial_VPot)?.ReloadLayout(); 
			}



		}


	}
