/*
 * Throttles master-volume changes: the setter queues values, and a 200 ms timer forwards at most
 * one per tick to TCPnet.
 */
using System;
using System.Collections.Generic;

namespace Cinema {
	public static class MasterVolume {
		private static List<int> ScrollList;

		private static System.Windows.Forms.Timer ScrollTimer;

		static MasterVolume() {
			ScrollList = new List<int>();
			ScrollTimer = new System.Windows.Forms.Timer();
			// At 200 ms, rapid input reaches TCPnet at most five times per second.
			ScrollTimer.Interval = 200;
			ScrollTimer.Enabled = true;
			ScrollTimer.Tick += ScrollHandle;
			ScrollTimer.Start();
		}

		/// <summary>
		/// Reading asks TCPnet directly, so it can lag behind queued values.
		/// </summary>
		public static int Value {
			get {
				return TCPnet.GetMasterVolume();
			}
			set {
				ScrollList.Add(value);
			}
		}

		private static void ScrollHandle(object sender, EventArgs e) {
			// Sends only the last value queued since the previous tick, once.
			if (ScrollList.Count < 1) { return; }
			while (ScrollList.Count > 1) { ScrollList.RemoveAt(0); }
            TCPnet.MakroMasterVolume(ScrollList[0]);
            ScrollList.Clear();
		}

        /// <summary>
        /// Re-sends the volume read back from TCPnet as a new setting.
        /// </summary>
        public static void Leveling() {
            TCPnet.MakroMasterVolume(TCPnet.GetMasterVolume());
        }
	}
}
