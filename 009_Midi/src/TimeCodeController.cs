/*
 * Keeps one TimeCodeData record per port name in a shared list and hands each incoming full time
 * code, quarter frame or MIDI clock message to the record for its port, creating that record the
 * first time the port is seen. Callers reach the single shared controller through Instance, which
 * creates it lazily.
 */
namespace Midi
{
	using Messages;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// The time code controller Singleton class which provides events when time codes are received.
	/// </summary>
	public class TimeCodeController
	{
		static TimeCodeController instance = null;
		static object instanceLock = new object();
		public List<TimeCodeData> times = new List<TimeCodeData>();

		/// <summary>
		/// Gets the Singleton instance.
		/// </summary>
		public static TimeCodeController Instance
		{
			get
			{
				// The lock covers only the null check and creation, so threads that ask first at
				// the same moment all get the same controller.
				lock (instanceLock)
				{
					if (instance == null)
					{
						instance = new TimeCodeController();
					}
				}
				return instance;
			}
		}

		public TimeCodeData GetTimeData(string port)
		{
			// The port string is matched exactly, and the first match in the list wins. An unknown
			// port gets a new record appended to the list, so later calls for that port reuse it.
			TimeCodeData data = times.Where(x => x.Port == port).FirstOrDefault();
			if (data == null)
			{
				data = new TimeCodeData() { Port = port };
				times.Add(data);
			}
			return data;
		}

		internal void ReceiveFullTimeCode(string port, byte[] data)
		{
			TimeCodeData timedata = GetTimeData(port);
			timedata.FullTimeCodeReceived(data);
		}

		internal bool ReceiveQuarterFrame(string port, MidiTimeCodeQuarterFrameMessage msg)
		{			
			TimeCodeData data = GetTimeData(port);
			return data.QuarterFrameReceived(msg);
		}

		internal bool ReceiveMidiClock(string port, MidiClockMessage msg)
		{
			TimeCodeData data = GetTimeData(port);
			return data.MidiClockReceived(msg); 
		}
	}
}
