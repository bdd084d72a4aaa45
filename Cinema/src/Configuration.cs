/*
 * Holds one amplifier group's settings as a list of AMP records, each with its channels, EQ bands
 * and presets, and moves them between the live devices in TCPnet.DeviceList, two XML file layouts,
 * a WinForms TreeView and back to the devices. LoadFromAmps fills AMPlist from the devices.
 * LoadFromFileHandle walks an element-per-field XML tree, which SaveXML_Old writes, while
 * LoadFromFile and SaveXML go through XmlSerializer and DataClass. ShowInTreeview redraws the tree
 * and tags each system, amplifier and channel node with CopyParameters, which Copy reads to copy
 * settings between nodes, possibly across two Configuration instances. Apply writes AMPlist to the
 * devices by list position and ends with CheckEQ. The XML walker keeps its place in fields
 * (current amp, channel, band, preset, section and running ids) that carry over from one element
 * to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace Cinema
{

	public class Configuration
	{
		/// <summary>
		/// Set to AudioSystemNone by LoadFromAmps when no audio system is read; Apply passes it on
		/// only when CinemaMode is true.
		/// </summary>
		public string AudioSystem = "";
		public readonly string AudioSystemNone = "None";
		/// <summary>
		/// List position is the index that Apply, CreatePresetName and Copy use to find an
		/// amplifier, and the XML walker also gives amps their Id from their position.
		/// </summary>
		public List<AMP> AMPlist = new List<AMP>();
		public string Name;
		public int Version;
		public bool CinemaMode; // Признак нового порядка коммутации каналов TSA102 - CinemaMode.
		/// <summary>
		/// When true, copying a System node onto this configuration rebuilds its amplifier list
		/// from the source; when false, both lists must match model by model at each shared
		/// position.
		/// </summary>
		public bool CanReplace = false;
		/// <summary>
		/// Number of XML elements visited by the current walk; it is the progress numerator and the
		/// prefix of each ignored entry.
		/// </summary>
		private int n;
		public string Coment = "";
		/// <summary>
		/// The walker's current records: child elements such as MODEL, GAIN or SEQ write into
		/// whichever record was created last, so an element that comes before its parent record
		/// exists throws, and the caller's catch skips that element.
		/// </summary>
		private AMP amp = null;
		private AMP.Channel channel = null;
		private AMP.Band band = null;
		private AMP.Preset preset = null;
		/// <summary>
		/// Tells NAME, DELAY and ID which record they belong to, because those tag names appear
		/// under both CH and PRESET.
		/// </summary>
		private Sections section = Sections.None;
		/// <summary>
		/// Running counters that become the Id of each new amp, channel and band.
		/// </summary>
		private int AmpId;
		private int ChannelId;
		private int BandId;
		// Загружается из файла
		private string FileName;
		/// <summary>
		/// Denominator of the LoadProgress percentage.
		/// </summary>
		private int NodeCount;
		/// <summary>
		/// When true, the walker logs every element name and text.
		/// </summary>
		private bool LogLoad = false;
		/// <summary>
		/// Replaced by ShowInTreeview(TreeView); Empty, Clear and the redraw after Copy all use
		/// whichever tree was given last.
		/// </summary>
		public TreeView Tree = new TreeView();
		/// <summary>
		/// Built by LoadFromAmps: for each device, "-" plus the device selector, followed by every
		/// channel selector of that device.
		/// </summary>
		public string Selectors;

		/// <summary>
		/// Entries of the form "visit number, element name" for elements the walker has no case
		/// for; logged at the end of LoadFromFileHandle.
		/// </summary>
		private List<string> ignored = new List<string>();

		/// <summary>
		/// Gates Log2 only; LogShow always logs.
		/// </summary>
		static bool debug = true;

		private static void Log2(string text)
		{
			if (debug) { Log.Add(text); }
		}

		/// <summary>
		/// Logs and then blocks on a message box, so a call from Apply or Copy waits for the user
		/// before returning.
		/// </summary>
		private static void LogShow(string text)
		{
			Log.Add(text);
			MessageBox.Show(text);
		}

		/// <summary>
		/// Snapshot of one channel type's EQ data and input gain, taken by CheckEQ from the first
		/// channel of that type.
		/// </summary>
		private class EQparam
		{
			public byte[] EQdata;
			public float InGain;

			public EQparam(byte[] eqData, float inGain)
			{
				EQdata = eqData;
				InGain = inGain;
			}
		}
		/// <summary>
		/// Keyed by channel Type string and cleared at the start of each CheckEQ call.
		/// </summary>
		private Dictionary<string, EQparam> EQparamList = new Dictionary<string, EQparam>();

		/// <summary>
		/// Stored in CopyParameters; the source node's value picks the branch Copy runs.
		/// </summary>
		public enum NodeTypes { None, System, Amplifier, Channel }

		/// <summary>
		/// The counters start at -1 because the AMP, CH and BAND cases increment before assigning,
		/// so the first record of each level gets Id 0.
		/// </summary>
		private void ResetAmpId()
		{
			AmpId = -1;
		}

		private void ResetChannelId()
		{
			ChannelId = -1;
		}

		private void ResetBandId()
		{
			BandId = -1;
		}

		/// <summary>
		/// One amplifier. CL holds its channels in device order and PL its presets;
		/// Channel.PresetId is used as an index into PL by Apply and Copy.
		/// </summary>
		public class AMP
		{
			public int Id;
			public int Hw;
			public int Fw;
			public bool CinemaMode;
			public string Alias = "";
			public AmpModels AmpModel;
			public List<Channel> CL = new List<Channel>();
			public List<Preset> PL = new List<Preset>();
			/// <summary>
			/// Type and Name are kept apart but saved joined in one NAME element, and on reading
			/// the first three characters go back to Type.
			/// </summary>
			public class Channel
			{
				public int Id;
				public string Type;
				public string Name;
				public int PresetId;
				public string PresetName;
				public string Speaker;
				public string SpConnection;
				public string SpWAY_Range;
				public string SpImp;
				/// <summary>
				/// Set only by the XML walker; DelayMs is the value Apply writes to the device.
				/// </summary>
				public string DelayMsStr;
				public int DelayMs;
				public float GrGain;
				public float InGain;
				/// <summary>
				/// Saved and applied only when cinema mode is off.
				/// </summary>
				public int Input;
				public List<Band> EqBands = new List<Band>();
				/// <summary>
				/// MemberwiseClone copies field values, so the clone refers to the same EqBands
				/// list object as the original.
				/// </summary>
				public Channel Clone()
				{
					return (Channel)this.MemberwiseClone();
				}
			}
			/// <summary>
			/// Each value has a raw form read from the device or file (TypeRaw, Fn, Gn, Qn) and a
			/// converted form (Type, On, F, G, Q).
			/// </summary>
			public class Band
			{
				public int Id;
				/// <summary>
				/// The fields marked XmlIgnore are left out of the XmlSerializer form, so after
				/// LoadFromFile they keep their default values.
				/// </summary>
				[XmlIgnore]
				public int TypeN;
				[XmlIgnore]
				public byte TypeRaw;
				public Equalizer.BandTypes Type;
				[XmlIgnore]
				public int StrType;
				public bool On;
				public float F;
				/// <summary>
				/// Stored index of the frequency; F is computed from it by Equalizer.Frequency when
				/// read from XML and taken from the device band in LoadFromAmps.
				/// </summary>
				public int Fn;
				public float G;
				[XmlIgnore]
				public int Gn;
				public float Q;
				public int Qn;

				public Band Clone()
				{
					return (Band)this.MemberwiseClone();
				}
			}
			/// <summary>
			/// One preset kept as a fixed binary image. Name and the four ...Str properties read
			/// and write slices of BinData, and because they have public setters XmlSerializer
			/// writes them too.
			/// </summary>
			public class Preset
			{
				public int Id;
				/// <summary>
				/// Device preset slot read from the amplifier; Apply uses it as the slot for
				/// presets loaded from files.
				/// </summary>
				public int PresetN;
				[XmlIgnore]
				public bool DataInFile;
				/// <summary>
				/// Tells Apply that BinData holds a full image that can be written to a device; set
				/// when SEQ is read from XML or when the preset is read from a device.
				/// </summary>
				public bool DataInHex;
				/// <summary>
				/// Массив содержащий все данные по пресету в бинарном формате
				/// </summary>
				public byte[] BinData { get; set; } = new byte[331];

				#region PresetPart properties
				// (1 + 10)									Длина пресета 
				public int NameSize { get { return BinData[0]; } }
				public string Name
				{
					// Decodes NameSize bytes after the length byte; with BinData[0] = 4, bytes 1
					// to 4 are decoded.
					get { return Encoding.UTF8.GetString(Functions.Cut(BinData, 1, NameSize)); }
					set
					{
						// Names longer than 10 bytes in UTF-8 are cut by whole characters to fit,
						// because only 10 bytes are reserved after the length byte, which holds
						// the byte count. A Cyrillic letter takes 2 bytes, for example.
						string v = Functions.CutUtf8(value, 10);
						BinData[0] = (byte)Encoding.UTF8.GetByteCount(v);
						BinData = Functions.Update(BinData, Encoding.UTF8.GetBytes(v), 1);
					}
				}

				// (160)									Массив sequences чтобы их получить надо перевести в hex формат
				string seqStr;
				/// <summary>
				/// The getter turns the 160 bytes at offset 11 into text with
				/// Functions.BytesToIntelHex. The setter decodes the text and writes it back only
				/// when exactly 160 bytes come out; otherwise it logs and BinData keeps its earlier
				/// contents, while seqStr keeps the given text either way.
				/// </summary>
				public string SEQStr
				{
					get { return Functions.BytesToIntelHex(Functions.Cut(BinData, 11, 160)); }
					set
					{
						seqStr = value;
						byte[] data = Functions.IntelHexToBytes(seqStr);
						if (data.Length != 160) { Log.Add("Error Config:Preset:SEQStr len(160)=" + data.Length); Log.Add("Error Config:Preset:SEQBin = " + Functions.BytesToHex(data)); return; }
						BinData = Functions.Update(BinData, data, 11);
					}
				}
				//  (4)									4 байта задержки в фильтре
				string delayStr;
				/// <summary>
				/// Same pattern as SEQStr for the 4 bytes at offset 171.
				/// </summary>
				public string DelayStr
				{
					get { return Functions.BytesToIntelHex(Functions.Cut(BinData, 171, 4)); }
					set
					{
						delayStr = value;
						byte[] data = Functions.IntelHexToBytes(delayStr);
						if (data.Length != 4) { Log.Add("Config:Preset:DelayStr len(4)=" + data.Length); return; }
						BinData = Functions.Update(BinData, data, 171);
					}
				}
				//    (140)								140 байт хранят PickLimit
				string pickLimitStr;
				/// <summary>
				/// Same pattern for the 140 bytes at offset 175.
				/// </summary>
				public string PickLimitStr
				{
					get { return Functions.BytesToIntelHex(Functions.Cut(BinData, 175, 140)); }
					set
					{
						pickLimitStr = value;
						byte[] data = Functions.IntelHexToBytes(pickLimitStr);
						if (data.Length != 140) { Log.Add("Config:Preset:PickLimitStr len(140)=" + data.Length); return; }
						BinData = Functions.Update(BinData, data, 175);
					}
				}
				// (16)  лимит для RMS
				string rmsLimitStr;
				/// <summary>
				/// Same pattern for the last 16 bytes, at offset 315.
				/// </summary>
				public string RMSLimitStr
				{
					get { return Functions.BytesToIntelHex(Functions.Cut(BinData, 315, 16)); }
					set
					{
						rmsLimitStr = value;
						byte[] data = Functions.IntelHexToBytes(rmsLimitStr);
						if (data.Length != 16) { Log.Add("Config:Preset:RMSLimitStr len(16)=" + data.Length); return; }
						BinData = Functions.Update(BinData, data, 315);
					}
				}
				#endregion PresetPart properties
			}
		}

		private enum Sections { None, Amp, Channel, Eq, Band, Preset }

		/// <summary>
		/// Root object that XmlSerializer reads and writes. CinemaMode is text here and is parsed
		/// with bool.TryParse on load, so text that does not parse gives false. Type and Version
		/// are written but LoadFromXML does not read them back.
		/// </summary>
		public class DataClass
		{
			public string CinemaMode;
			public string AudioSystem;
			public string Coment;
			public string Type = "Configuration";
			public int Version = 1;
			public List<AMP> AMPlist = new List<AMP>();
		}

		public delegate void LoadProgressDelegate(int percents);

		/// <summary>
		/// Raised by the walker after each element with (n / NodeCount) * 100 truncated to int.
		/// </summary>
		public event LoadProgressDelegate LoadProgress;

		public delegate void LoadedDelegate();

		/// <summary>
		/// Raised after LoadFromFile and after a successful LoadFromFileHandle.
		/// </summary>
		public event LoadedDelegate Loaded;

		/// <summary>
		/// Also stores the path in FileName, which LoadFromFileHandle reads; this is the only place
		/// in the class that sets FileName.
		/// </summary>
		public void LoadFromFile(string filename)
		{
			FileName = filename;
			LoadFromXML();
			Loaded?.Invoke();
		}

		/// <summary>
		/// Exceptions from opening or deserializing reach LoadFromFile's caller, and Loaded is not
		/// raised then. The AMPlist object is kept and its contents replaced; Version and the tree
		/// are left alone.
		/// </summary>
		private void LoadFromXML()
		{
			XmlSerializer serializer = new XmlSerializer(typeof(DataClass));
			DataClass data;
			using (FileStream fs = new FileStream(FileName, FileMode.OpenOrCreate))
			{
				data = (DataClass)serializer.Deserialize(fs);
				// On text that does not parse, TryParse sets CinemaMode to false.
				bool.TryParse(data.CinemaMode, out CinemaMode);
				AudioSystem = data.AudioSystem;
				Coment = data.Coment;
				AMPlist.Clear();
				AMPlist.AddRange(data.AMPlist);
			}
		}

		/// <summary>
		/// Reads the file named by FileName. If loading the XML fails, it shows the error and
		/// returns with AMPlist unchanged and without raising Loaded. Otherwise AMPlist becomes a
		/// new list object, so references to the old list elsewhere do not see the loaded amps.
		/// </summary>
		public void LoadFromFileHandle()
		{
			// Сохраняет состояние конфигурации из файла в переменную формата Configuration

			Log.Add("Load config data from file " + FileName);
			XmlDocument doc = new XmlDocument();
			try
			{
				// Load the document 
				doc.Load(FileName);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Can't read XML file " + FileName + " " + ex.Message);
				return;
			}

			AMPlist = new List<AMP>();
			section = Sections.None;
			var documentElement = doc.DocumentElement;
			n = 0;

			ignored.Clear();
			Log.Add("XML configuration Load begin");
			NodeCount = 1;
			if (LogLoad) { Log.Add("Node count = " + NodeCount); }
			// The walk starts at the document root, normally SYSTEM, whose case clears AMPlist and
			// resets the amp counter.
			ReadXMLelementV1(documentElement);
			Log.Add("XML configuration rows read: " + n);
			Log.Add("XML configuration rows ignored: " + ignored.Count);
			foreach (var s in ignored) { Log.Add(s); }
			Log.Add("XML configuration Load end");
			Loaded?.Invoke();
		}

		/// <summary>
		/// Counts the node plus all its descendants recursively. Each child is cast to XmlElement,
		/// so a text or comment child throws, the empty catch ends that level, and the count so far
		/// is returned.
		/// </summary>
		private int ChildCount(XmlElement node)
		{
			// Подсчитывает число дочерних нодов
			int count = 1;
			try
			{
				foreach (XmlElement child in node.ChildNodes) { count += ChildCount(child); }
			}
			catch { }
			return count;
		}

		/// <summary>
		/// Handles one element by its name, then recurses into its element children in document
		/// order, so a parent creates its record before its children fill it. For example SYSTEM,
		/// AMP (Id 0), MODEL, CH (channel 0), UEQ, BAND (band 0), TYPE, FREQ, GAIN, QUAL fills amp
		/// 0, channel 0, band 0.
		/// </summary>
		private void ReadXMLelementV1(XmlElement item)
		{
			n++;
			if (LogLoad) { Log.Add("item " + n + " LocalName=" + item.LocalName + " type = " + item.FirstChild.NodeType); }
			if (LogLoad) { Log.Add(item.LocalName + item.InnerText); }
			switch (item.LocalName)
			{
				case "VERSION":
					// Text that does not parse leaves Version at 0.
					int.TryParse(item.InnerText, out Version);
					break;

				case "CINEMAMODE":
					bool.TryParse(item.InnerText, out CinemaMode);
					break;

				case "INPUT":
					// Needs a current channel; SaveXML_Old writes INPUT inside CH only for amps
					// with cinema mode off.
					int.TryParse(item.InnerText, out channel.Input);
					break;

				case "AUDIOSYSTEM":
					AudioSystem = item.InnerText;
					break;

				case "SYSTEM":
					AMPlist.Clear();
					ResetAmpId();
					break;

				case "COMENT":
					Coment = item.InnerText;
					break;

				// The amp Id comes from its position in the file; the ID element under AMP falls
				// through to the section switch and is not used.
				case "AMP":
					AmpId++;
					ResetChannelId();
					amp = new AMP();
					amp.Id = AmpId;
					AMPlist.Add(amp);
					section = Sections.Amp;
					break;

				case "MODEL":
					if (LogLoad) { Log.Add("MODEL=" + item.InnerText); }
					// Enum.Parse throws on text that names no model; the AMP's child loop catches
					// it and the amp keeps its default model.
					amp.AmpModel = (AmpModels)Enum.Parse(typeof(AmpModels), item.InnerText);
					break;

				case "ALIAS":
					if (LogLoad) { Log.Add("ALIAS=" + item.InnerText); }
					amp.Alias = item.InnerText;
					break;

				case "HW":
					if (LogLoad) { Log.Add(item.LocalName + item.InnerText); }
					int.TryParse(item.InnerText, out amp.Hw);
					break;

				case "FW":
					if (LogLoad) { Log.Add("FW=" + item.InnerText); }
					int.TryParse(item.InnerText, out amp.Fw);
					break;

				// Resets BandId so each channel's bands are numbered from 0.
				case "CH":
					section = Sections.Channel;
					ResetBandId();
					ChannelId++;
					channel = new AMP.Channel();
					channel.Id = ChannelId;
					amp.CL.Add(channel);
					break;

				// The preset's Id comes from its ID child, read while section is Preset.
				case "PRESET":
					preset = new AMP.Preset();
					preset.DataInFile = false; ;
					preset.DataInHex = false;
					amp.PL.Add(preset);
					section = Sections.Preset;
					break;

				case "NAME":
					if (LogLoad) { Log.Add(item.LocalName + item.InnerText); }
					switch (section)
					{
						case Sections.Channel:
							channel.Name = "";
							// Example: "SUBLeft" gives Type "SUB" and Name "Left", and "LF" gives
							// Type "LF" and an empty Name.
							if (item.InnerText.Length <= 3)
							{
								channel.Type = item.InnerText.Substring(0, item.InnerText.Length);
							}
							else
							{
								channel.Type = item.InnerText.Substring(0, 3);
								channel.Name = item.InnerText.Substring(3);
							}
							break;

						case Sections.Preset:
							// Goes through the Name setter, so a long name is cut to 10 UTF-8
							// bytes inside BinData.
							preset.Name = item.InnerText;
							break;

						default:
							break;
					}
					break;

				case "PRESETNAME":
					if (LogLoad) { Log.Add(item.LocalName + item.InnerText); }
					channel.PresetName = item.InnerText;
					break;

				// Gain is stored offset by 128 in half steps: Gn 134 gives G 3, and Gn 121 gives G
				// -3.5. It writes into the current band, so it is only meaningful inside BAND.
				case "GAIN":
					if (LogLoad) { Log.Add(item.LocalName + item.InnerText); }
					int.TryParse(item.InnerText, out band.Gn);
					band.G = (float)(band.Gn - 128) / (float)2;
					break;

				case "INPUTGAIN":
					float.TryParse(item.InnerText, out channel.InGain);
					break;

				case "GROUPGAIN":
					float.TryParse(item.InnerText, out channel.GrGain);
					break;

				// Under a channel the text is a decimal millisecond count; under a preset it is
				// the encoded 4-byte delay passed to DelayStr.
				case "DELAY":

					if (LogLoad) { Log.Add("DELAY=" + item.InnerText); }
					switch (section)
					{
						case Sections.Channel:
							channel.DelayMsStr = item.InnerText;
							int.TryParse(item.InnerText, out channel.DelayMs);
							break;

						case Sections.Preset:
							preset.DelayStr = item.InnerText;
							break;

						default:
							break;
					}
					break;

				// Gives the channel a fresh band list before its BAND elements arrive.
				case "UEQ":
					channel.EqBands = new List<AMP.Band>();
					break;

				case "PRESETID":
					if (LogLoad) { Log.Add("PRESETID=" + item.InnerText); }
					int.TryParse(item.InnerText, out channel.PresetId);
					break;

				case "BAND":
					section = Sections.Band;
					BandId++;
					band = new AMP.Band();
					band.Id = BandId;
					channel.EqBands.Add(band);
					break;

				// The byte encodes on/off as its sign around 128 and the type as its distance from
				// 128: 131 gives On true and 3, 125 gives On false and 3, and 128 gives On false
				// and 0. The distance is passed to Equalizer.ByteToType.
				case "TYPE":
					if (LogLoad) { Log.Add("TYPE=" + item.InnerText); }
					byte.TryParse(item.InnerText, out band.TypeRaw);
					band.On = (band.TypeRaw - 128) > 0 ? true : false;
					band.Type = Equalizer.ByteToType((byte)Math.Abs(band.TypeRaw - 128));
					break;

				case "FREQ":
					if (LogLoad) { Log.Add("FREQ=" + item.InnerText); }
					int.TryParse(item.InnerText, out band.Fn);
					// F is derived from the stored index by Equalizer.Frequency.
					band.F = Equalizer.Frequency(band.Fn);
					break;

				case "QUAL":
					if (LogLoad) { Log.Add("QUAL=" + item.InnerText); }
					int.TryParse(item.InnerText, out band.Qn);
					// Uses band.Type and amp.Fw, so TYPE and FW must come before QUAL; SaveXML_Old
					// writes FW before any CH and TYPE before QUAL.
					band.Q = Equalizer.Quality(band.Qn, band.Type, amp.Fw);
					break;

				case "SEQ":
					// Массив sequences чтобы их получить надо перевести в hex формат
					preset.SEQStr = item.InnerText;
					preset.DataInHex = true;
					break;

				case "PICKLIMIT":
					//    140 байт хранят PickLimit
					preset.PickLimitStr = item.InnerText;
					break;

				case "RMSLIMIT":
					// лимит для RMS
					preset.RMSLimitStr = item.InnerText;
					break;

				// Only preset ids are read; amp, channel and band ids come from the running
				// counters.
				case "ID":
					if (LogLoad) { Log.Add("ID=" + item.InnerText); }
					switch (section)
					{
						case Sections.Preset:
							int.TryParse(item.InnerText, out preset.Id);
							break;
						default:
							break;
					}
					break;

				// Elements with no case, including ID outside a preset, are recorded in ignored.
				default:
					ignored.Add(n + " " + item.LocalName);
					break;
			}
			// Each child runs in its own try, so an exception in one child's subtree drops the
			// rest of that subtree and the walk goes on with the next sibling. Text nodes fail the
			// type check and are skipped.
			try
			{
				foreach (var child in item.ChildNodes)
				{
					try
					{
						if (LogLoad) { Log.Add("child (" + child.GetType() + ")"); }
						if (child.GetType() == typeof(XmlElement))
						{
							ReadXMLelementV1((XmlElement)child);
						}
					}
					catch { if (LogLoad) { Log.Add("Read XML: ReadXMLelementV1 " + n); } }
				}
			}
			catch { if (LogLoad) { Log.Add("Read XML:error foreach " + n); } }

			LoadProgress?.Invoke((int)((float)n / (float)NodeCount * 100F));
		}

		/// <summary>
		/// Compares AMPlist with TCPnet.DeviceList. For each device channel it builds the preset
		/// name the configuration expects and, if the device lacks it, offers to load it from files
		/// into slot 48 + channel (channel 2 gives slot 50). It returns false at once when the user
		/// declines.
		/// </summary>
		public bool CheckConfigData()
		{
			// Проверка данных конфигурации
			List<string> errorList = new List<string>();
			string error = "";
			string es = "Load configuration error. ";
			// A count mismatch is recorded, and the checks below still run.
			if (AMPlist.Count != TCPnet.DeviceList.Count)
			{
				error = "Group amplifier count " + TCPnet.DeviceList.Count + " , Configuration amplifier count " + AMPlist.Count;
				errorList.Add(es + error);
			}
			for (int i = 0; i < AMPlist.Count; i++)
			{
				var amp = AMPlist[i];
				if (!TCPnet.DeviceList.ContainsKey(amp.Id))
				{
					error = "Group have no amplifier with ID " + amp.Id;
					errorList.Add(es + error);
				}
				else
				{
					// The device is taken by list position i; the Id comparison below records when
					// that device's Id differs from the configured amp Id.
					var dev = TCPnet.DeviceList[i];
					if (dev.Id != amp.Id)
					{
						error = "Amplifier ID not equal. Group ID:" + dev.Id + ". Config ID:" + amp.Id;
						errorList.Add(es + error);
					}

					for (int ch = 0; ch < dev.CL.Count; ch++)
					{
						string presName = CreatePresetName(dev, ch);
						Log.Add("Found preset: " + presName);
						if (dev.PresetN(presName) == -1)
						{
							error = "Devise:" + amp.Id + " Channel:" + ch + " Have no required preset (" + presName + " ) ";
							errorList.Add(es + error);
							if (MessageBox.Show(error + "Do you wish to load preset in amplifier", "Device preset error", MessageBoxButtons.YesNo) != DialogResult.Yes) { return false; }
							// FindPresetFiles asks for a folder and returns an empty array when
							// the dialog is cancelled.
							if (!Presets.LoadPresetFromFiles(dev, FindPresetFiles(presName), 48 + ch, ""))
							{
								error = "Error 034. Preset not loaded.";
								Log.Add(error);
								MessageBox.Show(error);
							}
						}

						// на случай когда хранится тип связанный с отсутствием имени
						string type = amp.CL[ch].Type;
						// Pads short types, so "LF" becomes "LF " and the joined NAME splits back
						// at three characters on the next load.
						if (type.Length < 3) { amp.CL[ch].Type = (type + "   ").Substring(0, 3); }
					}
				}
			}
			if (error.Length == 0) { Log.Add("Configuration load with no errors !"); return true; }
			else
			{
				MessageBox.Show("Error list in debug window.", es);
				return false;
			}
		}

		/// <summary>
		/// Uses Presets.Channels[0] as a scratch record, overwriting its model and speaker fields,
		/// and returns the name that record builds. dev.Id must be a valid index into AMPlist.
		/// </summary>
		public string CreatePresetName(TCPnet.Device dev, int cN)
		{
			// Создает имя пресета по данным полученным из девайса
			Presets.Channels[0].AmpModel = dev.Model;

			Presets.Channels[0].Conn.Value = AMPlist[dev.Id].CL[cN].SpConnection;
			Presets.Channels[0].Imp.Value = AMPlist[dev.Id].CL[cN].SpImp;
			Presets.Channels[0].Model.Value = AMPlist[dev.Id].CL[cN].Speaker;
			Presets.Channels[0].Range.Value = AMPlist[dev.Id].CL[cN].SpWAY_Range;

			return Presets.Channels[0].PresetName();
		}

		/// <summary>
		/// Does nothing when no devices are connected. Otherwise it rebuilds AMPlist from the
		/// devices in list order, reading each device's channel selectors first.
		/// </summary>
		public void LoadFromAmps()
		{
			// Сохраняет состояние группы усилителей в переменную формата Configuration

			if (TCPnet.DeviceList.Count == 0) { return; }

			AMPlist.Clear();
			Version = 1;

			if(Cinema.AudioSystem.Read() == null) { AudioSystem = AudioSystemNone; }
			else { AudioSystem = Cinema.AudioSystem.Read().Name; }

			Selectors = "";

			for (int i = 0; i < TCPnet.DeviceList.Count; i++)
			{
				TCPnet.Device dev = TCPnet.DeviceList[i];
				TCPnet.ReadChannelSelector(dev);
				Selectors += "-" + dev.DSelector;
				AMP amp = new AMP();
				// Assigned from each device in turn, so the configuration-level value ends up as
				// the last device's.
				CinemaMode = dev.TData.CinemaMode;
				amp.CinemaMode = CinemaMode;
				amp.Id = dev.Id;
				amp.AmpModel = dev.Model;
				amp.Alias = dev.Alias;
				amp.Hw = dev.Pasport.Hw;
				amp.Fw = dev.Pasport.Fw;
				AMPlist.Add(amp);
				List<int> presIdList = new List<int>();
				int presN = 0;
				for (int ch = 0; ch < dev.CL.Count; ch++)
				{
					var devCh = dev.CL[ch];
					AMP.Channel channel = new AMP.Channel();
					if (!presIdList.Contains(devCh.PresetN))
					{
						presIdList.Add(devCh.PresetN);
					}
					Selectors += devCh.ASelector;

					channel.Id = ch;
					channel.Type = devCh.Type;
					channel.Name = devCh.Name;
					channel.InGain = devCh.InGain.Value;
					channel.GrGain = devCh.GroupGain.Value;
					channel.DelayMs = devCh.Delay.Ms;
					// The name comes from the device's preset name table, indexed by the channel's
					// preset slot.
					channel.PresetName = dev.PresetNames[dev.CL[ch].PresetN];
					if (!CinemaMode) { channel.Input = devCh.TypeN; }
					amp.CL.Add(channel);
					bool found = false;
					// Presets are shared by name within one amp. The first channel with a given
					// name reads the preset image and gets the next Id, which equals its PL index;
					// channels using presets A, B, A get PresetIds 0, 1, 0.
					foreach (var p in amp.PL)
					{
						if (p.Name == channel.PresetName)
						{
							found = true;
							channel.PresetId = p.Id;
						}
					}
					if (!found)
					{
						AMP.Preset preset = new AMP.Preset();
						preset.PresetN = devCh.PresetN;
						// A null read sets the cancel flag and returns, leaving AMPlist with the
						// amps read so far and the current amp partly filled.
						if((preset.BinData = TCPnet.GetPresetData(i, devCh.PresetN)) == null) { Interface.ConnectionCancel = true; return; }
						// The body read here is what Apply writes to an amplifier that lacks this preset.
						preset.DataInHex = true;
						// Set after BinData, so the name bytes in the image are rewritten from the
						// device's name table and cut to 10 bytes.
						preset.Name = dev.PresetNames[devCh.PresetN];
						preset.Id = presN;
						amp.PL.Add(preset);
						channel.PresetId = preset.Id;
						presN++;
					}
					// Копируем настройки Equalizer
					List<Equalizer.Band> list = devCh.EQ.BandList;
					for (int j = 0; j < list.Count; j++)
					{
						var ps = list[j];
						AMP.Band band = new AMP.Band();
						band.Id = j;
						band.TypeN = (int)devCh.EQ.BandList[j].Type;
						band.TypeRaw = (byte)((band.On ? band.TypeN : -band.TypeN) + 128);
						band.On = ps.On;
						band.Type = ps.Type;
						band.Fn = ps.Fn;
						band.F = ps.Freq();
						band.G = ps.G;
						// Inverse of the GAIN rule when reading XML: G 3 gives 134, and G -3.5
						// gives 121.
						band.Gn = (int)(ps.G * 2 + 128);
						band.Qn = ps.Qn;
						// Q is recomputed from Qn with the device's firmware number, as the XML
						// walker does with the file's FW.
						band.Q = Equalizer.Quality(ps.Qn, ps.Type, dev.Pasport.Fw);
						channel.EqBands.Add(band);
					}
				}//channels
			}//amplifiers 
		}//void Func

		/// <summary>
		/// Makes tree the instance's Tree, so Empty, Clear and the redraw after Copy use it too.
		/// </summary>
		public void ShowInTreeview(TreeView tree)
		{
			Tree = tree;
			ShowInTreeview();
		}

		/// <summary>
		/// Builds a root System node, one node per amp, and one per channel with Delay, InGain,
		/// Gain, Preset and an EQ node holding one child per band. Only the first three levels get
		/// a CopyParameters tag, which Copy needs.
		/// </summary>
		public void ShowInTreeview()
		{
			// Показывает содержимое конфигурации в treeViewSets

			Tree.Nodes.Clear();
			Tree.Nodes.Add("System " + (CinemaMode ? "CinemaMode " : "NoCinemaMode ") + AudioSystem);
			var system = Tree.Nodes[0];
			// The system tag carries no amplifier details; the System branch of Copy reads only
			// its Config.
			system.Tag = new CopyParameters(this, NodeTypes.System, 0, AmpModels.DC000, 0, 0);
			for (int Ampi = 0; Ampi < AMPlist.Count; Ampi++)
			{
				AMP amp = AMPlist[Ampi];
				// The label shows the list position as the ID, not amp.Id.
				system.Nodes.Add((Ampi + 1) + "  ID=" + Ampi + "  " + (amp.AmpModel));
				var nodeAmp = system.Nodes[Ampi];//Ампы в группе
				nodeAmp.Tag = new CopyParameters(this, NodeTypes.Amplifier, Ampi, amp.AmpModel, amp.Fw, 0);
				if (amp.Alias != "") { nodeAmp.Text = nodeAmp.Text + " (" + amp.Alias + ")"; }
				for (int i = 0; i < amp.CL.Count; i++)
				{
					AMP.Channel channel = amp.CL[i];
					nodeAmp.Nodes.Add((i + 1) + "  Channel  " + channel.Type + channel.Name);
					System.Windows.Forms.TreeNode nodeCh = nodeAmp.Nodes[i];
					nodeCh.Tag = new CopyParameters(this, NodeTypes.Channel, Ampi, amp.AmpModel, amp.Fw, i);
					nodeCh.Nodes.Add("Delay " + amp.CL[i].DelayMs + " ms");
					nodeCh.Nodes.Add("InGain " + amp.CL[i].InGain.ToString("f2"));
					// Shown gain is InGain minus GrGain: 2.00 and 5.00 show -3.00.
					nodeCh.Nodes.Add("Gain " + (amp.CL[i].InGain - amp.CL[i].GrGain).ToString("f2"));
					// When a channel has no preset name, it is taken from the PL entry whose Id
					// matches PresetId and stored back into the channel.
					if (amp.CL[i].PresetName == null || amp.CL[i].PresetName == "")
					{
						foreach (var p in amp.PL)
						{
							if (p.Id == amp.CL[i].PresetId)
							{
								amp.CL[i].PresetName = p.Name;
							}
						}
					}
					nodeCh.Nodes.Add("Preset  " + amp.CL[i].PresetName);
					nodeCh.Nodes.Add("Eqaliser");
					var nodeEq = nodeCh.LastNode;
					List<AMP.Band> list = channel.EqBands;
					for (int j = 0; j < list.Count; j++)
					{
						AMP.Band band = list[j];
						nodeEq.Nodes.Add((j + 1) + " Band  " + (band.On ? "On  " : "Off  ") + band.Type + "  " + band.F + " Hz  G=" + band.G + "  Q=" + band.Q);
					}
				}
			}
			system.Expand();
		}

		/// <summary>
		/// Writes AMPlist[k] to DeviceList[k] by position. An amp whose firmware or model differs
		/// from its device is skipped. For the others it writes the alias, then for each channel
		/// the delay, gains, type and name, the input selector when cinema mode is off, the preset
		/// and the EQ bands.
		/// </summary>
		public ExitStatus Apply(Progress.StageDelegate stageDelegate)
		{
			// Записывает конфигурацию в усилители группы
			stageDelegate(1);
			// The first progress stage is reported before the device count is checked.
			if (TCPnet.DeviceList.Count == 0) { return ExitStatus.ParametersError; }

			if ((TCPnet.DeviceList.Count != AMPlist.Count) &&
				(MessageBox.Show("Amplifiers quantity does not match to configuration. Continue ?", "Warning", MessageBoxButtons.YesNo) == DialogResult.No))
			{
				return ExitStatus.CancelByUser;
			}
			Interface.CinemaMode = CinemaMode;
			// Cinema mode is set on the interface and across the devices before any amp is
			// written; the audio system is set only in cinema mode.
			TCPnet.MakroCinemaMode(CinemaMode);

			if (CinemaMode)
			{
				Cinema.AudioSystem.Set(AudioSystem);
			}

			// i is the amp count. The loop stops with NothingToDo at the first position that has
			// no device, and CheckEQ does not run then.
			for (int i = AMPlist.Count, ii = 0; ii < i; ii++)
			{ // Распределяем компоненты по усилителям
				if(!TCPnet.DeviceList.ContainsKey(ii))
				{
					Log.Add("No more device to apply amplifier parameters.");
					return ExitStatus.NothingToDo;
				}
				AMP amp = AMPlist[ii];
				TCPnet.Device dev = TCPnet.DeviceList[ii];
				dev.CinemaMode = CinemaMode;
				// CompatibleFW shows a message on a mismatch, so each skipped amp raises a dialog.
				if(!CompatibleFW(dev.Pasport.Fw, amp.Fw))
				{
					Log.Add("Apply Dev.FW=" + dev.Pasport.Fw + " Cfg.FW=" + amp.Fw);
					continue;
				}
				if (dev.Model != amp.AmpModel)
				{
					Log.Add("Apply Dev.Model=" + dev.Model + " amp.AmpModel=" + amp.AmpModel);
					continue;
				}
				Interface.Test = dev.Alias;
				Log.Add("1  dev.Alias=" + dev.Alias);

				// Записываем Alias
				dev.Alias = amp.Alias;
				TCPnet.WriteAlias(dev);

				Log.Add("2  dev.Alias=" + dev.Alias);

				int cL = amp.CL.Count;
				for (int j = 0; j < cL; j++)
				{
					// Progress counts channel steps across all amps: with 2 amps of 4 channels,
					// amp 1 channel 0 is step 1 * 4 + 0 + 1 = 5 of 8.
					stageDelegate(Functions.Percent(ii * cL + j + 1, i * cL));
					// Configured channels beyond the device's channel count are skipped.
					if (dev.CL.Count >= j + 1)
					{
						AMP.Channel c = amp.CL[j];
						TCPnet.Device.Channel ch = dev.CL[j];
						ch.AmpName = dev.Alias;
						ch.Delay.Ms = c.DelayMs;
						ch.GroupGain.Value = c.GrGain;
						ch.InGain.Value = c.InGain;
						ch.Type = c.Type;
						ch.Name = c.Name;
						TCPnet.WriteChTypeName(dev.CL[j]);
						if (!CinemaMode)
						{
							ch.Input = c.Input;
							TCPnet.WriteChannelSelectors(ch);
						}
						// Записываем Sequences
						AMP.Preset p = amp.PL[c.PresetId];
						if (p.DataInHex)
						{
							// The device's presets are matched by name: a missing one is written
							// to a free slot, and an existing one is reused.
							if (!dev.PresetNames.Contains(p.Name))
							{
								int freePresetN = Presets.PresetFreeN(dev);
								// PresetFreeN gives -1 when every cell is in use; nothing is written then.
								if (freePresetN == -1) { LogShow("Error. No free preset cell in amplifier " + dev.Id + " for preset " + p.Name); return ExitStatus.WriteError; }
								TCPnet.WritePresetToDevice(dev, p.BinData, freePresetN, p.Name);
								ch.PresetN = freePresetN;
							}
							else
							{
								ch.PresetN = dev.PresetN(p.Name);
							}
							// The channel's slot is written in both cases.
							TCPnet.WriteChPresetN(dev, ch.PresetN, j);

						}
						// File-based presets go to the slot in PresetN, and no channel-slot write
						// follows on this path.
						if (p.DataInFile)
						{

							var presetFile = Presets.FindPresetFile(p.Name);
							Presets.LoadPresetFromFile(dev, presetFile, p.PresetN, p.Name, false);
							ch.PresetN = p.PresetN;
						}

						// Записываем band данные
						
						for (int k = 0; k < c.EqBands.Count; k++)
						{
							AMP.Band ws = c.EqBands[k];
							Equalizer.Band hs = ch.EQ.BandList[k];
							hs.Type = ws.Type;
							hs.Fn = ws.Fn;
							hs.G = ws.G;
							hs.Qn = ws.Qn;
							hs.On = ws.On;
						}
						// The EQ is updated and saved once, after all bands are set.
						ch.EQ.Update();
						dev.SaveEQ(j);
					}
				}
				Log.Add("3  dev.Alias=" + dev.Alias);
				TCPnet.DeviceList[ii] = dev;
			}//AMPdevice
			// Runs over every device after all amps are written, so channels of one type end with
			// the same EQ.
			CheckEQ();
			return ExitStatus.Ok;
		}

		/// <summary>
		/// The first channel of each type that is seen sets the EQ data and input gain for that
		/// type. Every later channel of the same type receives them. EQparamList starts empty on
		/// each call, so types recorded in earlier runs do not override this one.
		/// </summary>
		public void CheckEQ()
		{
			// Унификация EQ типов каналов.
			EQparamList.Clear();
			foreach (var dev in TCPnet.DeviceList.Values)
			{
				foreach (var chan in dev.CL)
				{
					// Example: with channels of types SUB, SUB and LF in that order, the second
					// SUB gets the first SUB's EQ data and input gain, and LF keeps its own.
					if (EQparamList.ContainsKey(chan.Type)) { chan.EQ.Data(EQparamList[chan.Type].EQdata); chan.InGain.Value = EQparamList[chan.Type].InGain; }
					else { EQparamList.Add(chan.Type, new EQparam(chan.EQ.Data(), chan.InGain.Value)); }
				}
			}
		}

		#region CopyPart
		/// <summary>
		/// This looks only at the first root node. Clear keeps a "System" root; a tree without one,
		/// as a new configuration has before it is shown, is empty too.
		/// </summary>
		public bool Empty()
		{
			// Функция вычисления пустоты конфигурации

			return Tree.Nodes.Count == 0 || Tree.Nodes[0].Nodes.Count == 0;
		}

		/// <summary>
		/// Tag for a tree node. AmpId and ChId are positions in Config.AMPlist and the amp's
		/// channel list; model and firmware are copied when the tree is built.
		/// </summary>
		public class CopyParameters
		{
			public Configuration Config;
			public NodeTypes NodeType;
			public int AmpId;
			public AmpModels AmpModel;
			public int AmpFw;
			public int ChId;

			public CopyParameters(Configuration config, NodeTypes nodeType,
				int ampId, AmpModels ampModel, int ampFw, int chId)
			{
				Config = config;
				NodeType = nodeType;
				AmpId = ampId;
				AmpModel = ampModel;
				AmpFw = ampFw;
				ChId = chId;
			}
		}

		/// <summary>
		/// Both nodes must be tagged by ShowInTreeview and sit at the same tree level. The source
		/// node's type picks what is copied, source and target may belong to different
		/// Configuration objects, and the target tree is redrawn at the end.
		/// </summary>
		public ExitStatus Copy(TreeNode source, TreeNode target)
		{
			if (source == null) { return ExitStatus.ParametersError; }
			if (target == null) { return ExitStatus.ParametersError; }
			if (source.Level != target.Level) { Log.Add("Copy source.Level=" + source.Level + " target.Level=" + target.Level); return ExitStatus.ParametersError; }
			Log.Add("Config : TryToCopy " + source.Text + " to " + target.Text);
			if (source.Level != target.Level) { return ExitStatus.DifferentLevel; }

			Log.Add("Config : Copying " + source.Text + " to " + target.Text);
			// A node without a tag, such as the root made by Clear or a Delay leaf, gives null
			// here, and the member access below then throws.
			var sourceParams = (CopyParameters)source.Tag;
			var targetParams = (CopyParameters)target.Tag;
			AMP Samp;
			AMP Tamp;
			switch (sourceParams.NodeType)
			{
				// Copies one channel: the models must match, the target channel is replaced by a
				// clone of the source channel, and the source channel's preset is appended to the
				// target amp.
				case NodeTypes.Channel:
					Log.Add("Copy NodeType = Channel");
					Samp = sourceParams.Config.AMPlist[sourceParams.AmpId];
					AmpModels Ssample = Samp.AmpModel; // Исходная модель усилителя
					var SpresetId = Samp.CL[sourceParams.ChId].PresetId;
					int NFW = Samp.Fw;
					Tamp = targetParams.Config.AMPlist[targetParams.AmpId];
					var Tsample = Tamp.AmpModel; // Возмодная модель усилителя
					var TpresetId = Tamp.CL[targetParams.ChId].PresetId;
					int CFW = Tamp.Fw;
					if (Tsample != Ssample) { LogShow("Error. Incompatible amplifiers model."); return ExitStatus.DifferentModel; }
					// The target gets its own copy of the channel, so pointing it at its new preset
					// below leaves the source channel's PresetId as it was.
					Tamp.CL[targetParams.ChId] = Samp.CL[sourceParams.ChId].Clone();
					// The copied preset is appended to the target, and the channel is pointed at
					// its new index. Its PickLimit is converted there, leaving the target's
					// earlier preset as it was.
					Tamp.PL.Add(PresetClone(Samp.PL[Samp.CL[sourceParams.ChId].PresetId], Samp.Fw, Tamp.Fw, Samp.AmpModel));
					Tamp.CL[targetParams.ChId].PresetId = Tamp.PL.Count() - 1;
					if (CFW != NFW)
					{
						Tamp.PL[Tamp.CL[targetParams.ChId].PresetId].PickLimitStr = Presets.PickLimitConverter(Samp.PL[SpresetId].PickLimitStr, NFW, CFW, Ssample);
					}
					break;

				// ChId is 0 on amplifier tags, so these lookups read channel 0 and need both amps
				// to have at least one channel.
				case NodeTypes.Amplifier:
					Log.Add("Copy NodeType = Amplifier");
					Samp = sourceParams.Config.AMPlist[sourceParams.AmpId];
					Ssample = Samp.AmpModel;// Модель исходного усилителя
					SpresetId = Samp.CL[sourceParams.ChId].PresetId;
					NFW = Samp.Fw;
					Tamp = targetParams.Config.AMPlist[targetParams.AmpId];
					Tsample = Tamp.AmpModel; // Модель назначения
					TpresetId = Tamp.CL[targetParams.ChId].PresetId;
					CFW = Tamp.Fw;
					if (Tsample != Ssample) { LogShow("Error. Incompatible amplifiers model."); return ExitStatus.DifferentModel; }
					CopyAmp(Samp, Tamp); targetParams.Config.ShowInTreeview();
					break;

				// Mode and audio system are copied first, so they change even if a model check
				// below returns DifferentModel.
				case NodeTypes.System:
					Log.Add("Copy NodeType = System");
					Configuration Tcfg = targetParams.Config;
					Configuration Scfg = sourceParams.Config;
					Tcfg.CinemaMode = Scfg.CinemaMode;
					Tcfg.AudioSystem = Scfg.AudioSystem;
					if (Tcfg.CanReplace)
					{ // Усилители целевой конфигурации заменяются исходными
						// The rebuilt amps carry only identity fields; their channels and presets
						// are filled by CopyAmp in the loop below.
						Tcfg.AMPlist.Clear();
						for (int i = 0; i < Scfg.AMPlist.Count; i++)
						{
							AMP newAmp = new AMP();
							newAmp.Alias = Scfg.AMPlist[i].Alias;
							newAmp.AmpModel = Scfg.AMPlist[i].AmpModel;
							newAmp.Fw = Scfg.AMPlist[i].Fw;
							newAmp.Hw = Scfg.AMPlist[i].Hw;
							newAmp.Id = Scfg.AMPlist[i].Id;
							Tcfg.AMPlist.Add(newAmp);
						}
					}
					else
					{
						// Every position present in both lists must have the same model, and any
						// mismatch returns before anything is copied.
						for (int i = 0; i < Math.Min(Scfg.AMPlist.Count, Tcfg.AMPlist.Count); i++)
						{
							Tamp = Tcfg.AMPlist[i];
							Samp = Scfg.AMPlist[i];
							if (Tamp.AmpModel != Samp.AmpModel) { LogShow("Error. Incompatible amplifiers model."); return ExitStatus.DifferentModel; }
						}
					}

					// Only positions present in both lists are copied; extra amps on the longer
					// side stay as they were.
					for (int i = 0; i < Math.Min(Scfg.AMPlist.Count, Tcfg.AMPlist.Count); i++)
					{ // Копирование конфигурации
						Tamp = Tcfg.AMPlist[i];
						Samp = Scfg.AMPlist[i];
						CopyAmp(Samp, Tamp);
					}
					Tcfg.ShowInTreeview();
					break;
			}
			Log.Add("Config : source:" + source.Text + " , target:" + target.Text);
			targetParams.Config.ShowInTreeview();
			return ExitStatus.Ok;
		}

		/// <summary>
		/// Replaces the target's alias, channel list and preset list, and keeps its Id, model, Hw
		/// and Fw. Each preset is rebuilt for the target's firmware.
		/// </summary>
		private void CopyAmp(AMP Samp, AMP Tamp)
		{
			if (Tamp.AmpModel != Samp.AmpModel) { LogShow("Error. Incompatible amplifiers model."); return; }
			Tamp.Alias = Samp.Alias;
			// Each channel is copied, so a later copy onto one side leaves the other as it was.
			Tamp.CL = Samp.CL.Select(c => c.Clone()).ToList();
			Tamp.PL = new List<AMP.Preset>();
			foreach (var p in Samp.PL)
			{
				Tamp.PL.Add(PresetClone(p, Samp.Fw, Tamp.Fw, Samp.AmpModel));
			}
		}

		/// <summary>
		/// Rebuilds the image through the property setters, so the name is cut to 10 bytes again
		/// and each slice is copied as text. Id and PresetN are kept, so channel PresetIds still
		/// refer to the same preset, and PickLimit is converted when the two firmware numbers
		/// differ.
		/// </summary>
		private AMP.Preset PresetClone(AMP.Preset Spreset, int Sfw, int Tfw, AmpModels ampModel)
		{
			AMP.Preset Tpreset = new AMP.Preset();
			Tpreset.Id = Spreset.Id;
			Tpreset.Name = Spreset.Name;
			Tpreset.PresetN = Spreset.PresetN;
			Tpreset.RMSLimitStr = Spreset.RMSLimitStr;
			Tpreset.SEQStr = Spreset.SEQStr;
			Tpreset.DelayStr = Spreset.DelayStr;
			Tpreset.DataInFile = Spreset.DataInFile;
			Tpreset.DataInHex = Spreset.DataInHex;
			if (Sfw == Tfw)
			{
				Tpreset.PickLimitStr = Spreset.PickLimitStr;
			}
			else
			{
				Tpreset.PickLimitStr = Presets.PickLimitConverter(Spreset.PickLimitStr, Sfw, Tfw, ampModel);
			}
			return Tpreset;
		}
		#endregion CopyPart

		/// <summary>
		/// Only an exact match counts as compatible; on a mismatch both numbers are logged and
		/// shown in a message box.
		/// </summary>
		public bool CompatibleFW(int targetFW, int sourceFW)
		{
			if (targetFW == sourceFW) { return true; }
			LogShow("Incompatible versions: " + targetFW + " " + sourceFW);
			return false;
		}

		/// <summary>
		/// Asks for a folder and lists every file under it. A file matches when its filtered name,
		/// cut before the first "DC", equals the filtered preset name: a filtered file name
		/// "XYZDC20" has the key "XYZ".
		/// </summary>
		private string[] FindPresetFiles(string preset)
		{
			Log.Add("LoadPresetInAmp");
			List<string> result = new List<string>();
			FolderBrowserDialog fbd = new FolderBrowserDialog();
			fbd.Description = "Select folder with preset " + preset;
			if (fbd.ShowDialog() != DialogResult.OK) { return result.ToArray(); }

			string[] files = Directory.GetFiles(fbd.SelectedPath, "*.*", SearchOption.AllDirectories);

			Dictionary<string, string> presetNames = new Dictionary<string, string>();
			for (int i = 0; i < files.Count(); i++)
			{
				var p = Path.GetFileNameWithoutExtension(files[i]);
				p = Functions.StrFiltr(p);
				if(p.Contains("DC"))
				{
					p = p.Substring(0, p.IndexOf("DC"));
					// Keyed by full path, so two files with the same key both stay in the
					// dictionary.
					presetNames.Add(files[i], p);
				}
			}
			preset = Functions.StrFiltr(preset);
			if (presetNames.ContainsValue(preset))
			{
				foreach (var i in presetNames)
				{
					if (i.Value == preset)
					{
						result.Add(i.Key);
					}
				}
				Log.AddRange(result.ToArray());
				MessageBox.Show("Ok " + result.Count);
			}
			else
			{
				if (MessageBox.Show("This folder not contain preset", "Error", MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					// Answering yes opens the folder dialog again; answering no returns an empty
					// array.
					return FindPresetFiles(preset);
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Nothing is written when the dialog is cancelled.
		/// </summary>
		public void Save()
		{
			SaveFileDialog fd = new SaveFileDialog();
			fd.Title = "Save configuration";
			fd.Filter = "Config files (*.cfg)|*.cfg|All files (*.*)|*.*";
			if (fd.ShowDialog() == DialogResult.OK)
			{
				Log.Add("Save configuration data to file " + FileName);
				SaveXML_Old(fd.FileName);
				SaveXML(fd.FileName);
			}
		}

		/// <summary>
		/// Serializes the current AMP objects inside a new DataClass, with Type and Version at
		/// their DataClass defaults.
		/// </summary>
		private void SaveXML(string fileName)
		{
			DataClass data = new DataClass();
			data.CinemaMode = CinemaMode.ToString();
			data.AudioSystem = AudioSystem;
			data.Coment = Coment;
			data.AMPlist.Clear();
			data.AMPlist.AddRange(AMPlist);

			XmlSerializer serializer = new XmlSerializer(typeof(DataClass));
			// FileMode.Create truncates an existing file before writing.
			using (FileStream fs = new FileStream(fileName, FileMode.Create))
			{
				serializer.Serialize(fs, data);
			}
		}

		/// <summary>
		/// Writes the element layout that ReadXMLelementV1 reads: SYSTEM holding VERSION,
		/// CINEMAMODE, AUDIOSYSTEM, COMENT, then each AMP with ID, MODEL, ALIAS, HW, FW, its CH
		/// elements and then its PRESET elements.
		/// </summary>
		private void SaveXML_Old(string fileName)
		{
			// Сохраняет состояние конфигурации из переменной формата Config в файл

			XmlDocument doc = new XmlDocument();

			XmlDeclaration xmlDeclaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);
			doc.AppendChild(xmlDeclaration);

			XmlElement SYSTEM = doc.CreateElement("SYSTEM");
			doc.AppendChild(SYSTEM);

			// Записывает версию конфигурации
			XmlElement ver = doc.CreateElement("VERSION");
			ver.InnerText = "1";
			SYSTEM.AppendChild(ver);

			XmlElement data;

			// Записывает признак работы в режиме CinemaMode
			data = doc.CreateElement("CINEMAMODE");
			data.InnerText = CinemaMode.ToString();
			SYSTEM.AppendChild(data);

			// Записывает признак аудио системы
			XmlElement audio = doc.CreateElement("AUDIOSYSTEM");
			audio.InnerText = AudioSystem;
			SYSTEM.AppendChild(audio);

			// Записывает комментарий
			XmlElement comment = doc.CreateElement("COMENT");
			comment.InnerText = Coment;
			SYSTEM.AppendChild(comment);

			// Записывает усилители
			foreach (var amp in AMPlist)
			{
				var elemAmp = doc.CreateElement("AMP"); // Составной элемент AMP
				SYSTEM.AppendChild(elemAmp);
				// Written for reference, but the walker takes amp ids from position.
				data = doc.CreateElement("ID");
				data.InnerText = amp.Id.ToString();
				elemAmp.AppendChild(data);
				data = doc.CreateElement("MODEL");
				data.InnerText = amp.AmpModel.ToString();
				elemAmp.AppendChild(data);
				data = doc.CreateElement("ALIAS");
				data.InnerText = amp.Alias;
				elemAmp.AppendChild(data);
				data = doc.CreateElement("HW");
				data.InnerText = amp.Hw.ToString();
				elemAmp.AppendChild(data);
				data = doc.CreateElement("FW");
				data.InnerText = amp.Fw.ToString();
				elemAmp.AppendChild(data);
				// Записывает каналы
				foreach (var c in amp.CL)
				{
					var elemChannel = doc.CreateElement("CH"); // Составной элемент Channel
					elemAmp.AppendChild(elemChannel);
					data = doc.CreateElement("ID");
					data.InnerText = c.Id.ToString();
					elemChannel.AppendChild(data);
					data = doc.CreateElement("NAME");
					// Type and Name joined, so "SUB" and "Left" give "SUBLeft".
					data.InnerText = c.Type + c.Name;
					elemChannel.AppendChild(data);
					data = doc.CreateElement("PRESETID");
					data.InnerText = c.PresetId.ToString();
					elemChannel.AppendChild(data);
					data = doc.CreateElement("INPUTGAIN");
					data.InnerText = c.InGain.ToString("f2");
					elemChannel.AppendChild(data);
					data = doc.CreateElement("GROUPGAIN");
					data.InnerText = c.GrGain.ToString("f2");
					elemChannel.AppendChild(data);
					data = doc.CreateElement("DELAY");
					data.InnerText = c.DelayMs.ToString();
					elemChannel.AppendChild(data);
					// Uses each amp's own cinema flag, not the configuration-level one.
					if (!amp.CinemaMode)
					{
						data = doc.CreateElement("INPUT");
						data.InnerText = c.Input.ToString();
						elemChannel.AppendChild(data);
					}

					// Записывает BAND данные
					var elemUeq = doc.CreateElement("UEQ");
					elemChannel.AppendChild(elemUeq);
					foreach (AMP.Band band in c.EqBands)
					{
						var elemBand = doc.CreateElement("BAND");
						elemUeq.AppendChild(elemBand);
						data = doc.CreateElement("ID");
						data.InnerText = band.Id.ToString();
						elemBand.AppendChild(data);
						data = doc.CreateElement("TYPE");
						// Same encoding the walker reads: type 3 on gives 131, and type 3 off
						// gives 125.
						data.InnerText = (((int)band.Type * (band.On ? 1 : -1)) + 128).ToString();
						elemBand.AppendChild(data);
						data = doc.CreateElement("FREQ");
						data.InnerText = band.Fn.ToString();
						elemBand.AppendChild(data);
						data = doc.CreateElement("GAIN");
						// The raw Gn is written, not G.
						data.InnerText = band.Gn.ToString();
						elemBand.AppendChild(data);
						data = doc.CreateElement("QUAL");
						data.InnerText = band.Qn.ToString();
						elemBand.AppendChild(data);
					}
				}
				// Записывает Presets
				foreach (AMP.Preset preset in amp.PL)
				{
					var elemPreset = doc.CreateElement("PRESET");
					elemAmp.AppendChild(elemPreset);
					data = doc.CreateElement("ID");
					data.InnerText = preset.Id.ToString();
					elemPreset.AppendChild(data);
					data = doc.CreateElement("NAME");
					data.InnerText = preset.Name;
					elemPreset.AppendChild(data);
					data = doc.CreateElement("SEQ");
					data.InnerText = preset.SEQStr;
					elemPreset.AppendChild(data);
					data = doc.CreateElement("DELAY");
					data.InnerText = preset.DelayStr;
					elemPreset.AppendChild(data);
					data = doc.CreateElement("PICKLIMIT");
					data.InnerText = preset.PickLimitStr;
					Log.Add("PICKLIMIT len=" + preset.PickLimitStr.Length + " data=" + preset.PickLimitStr);
					elemPreset.AppendChild(data);
					data = doc.CreateElement("RMSLIMIT");
					data.InnerText = preset.RMSLimitStr;
					Log.Add("RMSLIMIT len=" + preset.RMSLimitStr.Length + " data=" + preset.RMSLimitStr);
					elemPreset.AppendChild(data);
				}

			}
			doc.Save(fileName);
		}

		/// <summary>
		/// Leaves a single untagged "System" root, so Empty reports true until the tree is redrawn.
		/// </summary>
		public void Clear()
		{
			AMPlist = new List<AMP>();
			Tree.Nodes.Clear();
			Tree.Nodes.Add("System");
		}
	}
}
