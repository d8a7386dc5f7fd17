using StreamDeck_Midi.Script;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
	/// <summary>
	/// Pick-list controls; the list, selection and options live in per-context string variables the
	/// UI reads.
	/// </summary>
	internal sealed class ListApi
	{
		private readonly ScriptEngine se;
		public ListApi(ScriptEngine se) => this.se = se;

		public void set(string itemsCsv)
			=> StreamDeck_Midi.Script.VariableController.SetStringVariable(se.ContextId, "l_torrenia_list", (itemsCsv ?? string.Empty).Trim(), null);

		/// <summary>
		/// Items are joined with commas without escaping, so an item containing a comma splits into
		/// two.
		/// </summary>
		public void set(string[] items)
			=> StreamDeck_Midi.Script.VariableController.SetStringVariable(se.ContextId, "l_torrenia_list", items == null ? string.Empty : string.Join(",", items), null);

		// options(...) stores the options and pushes them to UI
		public void options(string? csvOptions)
		{
			VariableController.SetStringVariable(se.ContextId, "listoptions", (csvOptions ?? string.Empty).Trim(), null);
			se.UiSetListOptions();
		}

		// show(text, ...) sets TEXT then shows the list; we keep options untouched
		// show(text, focus=...) focuses and shows the list (focus can be index or name)
		public void show(string? itemsCsv = null, string? focus = null)
		{
			// Empty items or focus leave the stored values unchanged instead of clearing them.
			if (!string.IsNullOrWhiteSpace(itemsCsv))
				VariableController.SetStringVariable(se.ContextId, "l_torrenia_list", itemsCsv.Trim(), null);

			if (!string.IsNullOrWhiteSpace(focus))
				VariableController.SetStringVariable(se.ContextId, "l_torrenia_selectedname", focus.Trim(), null);

			se.UiShowList();
		}

		// focus(item) - focus item, show list, but don't set items or options.
		public void focus(string itemOrIndex)
		{
			if (!string.IsNullOrWhiteSpace(itemOrIndex))
				VariableController.SetStringVariable(se.ContextId, "l_torrenia_selectedname", itemOrIndex.Trim(), null);
			se.UiFocusList();
		}

		// hide() - no args → hide the list
		public void hide() => se.UiHideList();

		/// <summary>
		/// Selected index is read back as a string, as stored by the UI.
		/// </summary>
		public string current() => VariableController.GetStringVariable(se.ContextId, "l_torrenia_list", null);
		public string selectedName() => VariableController.GetStringVariable(se.ContextId, "l_torrenia_selectedname", null);
		public string selectedIndex() => VariableController.GetStringVariable(se.ContextId, "l_torrenia_selectedindex", null);
	}
}
