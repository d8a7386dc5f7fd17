/*
 * Keeps one shared list of split-fader keys, one entry per action context, and tells the keys
 * directly above and below a position whenever an entry there is attached, updated or detached.
 * The halves can then ask IsCompanionPresent or GetCompanionPadding, which find the key at a
 * position and check that the key one row away holds the opposite half of the same function. All
 * list access happens under itemLock, while neighbor handlers are called only after the lock is
 * released.
 */
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi
{
	/// <summary>
	/// One half of a fader split over two keys: the upper half sits directly above the lower half, in the same
	/// column of the same device, for the same function (and MCU device).
	/// </summary>
	public class FaderButtonItem
	{
		public string ContextID { get; set; }
		public string DeviceID { get; set; }
		public int MCUDeviceNr { get; set; }
		public int Row { get; set; }
		public int Column { get; set; }
		public int Padding { get; set; }
		public string Function { get; set; }
		public bool IsUpper { get; set; }
		public bool IsLower { get; set; }
		public FaderButtonController.NeighborsChanged Handler { get; set; }
	}

	/// <summary>
	/// Pairs the two halves of split faders so each can leave room for the other's padding.
	/// </summary>
	public static class FaderButtonController
	{
		public delegate void NeighborsChanged(int row, int column, bool calledInDispose);
		private static readonly List<FaderButtonItem> Items = new List<FaderButtonItem>();
		private static readonly object itemLock = new object();

		private static FaderButtonItem Find(int row, int column, string deviceID, int mcuDeviceNr)
		{
			return Items.FirstOrDefault(i => i.Row == row && i.Column == column && i.DeviceID == deviceID && i.MCUDeviceNr == mcuDeviceNr);
		}

		/// <summary>
		/// The companion is one row down for an upper half and one row up for a lower half, with
		/// the same function and the opposite flags. For example, an upper at row 1, column 2 pairs
		/// only with a lower at row 2, column 2. An item with both flags set, or with neither,
		/// never has a companion.
		/// </summary>
		private static FaderButtonItem Companion(FaderButtonItem item)
		{
			if (item == null || item.IsUpper == item.IsLower)
				return null;
			FaderButtonItem other = Find(item.Row + (item.IsUpper ? 1 : -1), item.Column, item.DeviceID, item.MCUDeviceNr);
			return other != null && other.Function == item.Function && other.IsUpper == item.IsLower && other.IsLower == item.IsUpper ? other : null;
		}

		// Tells the keys above and below that this position changed.
		private static void Notify(FaderButtonItem item, bool calledInDispose)
		{
			// The neighbors are copied under the lock and their handlers are invoked outside it,
			// so a handler can call back into this class while others keep attaching.
			List<FaderButtonItem> neighbors;
			lock (itemLock)
				neighbors = Items.Where(i => i != item && i.Column == item.Column && i.DeviceID == item.DeviceID && i.MCUDeviceNr == item.MCUDeviceNr && (i.Row == item.Row - 1 || i.Row == item.Row + 1)).ToList();
			neighbors.ForEach(n => n.Handler?.Invoke(item.Row, item.Column, calledInDispose));
		}

		public static void Attach(string contextID, string deviceID, int mcuDeviceNr, string uuid, int row, int column, int padding, string function, bool isUpper, bool isLower, NeighborsChanged handler)
		{
			FaderButtonItem item = new FaderButtonItem { ContextID = contextID, DeviceID = deviceID, MCUDeviceNr = mcuDeviceNr, Row = row, Column = column, Padding = padding, Function = function, IsUpper = isUpper, IsLower = isLower, Handler = handler };
			lock (itemLock)
			{
				// Removing by context first keeps one entry per context, so attaching again after
				// a move or a settings change replaces the old entry.
				Items.RemoveAll(i => i.ContextID == contextID);
				Items.Add(item);
			}
			Notify(item, false);
		}

		public static void Detach(string contextID, string deviceID, int mcuDeviceNr, int row, int column, NeighborsChanged handler, bool calledInDispose)
		{
			FaderButtonItem item;
			lock (itemLock)
			{
				// A context that was never attached finds null here, List.Remove(null) returns
				// false, and no neighbor is told.
				item = Items.FirstOrDefault(i => i.ContextID == contextID);
				Items.Remove(item);
			}
			if (item != null)
				Notify(item, calledInDispose);
		}

		public static void Update(string contextID, string deviceID, int row, int column, int padding, string function, bool isUpper, bool isLower, int mcuDeviceNr)
		{
			FaderButtonItem item;
			lock (itemLock)
			{
				item = Items.FirstOrDefault(i => i.ContextID == contextID);
				if (item == null)
					return;
				item.Padding = padding;
				item.Function = function;
				item.IsUpper = isUpper;
				item.IsLower = isLower;
				item.MCUDeviceNr = mcuDeviceNr;
			}
			Notify(item, false);
		}

		public static bool IsCompanionPresent(int row, int column, string deviceID, int mcuDeviceNr)
		{
			lock (itemLock)
				return Companion(Find(row, column, deviceID, mcuDeviceNr)) != null;
		}

		/// <summary>
		/// The padding of the companion half, 0 without one.
		/// </summary>
		public static int GetCompanionPadding(int row, int column, string uuid, string deviceID, int mcuDeviceNr)
		{
			lock (itemLock)
				return Companion(Find(row, column, deviceID, mcuDeviceNr))?.Padding ?? 0;
		}
	}
}
