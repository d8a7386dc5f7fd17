namespace Midi
{
	using BarRaider.SdTools;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;

	public class Tools
	{
		protected static List<byte> SysExHdr = new List<byte>(new byte[] { 0xF0, 0x00, 0x00, 0x66, 0x14 });
		protected static List<byte> SysExExtenderHdr = new List<byte>(new byte[] { 0xF0, 0x00, 0x00, 0x66, 0x15 });
		protected static List<byte> AckRequest = new List<byte>(new byte[] { 0x7E, 0x00, 0x06, 0x01 });

		/// <summary>
		/// Convert bytes to ASCII text.
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		public static string GetASCIIString(List<byte> message)
		{
			return Encoding.ASCII.GetString(message.ToArray());
		}

		/// <summary>
		/// Convert bytes to hex values.
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		public static string GetHexString(List<byte> message)
		{
			string theHexOutput = BitConverter.ToString(message.ToArray());
			return theHexOutput;
		}

		/// <summary>
		/// Strip a known sysex header (without the leading 0xF0) from a message.
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		public static bool GetSysexWithoutHeader(List<byte> message, out List<byte> result) 
		{
			// The incoming message lacks the leading 0xF0, so its first four bytes are compared
			// against header bytes 1 to 4 of each known header.
			if (message.Count > 3 && message.GetRange(0,4).SequenceEqual(SysExHdr.GetRange(1,4)))
			{
				// For a 6-byte message 00 00 66 14 12 34 the result is 12 34; a message that is
				// only the header yields an empty list and still returns true.
				result = message.GetRange(4, message.Count - 4);
				return true;
			}
			else if(message.Count > 3 && message.GetRange(0, 4).SequenceEqual(SysExExtenderHdr.GetRange(1, 4)))
			{
				result = message.GetRange(4, message.Count - 4);
				return true;
			}
			else
			{
				if(StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Tools:GetSysexWithoutHeader [Unknown Sysex header: {Tools.GetHexString(message)}]");
				// On an unknown header the out list is empty rather than null, so callers can use
				// it without a null check.
				result = new List<byte>();
			}
			return false;
		}

		public static bool AckRequested(List<byte> message)
		{
			//	if the sysex is AckRequested return true else false
			if (message.Count == 4 && message.SequenceEqual(AckRequest))
			{
				return true;
			}
			else return false;
		}

		public static int GetInt(string value) 
		{
			// Blank, non-numeric or out-of-range text all map to 0, so a real 0 cannot be told
			// apart from bad input.
			if (string.IsNullOrWhiteSpace(value))
				return 0;

			if (int.TryParse(value, out int i))
				return i;
			return 0;
		}

	}
}
