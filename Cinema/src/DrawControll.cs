/*
 * Connects the WinForms controls (group list, scale combos, band text lists, group gain, delay
 * box, inversion checkbox and six band buttons) to the static Draw graph and to the channels of
 * TCPnet devices. Init must run first, because it stores every control in a static field that the
 * handlers and public methods later read. A band edit in a text box goes into Draw, and
 * ControlToDraw then raises DrawControllEvent. A change made on the graph comes back through
 * Draw.DataChangedEvent into DataToControl. ChannelSelected fills the shared ChList with the
 * channels of the chosen group and loads the first one into Draw and the controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using System.Reflection;

namespace Cinema {
	public static class DrawControll {
		public static TextBox Show;

		// Interface Controlls
		static ListBox TypeListBox;
		
		/// <summary>
		/// Scale1 offers positive ranges and Scale2 negative ones. Their handlers keep both on the
		/// same index, so the graph scale is always symmetric.
		/// </summary>
		static ComboBox Scale1;
		static ComboBox Scale2;

		/// <summary>
		/// A reused buffer that only the TypeList getter fills; it is cleared on every read.
		/// </summary>
		static List<string> typeList = new List<string>();

		static SydaLix.TextList TypeBox;
		static SydaLix.TextList FBox;
		static SydaLix.TextList GBox;
		public static SydaLix.TextList TextBoxGG;
		static SydaLix.TextList QBox;
		static TextBox DText;
		static CheckBox CheckBoxInversion;

		public enum ChangedData {
			EQdata,
			GroupGain,
			PhaseInv
		}

		/// <summary>
		/// The meaning of value depends on changedData: EQdata carries Draw.ActiveBandNum,
		/// GroupGain always sends 0, and PhaseInv sends 1 when checked and 0 when not.
		/// </summary>
		public delegate void DrawControllEventHandler(ChangedData changedData, int value);
		public static event DrawControllEventHandler DrawControllEvent;

		public delegate void SelectEQdelegate();
		public static event SelectEQdelegate SelectEQStartEvent;

		/// <summary>
		/// Reads and writes the checkbox that Init stores, so it can only be used after Init.
		/// </summary>
		public static bool PhaseInversion {
			get => CheckBoxInversion.Checked;
			set => CheckBoxInversion.Checked = value;
		}

		public static string ChGroupName = "";
		/// <summary>
		/// Both ChannelSelected and ChannelGroupCheck clear and refill this list. Element 0 is the
		/// channel whose EQ, gain, delay and inversion are shown.
		/// </summary>
		public static List<EQParam> ChList = new List<EQParam>();

		/// <summary>
		/// The array index equals the band number and the button Id, from 0 to 5.
		/// </summary>
		public static BandButton[] EQbuttonList = new BandButton[6];

		/// <summary>
		/// Remembers the selected band, so ChannelSelected can reactivate the same band after the
		/// group changes.
		/// </summary>
		static int ActiveButtonN = 0;

		static bool Connected = false;
		/// <summary>
		/// Becomes true only at the end of ChannelSelected. Until then, ButtonOn_Handle ignores
		/// band on/off toggles.
		/// </summary>
		static bool Loaded = false;

		public static void Init(
			Panel graphPanel,
			ListBox typeListBox,
			ComboBox scale1,
			ComboBox scale2,
			TextBox Ttext,
			TextBox Ftext,
			TextBox Gtext,
			TextBox GroupGaintext,
			TextBox Qtext,
			TextBox Dtext,
			CheckBox CheckBoxInv, 
			Panel bPanel0,
			Panel bPanel1,
			Panel bPanel2,
			Panel bPanel3,
			Panel bPanel4,
			Panel bPanel5
			) {
			// Makes Init run only once, so the handlers are never subscribed twice.
			if (Connected) return;

			Draw.ConnectToPanel(graphPanel);
			// Draw receives whatever Show holds at the moment Init runs.
			Draw.Show = Show;

			TypeListBox = typeListBox;
			TypeListBox.Click += TypeListBox_Changed;

			Scale1 = scale1;
			Scale1.Items.Clear();
			Scale1.Items.AddRange(new object[] {
				"+6",
				"+12",
				"+24"
			});
			// Index 2 is "+24", which SetDrawScale maps to 24. The handler is attached afterwards,
			// so this preset does not fire it.
			Scale1.SelectedIndex = 2;
			Scale1.SelectedIndexChanged += Scale1_SelectedIndexChanged;

			Scale2 = scale2;
			Scale2.Items.Clear();
			Scale2.Items.AddRange(new object[] {
				"-6",
				"-12",
				"-24"
			});
			Scale2.SelectedIndex = 2;
			Scale2.SelectedIndexChanged += Scale2_SelectedIndexChanged;

			// The item order Peak, Low, High matters, because TypeBox_Handle turns the list index
			// plus one into the band-type byte.
			TypeBox = new SydaLix.TextList("Type", Ttext, new string[] { 
				Equalizer.BandTypes.Peak.ToString(), 
				Equalizer.BandTypes.Low.ToString(), 
				Equalizer.BandTypes.High.ToString() 
			}, false);
			TypeBox.UpdatedEvent += TypeBox_Handle;

			FBox = new SydaLix.TextList("F", Ftext, Array.ConvertAll(Equalizer.FreqTable, new Converter<float, string>(floatToString)), false);
			FBox.UpdatedEvent += FBox_Handle;

			GBox = new SydaLix.TextList("G", Gtext, false);
			GBox.CreateItemsFloat(12, -12, 0.5F, 1);
			GBox.UpdatedEvent += GBox_Handle;

			QBox = new SydaLix.TextList("Q", Qtext, false);
			QBox.UpdatedEvent += QBox_Handle;

			DText = Dtext;
			DText.KeyUp += DText_KeyUp;

			List<string> ggItems = new List<string>();
			// Steps down from 86 to -86 by 0.1. Float accumulation drifts, so each value is
			// rounded to one decimal by "F1".
			for (float g = 86; g >= -86; g -= 0.1F) {
				ggItems.Add(g.ToString("F1"));
			}

			TextBoxGG = new SydaLix.TextList("GG", GroupGaintext, ggItems.ToArray(), true);
			TextBoxGG.UpdatedEvent += GroupGainBox_Handle;

			CheckBoxInversion = CheckBoxInv;
			// Listens to MouseUp rather than CheckedChanged. Because of this, setting Checked in
			// code, as ChannelSelected does, raises no PhaseInv event.
			CheckBoxInversion.MouseUp += PhaseInvCheck_CheckedChanged;

			EQbuttonList[0] = new BandButton(bPanel0, 0);
			EQbuttonList[1] = new BandButton(bPanel1, 1);
			EQbuttonList[2] = new BandButton(bPanel2, 2);
			EQbuttonList[3] = new BandButton(bPanel3, 3);
			EQbuttonList[4] = new BandButton(bPanel4, 4);
			EQbuttonList[5] = new BandButton(bPanel5, 5);

			foreach(var b in EQbuttonList) {
				b.OnEvent += ButtonOn_Handle;
				b.ActivateEvent += ButtonActivate_Handle;
			}

			ShowBandButtons();
			Draw.DataChangedEvent += DataToControl;

			Connected = true;
		}

		private static string floatToString(float pf) {
			return pf.ToString();
		}

		/// <summary>
		/// Marks the button active and points Draw at its band, then fills the boxes from that
		/// band. LoadQual must run before QBox.Index is set, because the Q item list depends on the
		/// band type and the firmware.
		/// </summary>
		private static void ButtonActivate_Handle(BandButton button) {
			ButtonActivate(button.Id);
			Draw.ActiveBandNum = button.Id;
			
			TypeBox.SetValue(Draw.BandType.ToString());
			FBox.SetValue(Equalizer.Frequency(Draw.BandF).ToString("F2"));
			GBox.SetValue(Draw.BandG);
			LoadQual();
			QBox.Index = Draw.BandQn;
			Log.Add($"ButtonActivate Qn={Draw.BandQn}");
			Log.Add($"ButtonActivate Qitem={QBox.ItemsString[Draw.BandQn]}");
			Log.Add($"ButtonActivate Qtext={QBox.Text}");
			Log.Add($"ButtonActivate Q={QBox.ValFloat}");
		}

		/// <summary>
		/// Afterwards exactly the button whose Id equals N is active, and every button is redrawn.
		/// </summary>
		private static void ButtonActivate(int N) {
			ActiveButtonN = N;
			foreach(BandButton button in EQbuttonList) {
				if(button.Id == N) {
					button.Active = true;
				} else {
					button.Active = false;
				}
			}
			ShowBandButtons();
		}

		/// <summary>
		/// When Loaded is true, writes the button's on state into Draw for that band and forwards
		/// the change through ControlToDraw.
		/// </summary>
		private static void ButtonOn_Handle(BandButton button) {
			Log.Add("ButtonOn_Handle - B");
			if (!Loaded) return;
			Draw.ActiveBandNum = button.Id;
			Draw.BandOn = button.On;
			ControlToDraw();
			Log.Add("ButtonOn_Handle - E");
		}

		private static void ControlChangedEvent() {

		}

		private static void ShowBandButtons() {
			foreach (BandButton button in EQbuttonList) {
				button.Draw();
			}
		}

		/// <summary>
		/// Mirroring the index into the other combo can fire that combo's handler, which only sets
		/// the same index and the same scale again.
		/// </summary>
		private static void Scale1_SelectedIndexChanged(object sender, EventArgs e) {
			Scale2.SelectedIndex = Scale1.SelectedIndex;
			SetDrawScale(Scale1.SelectedIndex);
		}
		private static void Scale2_SelectedIndexChanged(object sender, EventArgs e) {
			Scale1.SelectedIndex = Scale2.SelectedIndex;
			SetDrawScale(Scale2.SelectedIndex);
		}

		private static void PhaseInvCheck_CheckedChanged(object sender, EventArgs e) {
			DrawControllEvent?.Invoke(ChangedData.PhaseInv, CheckBoxInversion.Checked ? 1 : 0);
		}

		/// <summary>
		/// Maps index 0, 1 and 2 to 6, 12 and 24. Any other index, such as -1, leaves Draw.Scale
		/// unchanged.
		/// </summary>
		private static void SetDrawScale(int scaleN) {
			switch (scaleN) {
				case 0:
					Draw.Scale = 6;
					break;
				case 1:
					Draw.Scale = 12;
					break;
				case 2:
					Draw.Scale = 24;
					break;
			}
		}
		private static void TypeBox_Handle(Object sender, string value, int index) {
			// The list index is shifted by one: Peak at index 0 becomes byte 1. The Q list is then
			// reloaded, because it depends on the type.
			Draw.BandType = Equalizer.ByteToType((byte)(((SydaLix.TextList)sender).Index + 1));
			LoadQual();
			ControlToDraw();
		}
		
		/// <summary>
		/// Snaps the typed frequency to the nearest table value, writes it back into the box, then
		/// applies it to Draw.
		/// </summary>
		private static void FBox_Handle(Object sender, string value, int index) {
			float val = ((SydaLix.TextList)sender).ValFloat;
			val = Equalizer.FreqNear(val);
			((SydaLix.TextList)sender).SetValue(val);
			Draw.SetFreq(val);
			ControlToDraw();
		}

		private static void GBox_Handle(Object sender, string value, int index) {
			float val;
			// If parsing fails, val is 0, so the gain is set to 0.
			float.TryParse(SydaLix.TextList.DigitSpliter(((SydaLix.TextList)sender).Text), out val);
			Draw.SetGain(val);
			ControlToDraw();
		}

		private static void GroupGainBox_Handle(Object sender, string value, int index) {
			// The value is always 0, so listeners have to read the new group gain from the public
			// TextBoxGG themselves.
			DrawControllEvent?.Invoke(ChangedData.GroupGain, 0);
		}

		private static void QBox_Handle(Object sender, string value, int index) {
			float val;
			// If parsing fails, 0 is passed to SetRealQuality.
			float.TryParse(SydaLix.TextList.DigitSpliter(((SydaLix.TextList)sender).Text), out val);
			Draw.SetRealQuality(val);
			ControlToDraw();
		}

		private static void DText_KeyUp(object sender, KeyEventArgs e) {
			Keys key = e.KeyCode;
			if (!Functions.IsDigit(key) && key != Keys.Back && key!=Keys.Oemcomma && key!= Keys.OemPeriod) {
				e.Handled = true;
			}
			// Return commits the value. If the first parse gives 0 and the text contains a comma
			// or a period, that separator is swapped and the text is parsed again. Negative values
			// become 0.
			if (key == Keys.Return) {
				float val;
				Single.TryParse(DText.Text, out val);
				if(val == 0 && DText.Text.Contains(",") ) {
					DText.Text = DText.Text.Replace(",", ".");
				} else if (val == 0 && DText.Text.Contains(".")) {
					DText.Text = DText.Text.Replace(".", ",");
				}
				Single.TryParse(DText.Text, out val);
				if(val<0) {
					val = 0;
				}
				// Every channel in the group receives the same delay. The cap is 58.5 in meters or
				// 192.08 in feet, depending on the configured unit. If ChList is empty, nothing is
				// written.
				foreach (EQParam ch in ChList) {
					var chan = ch.Chan;
					switch (AppConfig.Data.SystemUnit) {
						case SystemUnits.Metric:
							if (val > 58.5F) {
								val = 58.5F;
							}
							DText.Text = $"{val}";
							Log.Add($"Write DelayM {val}");
							chan.Delay.Meter = val;
							break;
						case SystemUnits.Imperial:
							if (val > 192.08F) {
								val = 192.08F;
							}
							DText.Text = $"{val}";
							Log.Add($"Write DelayM {val}");
							chan.Delay.Feet = val;
							break;
					}
				}
				e.Handled = true;
				// Redisplays the delay stored in the first channel, with two decimals.
				ShowDelay();
			}
		}

		public static void Resize() {
			ShowBandButtons();
		}

		/// <summary>
		/// Copies each box value into Draw only when it differs from Draw's value, then reports
		/// EQdata for the active band.
		/// </summary>
		public static void ControlToDraw() {
			if (FBox.ValFloat != Draw.BandF) {
				Draw.BandF = Equalizer.Frequency(FBox.ValFloat);
			}
			if (GBox.ValFloat != Draw.BandG) {
				Draw.BandG = GBox.ValFloat;
			}
			if (QBox.Index != Draw.BandQn) {
				Draw.BandQn = QBox.Index;
			}
			DrawControllEvent?.Invoke(ChangedData.EQdata, Draw.ActiveBandNum);
		}



		/// <summary>
		/// The reverse of ControlToDraw. When saveData is true, EQdata is raised first. The gain is
		/// snapped to the nearest item of GBox.
		/// </summary>
		private static void DataToControl(bool saveData) {
			if (saveData) {
				DrawControllEvent?.Invoke(ChangedData.EQdata, Draw.ActiveBandNum);
			}
			if (FBox.ValFloat != Draw.BandF) {
				FBox.SetValue(Equalizer.Frequency(Draw.BandF).ToString("F2"));
			}
			if (GBox.ValFloat != Draw.BandG) {
				GBox.SetValue(SydaLix.TextList.NearestFloat(Draw.BandG, GBox.ItemsFloat).Y);
			}
			if (QBox.Index != Draw.BandQn) {
				QBox.Index = Draw.BandQn;
			}
		}

		/// <summary>
		/// Gathers the Type of every channel on every device. Distinct keeps each name once, in
		/// order of first appearance.
		/// </summary>
		public static List<string> TypeList {
			get {
				typeList.Clear();
				foreach (TCPnet.Device dev in TCPnet.DeviceList.Values) {
					foreach (TCPnet.Device.Channel ch in dev.CL) {
						typeList.Add(ch.Type);
					}
				}
				return typeList.Distinct().ToList();
			}
		}

		public enum CopySouces {
			Group,
			Channel,
			Reset
		}

		public static CopySouces CopySouce = CopySouces.Group;

		/// <summary>
		/// Wired to Click, so selecting an item in code, as SelectGroup does, does not reload the
		/// group.
		/// </summary>
		public static void TypeListBox_Changed(object sender, EventArgs e) {
			ChannelSelected();
		}

		/// <summary>
		/// Compares trimmed, upper-cased names. Invoke runs synchronously on the UI thread, so the
		/// lambda sees the current i. If several items match, the last one stays selected.
		/// </summary>
		public static void SelectGroup(string groupName) {
			groupName = groupName.Trim().ToUpper();
			Log.Add($"SelectGroup {groupName} TypeListBox.Items.Count={TypeListBox.Items.Count}");
			string[] items = new string[TypeListBox.Items.Count];
			TypeListBox.Items.CopyTo(items, 0);
			for (int i = 0; i < items.Length; i++) {
				Log.Add($"SelectGroup {items[i].Trim().ToUpper()} == {groupName}");
				if (items[i].Trim().ToUpper() == groupName) {
					TypeListBox.Invoke((MethodInvoker)(() => {
						TypeListBox.SelectedIndex = i;
						Log.Add($"SelectGroup {i}={groupName}");
					}));
				}
			}
		}

		/// <summary>
		/// When OneGroupNoise is set, all devices are muted. On each device, every channel's
		/// MuteMask is set and then cleared only for matched channels, and the device's terminal
		/// data is saved once if any channel matched.
		/// </summary>
		public static void ChannelSelected() {
			if (Interface.OneGroupNoise) {
				TCPnet.MuteAll(true);
				TCPnet.Pause(100);
			}

			Draw.Load = true;
			ChGroupName = (string)TypeListBox.SelectedItem;
			ChList.Clear();
			if (TCPnet.DeviceList.Count() == 0) return;
			foreach (TCPnet.Device dev in TCPnet.DeviceList.Values) {
				bool needSave = false;
				Terminal.Data termData = new Terminal.Data(dev);
				foreach (TCPnet.Device.Channel chan in dev.CL) {
					chan.MuteMask = true;
					if (chan.Type == ChGroupName) {
						ChList.Add(new EQParam(dev, dev.Id, chan.Id, chan.Type, chan.EQ.Data(), chan.EQ.Fs()));
						
						if (Interface.OneGroupNoise) {
							chan.MuteMask = false;
							termData = chan.Mute_inv.Tdata;
							needSave = true;
						}
					}
				}
				if (Interface.OneGroupNoise)
					if (needSave)
						termData.Save();
			}
			Draw.Clear();
			// No item selected, or a group that matched no channel, leaves nothing to load.
			if (ChList.Count() == 0) return;
			Draw.AmpFW = ChList[0].Device.Pasport.Fw;
			// Loads all six bands of the first group channel, pointing ActiveBandNum at each band
			// before writing its values. Draw.Load stays true for the whole load.
			for (int i = 0; i < 6; i++) {
				Draw.ActiveBandNum = i;
				Draw.BandType = ChList[0].Chan.EQ.BandList[i].Type;
				Draw.BandF = ChList[0].Chan.EQ.BandList[i].Freq();
				Draw.BandG = ChList[0].Chan.EQ.BandList[i].G;
				Draw.BandQn = ChList[0].Chan.EQ.BandList[i].Qn;
				Draw.BandOn = ChList[0].Chan.EQ.BandList[i].On;
				Draw.BandOn = ChList[0].Chan.EQ.BandList[i].On;
				EQbuttonList[i].On = Draw.BandOn;
				Log.Add("EQ equal - Draw LoadData : "
					+ " EQList.count=" + ChList.Count()
					+ " AmpFW=" + Draw.AmpFW
					+ " ActiveBandNum=" + Draw.ActiveBandNum
					+ " BandOn=" + Draw.BandOn
					+ " BandF=" + Draw.BandF
					+ " BandG=" + Draw.BandG
					+ " BandQn=" + Draw.BandQn
					+ " BandType=" + Draw.BandType);
			}

			Draw.DrawEQ.Update();

			// Resets the active band, then reactivates the remembered button, so the boxes show
			// that band of the new group.
			Draw.ActiveBandNum = -1;
			ButtonActivate_Handle(EQbuttonList[ActiveButtonN]);
			LoadQual();
			string s = "";
			string[] tempqQual = Functions.ArrayFloatToString(Equalizer.QualityLHv1);
			foreach (string str in tempqQual) s += str + ":";
			Log.Add($"{s}");
			ShowBandButtons();
			Draw.Load = false;
			Draw.Update();

			// Group gain, delay and inversion are all taken from the first channel, and Loaded is
			// set true only after them.
			TextBoxGG.SetValue(ChList[0].Chan.GroupGain.Value);
			TextBoxGG.CreateItemsFloat(6F, -40F, -0.1F, 1);
			ShowDelay();
			CheckBoxInversion.Checked = ChList[0].Chan.PhaseInv.Value;
			Log.Add($"Dev={ChList[0].Device.Id} Cn={ChList[0].Chan.Id} Inv={CheckBoxInversion.Checked}");
			Loaded = true;
		}

		private static void ShowDelay() {
			if (ChList.Count() == 0) return;
			DText.Text = (AppConfig.Data.SystemUnit == SystemUnits.Metric) ? ChList[0].Chan.Delay.Meter.ToString("f2") : ChList[0].Chan.Delay.Feet.ToString("f2");
		}

		public delegate void ChannelSourceSelectDelegate();
		public static event ChannelSourceSelectDelegate ChannelSourceSelectEvent;

		/// <summary>
		/// Rebuilds ChList from the channels whose Type equals groupType. self gets the most
		/// recently built entry, which is chan's own entry when chan is in the group. Groups with
		/// fewer than two channels are not checked. If the group differs and ask is true,
		/// ChannelSourceSelectEvent is raised.
		/// </summary>
		public static void ChannelGroupCheck(TCPnet.Device.Channel chan, string groupType, bool ask) {
			EQParam self = null;
			EQParam eqParam = null;
			ChList.Clear();
			if (TCPnet.DeviceList.Count() == 0) return;
			foreach (TCPnet.Device dev in TCPnet.DeviceList.Values) {
				foreach (TCPnet.Device.Channel ch in dev.CL) {
					Log.Add("Device=" + dev.Id + " Channel=" + ch.Id + " EQ = " + ch.EQ.ToString());
					if (ch.Type == groupType) {
						eqParam = new EQParam(dev, dev.Id, ch.Id, ch.Type, ch.EQ.Data(), ch.EQ.Fs());
						ChList.Add(eqParam);
					}
					if (ch == chan) {
						self = eqParam;
					}
				}
			}
			if (ChList.Count()<2) return;
			if (!EQequalInGroup(self)) {
				if (ask) ChannelSourceSelectEvent?.Invoke();
			}
		}

		/// <summary>
		/// Returns one list per TypeListBox item, in item order. Channels are matched by exact,
		/// case-sensitive Type.
		/// </summary>
		public static List<List<TCPnet.Device.Channel>> GroupList() {
			List<List<TCPnet.Device.Channel>> levelsGroups = new List<List<TCPnet.Device.Channel>>();
			foreach (string level in TypeListBox.Items) {
				List<TCPnet.Device.Channel> currentList = new List<TCPnet.Device.Channel>();
				foreach (TCPnet.Device device in TCPnet.DeviceList.Values) {
					for (int i = 0; i < device.CL.Count; i++) {
						if (device.CL[i].Type == level) {
							currentList.Add(device.CL[i]);
						}
					}
				}
				levelsGroups.Add(currentList);
			}
			return levelsGroups;
		}

		/// <summary>
		/// Swaps the Q item list and then restores the previous index. Peak uses QualityPeak2. Low
		/// and High use a list chosen by firmware 1, or 2 and 3. Any other firmware leaves the
		/// items unchanged.
		/// </summary>
		private static void LoadQual() {
			int tempIndex = QBox.Index;
			switch (Draw.BandType) {
				case Equalizer.BandTypes.Peak:
					QBox.ItemsString = Functions.ArrayFloatToString(Equalizer.QualityPeak2);
					break;
				case Equalizer.BandTypes.Low:
				case Equalizer.BandTypes.High:
					switch (Draw.AmpFW) {
						case 1:
						QBox.ItemsString = Functions.ArrayFloatToString(Equalizer.QualityLHv1);
							break;
						case 2:
						case 3:
						QBox.ItemsString = Functions.ArrayFloatToString(Equalizer.QualityLHv2v3);
							break;
					}
					break;
			}
			QBox.Index = tempIndex;
		}

		/// <summary>
		/// A null argument falls back to the first channel. That channel is compared with every
		/// member, itself included, on EQ bytes, phase inversion and input gain, and any difference
		/// returns false.
		/// </summary>
		private static bool EQequalInGroup(EQParam eQParam) {
			if (eQParam==null) {
				eQParam = ChList[0];
			}
			if (ChList.Count()<2) {
				return true;
			} else {
				bool result = true;
				for (int ii = 0; ii < ChList.Count(); ii++) {
					if (!eQParam.Equal(ChList[ii])) {
						result = false;
					}
					if (eQParam.Chan.PhaseInv.Value != ChList[ii].Chan.PhaseInv.Value) {
						result = false;
					}
					if (eQParam.Chan.InGain.Value != ChList[ii].Chan.InGain.Value) {
						result = false;
					}
				}
				return result;
			}
		}
	}

	/// <summary>
	/// Snapshot of one channel's EQ bytes and sample rates, together with its device. Chan is
	/// looked up in device.CL by position cn.
	/// </summary>
	public class EQParam {

		public TCPnet.Device Device;
		public TCPnet.Device.Channel Chan;
		public byte[] Data;
		public float[] Fs;

		public EQParam(TCPnet.Device device, int devid, int cn, string chType, byte[] data, float[] fs) {
			Device = device;
			Chan = device.CL[cn];
			Data = data;
			Fs = fs;
		}

		/// <summary>
		/// Compares only the EQ byte arrays; Fs is not compared.
		/// </summary>
		public bool Equal(EQParam param) {
			return Functions.EqualBytes(Data, param.Data);
		}

	}
}
