using BarRaider.SdTools;
using DisplayController.Dial;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StreamDeck_Midi
{
	/// <summary>
	/// Pop-up notice on a dial's touch display, built from a fixed layout with background, icon and
	/// two text lines.
	/// </summary>
	internal class Dial_Popup : Dial_DisplayObject
	{
		private string layout = Path.Combine(Tools.PluginPath, "Layouts", "ts_popup.json");
		private string background = Path.Combine(Tools.PluginPath, "Images", "DialPopupBackground.png");
		/// <summary>
		/// All three icons currently point at the same image, so the eIcon choice does not change
		/// what is shown.
		/// </summary>
		private string icon_info = Path.Combine(Tools.PluginPath, "Images", "warning3.png");
		private string icon_warning = Path.Combine(Tools.PluginPath, "Images", "warning3.png");
		private string icon_error = Path.Combine(Tools.PluginPath, "Images", "warning3.png");

		private ISDConnection Connection = null;
		private string ButtonPosition = string.Empty;
		public enum eIcon
		{
			Info,
			Warning,
			Error
		}

		internal Dial_Popup() { }
		internal Dial_Popup(ISDConnection connection, string buttonPosition)
        {
			Connection = connection;
			ButtonPosition = buttonPosition;
			// Dereferences connection before the null-conditional below, so a null connection
			// throws here.
			StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial_Popup:Constructor [{connection.ContextId} loading layout = ({Path.GetFileName(layout)})");
			// Blocks until the layout is set so that later Show calls fill fields the layout
			// already defines.
			Connection?.SetFeedbackLayoutAsync(layout).Wait();
		}

		internal void Show(eIcon icon, string text1, string text2)
        {
			var result = new Dictionary<string, object>();

			// Images come from the cache keyed by context and position; disposing after encoding
			// assumes GetImage hands out an image the caller owns.
			using (var image = ImageCacheController2.ImageController.GetImage(Connection.ContextId, ButtonPosition, background))
            {
				// Keys such as my_background must match item keys in ts_popup.json or the value is
				// ignored.
				AddResult(ref result, "my_background", Tools.GetImageJson(Tools.ImageToBase64(image, true)));
			}

			string icon_image;
			switch (icon)
            {
                case eIcon.Info:
					icon_image = icon_info;
					break;
				case eIcon.Warning:
					icon_image = icon_warning;
					break;
				case eIcon.Error:
					icon_image = icon_error;
					break;
				// Unknown enum values fall back to the warning icon.
				default:
					icon_image = icon_warning;
					break;
			}

			using (var image = ImageCacheController2.ImageController.GetImage(Connection.ContextId, ButtonPosition, icon_image))
            {
				AddResult(ref result, "my_icon", Tools.GetImageJson(Tools.ImageToBase64(image, true)));
			}

			AddResult(ref result, "my_text1", GetTextJson(text1));
			AddResult(ref result, "my_text2", GetTextJson(text2));

			ShowProperties(result);
		}

		private void ShowProperties(Dictionary<string, object> result)
        {
			DisplayController.Dial.Dial_Tools.LogJson(Connection.ContextId, result, true);
			// Fire-and-forget; the send task is not awaited.
			Connection?.SetFeedbackAsync(result);
		}

		private void AddResult(ref Dictionary<string, object> result, string key, JObject value)
		{
			try
			{
				// Replaces an existing key so repeated keys keep the last value.
				if (result.Keys.Contains(key))
					result[key] = value;
				else
					result.Add(key, value);
			}
			catch (KeyNotFoundException)
			{
				result.Add(key, value);
			}
		}

		private JObject GetTextJson(string text)
        {
			// Null text becomes an empty string so the field is cleared rather than left stale.
			return new JObject { ["enabled"] = true, ["value"] = text ?? string.Empty };
        }

		/// <summary>
		/// Shallow copy: the clone shares the same connection.
		/// </summary>
		public override object Clone()
		{
			var newone = new Dial_Popup()
			{
				Connection = this.Connection,
				ButtonPosition = ButtonPosition
			};

			return newone;
		}
	}
}
