using System.Xml.Linq;

namespace StreamDeck_Midi
{
	/// <summary>
	/// One Mackie function of a layout file: a switch (note), a fader (pitch bend), a V-Pot (CC), a pair of
	/// switches for the two turn directions, or a display (LCD, time code, assignment).
	/// </summary>
	internal class MCUButtonCommand
	{
		public enum eButtonType { Fader, Rotary, Pair, Hold, Push, Toggle }

		public string ID { get; set; }
		public string Name { get; set; }
		public string Area { get; set; }
		public eButtonType ButtonType { get; set; } = eButtonType.Hold;
		public int SendID { get; set; }
		public int? ModifierID { get; set; }
		public int Track { get; set; }
		public int FaderNr { get; set; }
		public int VpotNr { get; set; }
		public int ItemReference { get; set; }
		public int SubItemReference { get; set; }
		public int MidiChannel { get; set; }
		// "LCD", "Time" or "Assignment" for the display functions
		public string Display { get; set; }

		public bool IsFader => ButtonType == eButtonType.Fader;
		public bool IsVpot => ButtonType == eButtonType.Rotary;
		public bool IsPair => ButtonType == eButtonType.Pair;
		public bool IsLCD => Display == "LCD";
		public bool IsTime => Display == "Time";
		public bool IsAssignment => Display == "Assignment";
		public bool IsSwitch => (ButtonType == eButtonType.Hold || ButtonType == eButtonType.Push || ButtonType == eButtonType.Toggle) && string.IsNullOrEmpty(Display);
		public int SwitchNr => IsSwitch ? SendID : -1;
		public bool IsForSelectedTrack => Area == "Ch.Selected";
		public bool IsChannelStrip => Area?.StartsWith("Ch.") == true && Area != "Ch.Ma";

		/// <summary>
		/// A Command element: Type (eButtonType), Switch, Fader or VPot number, CW/CCW switches of a pair, Modifier
		/// switch, Display, and Track (else the area's Track, else the fader or V-Pot number). A fader's touch switch
		/// is 104 + its number (0x68 up, 0x70 for the master).
		/// </summary>
		public static MCUButtonCommand FromXml(XElement command, string area, int? areaTrack)
		{
			int? Num(string name) => int.TryParse(command.Attribute(name)?.Value, out int v) ? v : null;
			int? sw = Num("Switch"), fader = Num("Fader"), vpot = Num("VPot");
			MCUButtonCommand c = new MCUButtonCommand
			{
				ID = command.Attribute("ID")?.Value,
				Name = command.Attribute("Name")?.Value ?? command.Attribute("ID")?.Value,
				Area = area,
				ButtonType = System.Enum.TryParse(command.Attribute("Type")?.Value, out eButtonType t) ? t : eButtonType.Hold,
				SendID = sw ?? fader ?? vpot ?? 0,
				ModifierID = Num("Modifier"),
				FaderNr = fader ?? 0,
				VpotNr = vpot ?? 0,
				Display = command.Attribute("Display")?.Value,
			};
			c.Track = Num("Track") ?? areaTrack ?? fader ?? vpot ?? 0;
			c.ItemReference = Num("CW") ?? c.SendID;
			c.SubItemReference = Num("CCW") ?? (fader != null ? fader.Value + 104 : c.SendID);
			return c;
		}

		public override string ToString()
		{
			return $"{ID} | {Name} | {Area} | {ButtonType} | {SendID}";
		}
	}
}
