using System;

namespace StreamDeck_Midi
{
	public class DisplayMidiItem : IComparable
	{
		/// <summary>
		///     The Human readable name which is to be displayed on the PI
		/// </summary>
		[Newtonsoft.Json.JsonProperty(PropertyName = "Name")]
		public string Name { get; set; }

		/// <summary>
		/// Falls back to Name when no global name is set, so it serialises as Name in that case.
		/// </summary>
		[Newtonsoft.Json.JsonProperty(PropertyName = "GlobalName")]
		public string GlobalName
		{
			get
            {
				if (string.IsNullOrEmpty(_globalName))
                {
					return Name;
                }
				else
                {
					return _globalName;
                }
			}
			set
			{
				_globalName = value;
			}
		}
		private string _globalName = string.Empty;

		[Newtonsoft.Json.JsonProperty(PropertyName = "InternalName")]
		public string InternalName { get; set; } = string.Empty;

		[Newtonsoft.Json.JsonProperty(PropertyName = "OptGroup")]
		public string OptGroup { get; set; } = string.Empty;

		[Newtonsoft.Json.JsonProperty(PropertyName = "Disabled")]
		public bool Disabled { get; set; } = false;

		[Newtonsoft.Json.JsonProperty(PropertyName = "IconUrl")]
		public string IconUrl { get; set; } = string.Empty;

		public DisplayMidiItem(string internalName, string name, string optgroup = "", string iconUrl = "")
		{
			Name = name;
			InternalName = internalName;
			OptGroup = optgroup;
			Disabled = false;
			IconUrl = iconUrl;
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Orders by InternalName only, using culture-sensitive comparison.
		/// </summary>
		public int CompareTo(object? obj)
		{
			if (obj is DisplayMidiItem other)
				return string.Compare(this.InternalName, other.InternalName);
			// For non-DisplayMidiItem objects this defers to string.CompareTo, which throws unless
			// obj is a string or null.
			return this.InternalName.CompareTo(obj);
		}
	}
}
