/*
 * Loads an amplifier configuration from a user-chosen XML file into AMPlist, checks it against the
 * amplifiers in TCPnet.DeviceList, and writes the connected amplifiers' channel settings back to
 * XML. Read picks a file and walks its elements depth-first. The walk keeps its place in static
 * fields: the object last started and the current section. So the order of elements in the file
 * decides which object each value lands in. CheckConfigData relies on a prior load: it compares
 * counts and IDs, builds each channel's expected preset name and offers to load missing presets
 * from a folder. The remaining types are small data holders and tab enums for the form.
 */
using SydaLix;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml;
using static Cinema.Form1;
using static Cinema.Form1.GroupConfiguration_old;
using static Cinema.Form1.GroupConfiguration_old.AMP;
using static System.Windows.Forms.LinkLabel;

namespace Cinema
{
    public partial class Form1 : Form
    {
        public static class GroupConfiguration_old
        {
            /// <summary>
            /// Replaced by a new list on each load. CheckConfigData walks it by position and
            /// CreatePresetName indexes it by a device's Id, so an amplifier's position in the list
            /// has to equal its ID.
            /// </summary>
            public static List<AMP> AMPlist = new List<AMP>();

            /// <summary>
            /// Parser state shared by the recursive calls of ReadXMLelement: n numbers elements for
            /// the log; amp, channel, band and preset hold the object of each kind last started;
            /// section tells which of them NAME, GAIN and DELAY write to.
            /// </summary>
            private static int n = 0;
            private static AMP amp;
            private static Channel channel;
            private static AMP.Band band;
            private static AMP.Preset preset;
            /// <summary>
            /// Collects "number name" for each element the switch does not handle; ReadXMLdata_new
            /// logs the entries after the walk.
            /// </summary>
            private static List<string> ignored = new List<string>();
            private static Sections section;

            /// <summary>
            /// Returns false when the dialog is cancelled and true once the chosen file has been
            /// walked; a parse error from the load is not caught here and reaches the caller.
            /// </summary>
            public static bool Read()
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Title = "Load configuration",
                    Filter = "Config files (*.xml)|*.xml|All files (*.*)|*.*"
                };    // cerca file .xml
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    Log.Add("Load config data from file " + openFileDialog.FileName);
                    ReadXMLdata_new(openFileDialog.FileName);
                    return true;
                }
                return false;
            }

            private static void ReadXMLdata_new(string filename)
            {
                XmlDocument xmlDoc = new XmlDocument();
                // Load runs before AMPlist is replaced, so a file that cannot be parsed throws
                // here and leaves the previous list in place.
                xmlDoc.Load(filename);
                AMPlist = new List<AMP>();

                // Resetting section and n keeps state from an earlier load from routing values in
                // this tree, and makes the logged item numbers start at 1 with the root.
                section = Sections.None;
                XmlElement xEl = xmlDoc.DocumentElement;
                n = 0;
                Log.Add("Load XML begin");
                ReadXMLelement(xEl);
                Log.Add("Ignored XML rows:");
                foreach (string line in ignored)
                    Log.Add(line);
                Log.Add("Load XML end");
            }

            /// <summary>
            /// Depth-first walk over the tree. An opening tag such as AMP, CH, BAND or PRESET starts
            /// a new object of that kind and adds it to its list at once; the elements after it fill
            /// it in. With two AMP elements, for example, both reach AMPlist.
            /// </summary>
            private static void ReadXMLelement(XmlElement item)
            {
                n++;
                Log.Add("item " + n + " LocalName=" + item.LocalName);
                switch (item.LocalName)
                {
                    case "SYSTEM":
                        // SYSTEM must come before any AMP. Without it Counter.Amp keeps its last
                        // value, and the amplifiers' IDs would not start at 0.
                        AMPlist.Clear();
                        Counter.ResetAmp();
                        break;
                    case "AMP":
                        // Channel and preset counters restart for each amplifier. Amplifiers are
                        // numbered 0, 1, 2... in file order, which is the ID CheckConfigData looks
                        // for in the group.
                        Counter.ResetChannel();
                        Counter.ResetPreset();
                        amp = new AMP();
                        AMPlist.Add(amp);
                        Counter.Amp++;
                        amp.ID = Counter.Amp;
                        section = Sections.Amp;
                        break;
                    case "MODEL":
                        // MODEL, ALIAS, HW and FW write to whatever amp holds; before any AMP on a
                        // first load that is null, and the exception ends the parent's walk
                        // through the catch below.
                        amp.Model = item.InnerText;
                        break;
                    case "ALIAS":
                        amp.Alias = item.InnerText;
                        break;
                    case "HW":
                        // TryParse sets the field to 0 when the text is not a whole number, so an
                        // HW of "1.2" is stored as 0.
                        int.TryParse(item.InnerText, out amp.Hw);
                        break;
                    case "FW":
                        int.TryParse(item.InnerText, out amp.Fw);
                        break;
                    // Band counting restarts for every channel.
                    case "CH":
                        Counter.ResetBand();
                        channel = new Channel();
                        // The channel joins the amplifier last started; a CH before any AMP has no
                        // amplifier to join.
                        amp.CList.Add(channel);
                        Counter.Channel++;
                        section = Sections.Channel;
                        break;
                    case "NAME":
                        // NAME follows the current section: in a CH it names the channel, in a
                        // PRESET the preset. In the Amp or Band section the text is dropped
                        // without being listed as ignored, so a channel NAME placed after that
                        // channel's BAND elements is lost.
                        switch (section)
                        {
                            case Sections.Channel:
                                channel.Name = item.InnerText;
                                break;
                            case Sections.Preset:
                                preset.Name = item.InnerText;
                                break;
                        }
                        break;
                    case "PRESETNAME":
                        // PRESETNAME always goes to the channel last started, whatever the
                        // section.
                        channel.Pname = item.InnerText;
                        break;
                    case "GAIN":
                        // GAIN is the channel gain while the section is Channel and the band gain
                        // after a BAND; inside a PRESET it is dropped.
                        switch (section)
                        {
                            case Sections.Channel:
                                int.TryParse(item.InnerText, out channel.Gain);
                                break;
                            case Sections.Band:
                                int.TryParse(item.InnerText, out band.G);
                                break;
                        }
                        break;
                    case "DELAY":
                        // DELAY fills the channel or the preset delay. After a BAND the section
                        // stays Band, so a channel DELAY written after the EQ bands is dropped.
                        switch (section)
                        {
                            case Sections.Channel:
                                int.TryParse(item.InnerText, out channel.DelayMs);
                                break;
                            case Sections.Preset:
                                int.TryParse(item.InnerText, out preset.DelayMs);
                                break;
                        }
                        break;
                    case "UEQ":
                        // UEQ swaps in a fresh list, so any bands added to this channel before it
                        // are discarded; the BAND elements that follow fill the new list.
                        channel.EqBands = new List<AMP.Band>();
                        break;
                    case "BAND":
                        Counter.Band++;
                        band = new AMP.Band();
                        channel.EqBands.Add(band);
                        section = Sections.Band;
                        break;
                    case "TYPE":
                        // TYPE, FREQ and QUAL write to the band last started, whatever the
                        // section. A TYPE outside the sbyte range, such as 200, fails to parse and
                        // becomes 0.
                        sbyte.TryParse(item.InnerText, out band.Type);
                        break;
                    case "FREQ":
                        int.TryParse(item.InnerText, out band.Fn);
                        break;
                    case "QUAL":
                        int.TryParse(item.InnerText, out band.Q);
                        break;
                    case "SEQ":
                        // SEQ goes to the preset last started, whatever the section.
                        preset.SEQ = item.InnerText;
                        break;
                    case "PRESET":
                        Counter.Preset++;
                        preset = new AMP.Preset();
                        // Presets attach to the amplifier, not to a channel, even when the PRESET
                        // element sits inside a CH.
                        amp.PList.Add(preset);
                        section = Sections.Preset;
                        break;
                    case "PICKLIMIT":
                        preset.PickLimit = item.InnerText;
                        break;
                    case "RMSLIMIT":
                        preset.RMSLimit = item.InnerText;
                        break;
                    default:
                        // The walk still enters the children of an unknown element, so a root of
                        // any name works as long as the known elements sit beneath it.
                        ignored.Add(n + " " + item.LocalName);
                        break;
                }
                // Children are cast to XmlElement. A leaf such as MODEL has a text child, so the
                // cast throws and the empty catch ends the loop for that element. An exception
                // from a child's own handling, a null amp for instance, is swallowed here as well
                // and skips the siblings after it.
                try
                {
                    foreach (XmlElement xmlElement in item.ChildNodes)
                        ReadXMLelement(xmlElement);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Configuration model of one amplifier as read from XML. The parser sets ID to the
            /// amplifier's position in the file, 0 for the first.
            /// </summary>
            public class AMP
            {
                public int ID;
                public int Hw;
                public int Fw;
                public string Model;
                public string Alias;
                public string Type;
                public string Name;
                public List<Channel> CList = new List<Channel>();
                public List<Preset> PList = new List<Preset>();

                public class Channel
                {
                    public string Type;
                    public string Name;
                    public string Pnum;
                    public string Pname;
                    public string Speaker;
                    /// <summary>
                    /// Speaker, SpConnection, SpWAY_Range and SpImp feed CreatePresetName, but
                    /// ReadXMLelement sets none of them.
                    /// </summary>
                    public string SpConnection;
                    public string SpWAY_Range;
                    public string SpImp;
                    public string DelayMsStr;
                    public int DelayMs;
                    public int Gain;
                    /// <summary>
                    /// Replaced wholesale when a UEQ element is read for this channel.
                    /// </summary>
                    public List<Band> EqBands = new List<Band>();
                }

                public class Band
                {
                    public sbyte Type;
                    public int Fn;
                    public int G;
                    public int Q;
                }

                public class Preset
                {
                    public string Name;
                    public string SEQ;
                    public int DelayMs;
                    public string PickLimit;
                    /// <summary>
                    /// PickLimit and RMSLimit are kept as raw text, unlike DelayMs, which is parsed
                    /// to an int.
                    /// </summary>
                    public string RMSLimit;
                }
            }

            /// <summary>
            /// Each counter is -1 before the first element of its kind and counts elements seen
            /// afterwards, so it holds the index of the object last started.
            /// </summary>
            private static class Counter
            {
                /// <summary>
                /// Static, so values carry across loads until the matching Reset; the parser calls
                /// these on SYSTEM, AMP and CH.
                /// </summary>
                public static int Amp;
                public static int Channel;
                public static int Band;
                public static int Preset;

                public static void ResetAmp()
                {
                    Amp = -1;
                }

                public static void ResetChannel()
                {
                    Channel = -1;
                }

                public static void ResetBand()
                {
                    Band = -1;
                }

                public static void ResetPreset()
                {
                    Preset = -1;
                }
            }

            public static bool CheckConfigData()
            {
                // сравнение файла с тем что есть в группе
                List<string> errLiist = new List<string>();
                // errCaption holds the last message and also serves as the result flag: once any
                // message is set, even one that is only logged, the method returns false.
                string errCaption = "";
                string eStr = "Load configuration error. ";

                // A count mismatch is recorded, but the per-amplifier checks still run.
                if (AMPlist.Count != TCPnet.DeviceList.Count)
                {   // разное количество усилителей
                    errCaption = "Group amplifier count " + TCPnet.DeviceList.Count +
                        " , Configuration amplifier count " + AMPlist.Count;
                    errLiist.Add(eStr + errCaption);
                }

                for (int i = 0; i < AMPlist.Count; i++)
                {   // сравнение двух групп
                    AMP cfAmp = AMPlist[i];
                    // The membership test is by ID and the lookup below uses position i as the key;
                    // the parser numbers IDs by position, so the two agree.
                    if (!TCPnet.DeviceList.ContainsKey(cfAmp.ID))
                    {
                        errCaption = "Group have no amplifier with ID " + cfAmp.ID;
                        errLiist.Add(eStr + errCaption);
                        continue;
                    }
                    var dev = TCPnet.DeviceList[i];
                    if (dev.Id != cfAmp.ID)
                    {
                        errCaption = "Amplifier ID not equal. Group ID:" + dev.Id + ". Config ID:" + cfAmp.ID;
                        errLiist.Add(eStr + errCaption);
                    }
                    // The loop runs over the device's channels and indexes the configuration by
                    // the same j. The configured amplifier therefore needs at least as many CH
                    // entries as the device has channels, or CList[j] throws.
                    for (int j = 0; j < dev.CL.Count; j++)
                    {   // сравнение каналов усилителей в группе
                        string presetName = CreatePresetName(dev, j);
                        Log.Add("Found preset: " + presetName);
                        // A result of -1 is handled as the device lacking that preset.
                        if (dev.PresetN(presetName) == -1)
                        {
                            errCaption = "Devise:" + cfAmp.ID + " Channel:" + j + " Have no required preset (" + presetName + " ) ";
                            errLiist.Add(eStr + errCaption);
                            // Answering No ends the check at once with false; the errors gathered
                            // so far are neither logged nor shown.
                            if (MessageBox.Show(errCaption + "Do you wish to load preset in amplifier",
                                    "Device preset error", MessageBoxButtons.YesNo) != DialogResult.Yes)
                                return false;
                            string[] presetFiles = FindPresetFiles(presetName);
                            // An empty file list from a cancelled folder dialog is passed on as it
                            // is. The third argument is 48 + j: 48 for channel 0 and 50 for
                            // channel 2.
                            if (!Presets.LoadPresetFromFiles(dev, presetFiles, 48 + j, ""))
                            {
                                // This message is not added to errLiist, but setting errCaption
                                // still makes the method return false.
                                errCaption = "Error 034. Preset not loaded.";
                                Log.Add(errCaption);
                                MessageBox.Show(errCaption);
                            }
                        }
                        // исправление типа канала
                        string type = cfAmp.CList[j].Type ?? "";
                        // Pads the type to exactly 3 characters with spaces, e.g. "L" becomes "L
                        // ". Longer types are left unchanged. The parser reads no type, so a
                        // missing one counts as empty and becomes three spaces.
                        if (type.Length < 3)
                            cfAmp.CList[j].Type = (type + "   ").Substring(0, 3);
                    }
                }

                if (errCaption.Length == 0)
                {
                    Log.Add("Configuration load with no errors !");
                    return true;
                }

                // The collected errors go to the log, and the message box only points the user
                // there.
                Log.AddRange(errLiist.ToArray());
                MessageBox.Show("Error list in debug window.", eStr);
                return false;
            }

            /// <summary>
            /// Uses Presets.Channels[0] as a scratch record. It overwrites that entry's amplifier
            /// model, connection, impedance, speaker and range with this channel's configuration,
            /// then asks it for the name. AMPlist is indexed by dev.Id here, not by position, so a
            /// device whose Id is beyond the list throws.
            /// </summary>
            public static string CreatePresetName(TCPnet.Device dev, int cN)
            {
                Presets.Channels[0].AmpModel = dev.Model;
                Presets.Channels[0].Conn.Value = AMPlist[dev.Id].CList[cN].SpConnection;
                Presets.Channels[0].Imp.Value = AMPlist[dev.Id].CList[cN].SpImp;
                Presets.Channels[0].Model.Value = AMPlist[dev.Id].CList[cN].Speaker;
                Presets.Channels[0].Range.Value = AMPlist[dev.Id].CList[cN].SpWAY_Range;
                return Presets.Channels[0].PresetName();
            }

            /// <summary>
            /// Lets the user pick a folder and returns every file beneath it, subfolders included,
            /// whose filtered name before the first "DC" equals the filtered preset name.
            /// Cancelling returns an empty array. Answering Yes to the "not contain" prompt asks
            /// for another folder by calling this method again; No returns an empty array.
            /// </summary>
            private static string[] FindPresetFiles(string preset)
            {
                Log.Add("LoadPresetInAmp");
                // выбор папки с пресетами
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.Description = "Select folder with preset " + preset;
                DialogResult msgRez = dlg.ShowDialog();
                List<string> goodFiles = new List<string>();
                if (msgRez != DialogResult.OK)
                    return goodFiles.ToArray();
                string[] files = Directory.GetFiles(dlg.SelectedPath, "*.*", SearchOption.AllDirectories);
                Dictionary<string, string> strings = new Dictionary<string, string>();
                for (int i = 0; i < files.Count(); i++)
                {
                    // Files whose filtered name lacks "DC" are skipped. For a filtered name such
                    // as AB12DC3 the stored value is AB12, keyed by the full path; paths are
                    // unique, so Add never meets a duplicate key.
                    string file = Path.GetFileNameWithoutExtension(files[i]);
                    file = Functions.StrFiltr(file);
                    if (file.Contains("DC"))
                    {
                        file = file.Substring(0, file.IndexOf("DC"));
                        strings.Add(files[i], file);
                    }
                }
                // The preset name goes through the same filter, so both sides compare in the same
                // form.
                preset = Functions.StrFiltr(preset);
                if (strings.ContainsValue(preset))
                {
                    // поиск по фильтрованному ссписку
                    foreach (KeyValuePair<string, string> str in strings)
                        if (str.Value == preset)
                            goodFiles.Add(str.Key);
                    Log.AddRange(goodFiles.ToArray());
                    MessageBox.Show("Ok " + goodFiles.Count);
                }
                else if (MessageBox.Show("This folder not contain preset", "Error", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    return FindPresetFiles(preset);
                return goodFiles.ToArray();
            }

            /// <summary>
            /// Nothing is written when the dialog is cancelled.
            /// </summary>
            public static void Save()
            {
                // сохраняет текущие данные об усилителях
                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    Title = "Save configuration",
                    Filter = "Config files (*.xml)|*.xml|All files (*.*)|*.*"
                };    // cerca file .xml
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    Log.Add("Save config data to file " + saveFileDialog.FileName);
                    SaveXML(saveFileDialog.FileName);
                }
            }
            /// <summary>
            /// Writes the live devices from TCPnet.DeviceList, not AMPlist. Each device becomes one
            /// RECORD with ID and AMP, followed per channel by CH, SPK, IMPEDANCE, CONN, WAY and
            /// DELAY elements suffixed with the channel Id plus one, so channel 0 gives CH1 and
            /// SPK1. ReadXMLelement handles none of the suffixed names and treats AMP as a new
            /// amplifier, so reading such a file through Read logs those names as ignored.
            /// </summary>
            private static void SaveXML(string fileName)
            {
                // сохраняет текущие данные об усилителях
                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                xmlDoc.AppendChild(xmldecl);
                XmlElement xmlAmp = xmlDoc.CreateElement("root");
                xmlDoc.AppendChild(xmlAmp);
                XmlElement xmlEl;
                foreach (var dev in TCPnet.DeviceList.Values)   //   для каждого усилителя
                {
                    XmlElement xmlRec = xmlDoc.CreateElement("RECORD");
                    xmlAmp.AppendChild(xmlRec);
                    xmlEl = xmlDoc.CreateElement("ID");
                    xmlEl.InnerText = dev.Id.ToString();
                    xmlRec.AppendChild(xmlEl);
                    xmlEl = xmlDoc.CreateElement("AMP");
                    xmlEl.InnerText = dev.Model.ToString();
                    xmlRec.AppendChild(xmlEl);
                    foreach (var ch in dev.CL)   // для каждого из каналов
                    {
                        xmlEl = xmlDoc.CreateElement("CH" + (ch.Id + 1));
                        xmlEl.InnerText = ch.Type;
                        xmlRec.AppendChild(xmlEl);
                        xmlEl = xmlDoc.CreateElement("SPK" + (ch.Id + 1));
                        xmlEl.InnerText = ch.Speaker;
                        xmlRec.AppendChild(xmlEl);
                        xmlEl = xmlDoc.CreateElement("IMPEDANCE" + (ch.Id + 1));
                        xmlEl.InnerText = ch.Imp;
                        xmlRec.AppendChild(xmlEl);
                        xmlEl = xmlDoc.CreateElement("CONN" + (ch.Id + 1));
                        xmlEl.InnerText = ch.Conn;
                        xmlRec.AppendChild(xmlEl);
                        xmlEl = xmlDoc.CreateElement("WAY" + (ch.Id + 1));
                        xmlEl.InnerText = ch.Way_Range;
                        xmlRec.AppendChild(xmlEl);
                        xmlEl = xmlDoc.CreateElement("DELAY" + (ch.Id + 1));
                        string strMs = ch.Delay.Ms.ToString();
                        xmlEl.InnerText = strMs;
                        xmlRec.AppendChild(xmlEl);
                    }
                }
                // An existing file at that path is overwritten.
                xmlDoc.Save(fileName);
            }

            /// <summary>
            /// Selects which object NAME, GAIN and DELAY write to; AMP, CH, BAND and PRESET set it,
            /// and it holds until the next of those.
            /// </summary>
            private enum Sections
            {
                None,
                Amp,
                Channel,
                Eq,
                Band,
                Preset
            }

        }

        private class Acustic
        {
            public string Name;
            public int X;
            public int Y;
            public float DistanceP;
            public float DistanceM;
            public float DelayM;

            public Acustic(string name, int x, int y)
            {
                Name = name;
                X = x;
                Y = y;
            }

            /// <summary>
            /// Point is a struct, so the getter returns a copy: changing X on the returned value
            /// leaves the fields unchanged, and only assigning the whole property moves the object.
            /// </summary>
            public Point Location
            {
                get { return new Point(X, Y); }
                set { X = value.X; Y = value.Y; }
            }
        }

        private class CellTag
        {
            public int DevN;
            public int ChN;
            public int Input;
        }

        private enum GroupEditReturnToEnum
        {
            CinemaMode,
            ConnectionsPanel
        }

        private enum MainTabs
        {
            tabSearch,
            tabRoom,
            tabControl,
            tabMapCinema,
            tabMapCommon,
            tabEqualizer,
            tabUpdate,
            tabConfig,
            tabDebug,
            tabTest,
            tabWizard
        }

        public enum TabState
        {
            Search,
            Group
        }

        /// <summary>
        /// As a struct, a copy of VirtAmp shares the same VchanList, and default(VirtAmp) has a
        /// null list until one is assigned.
        /// </summary>
        private struct VirtAmp
        {
            public int Id;
            public string Model;
            public List<VirtChan> VchanList;
        }

        private struct VirtChan
        {
            public int Id;
            public string SpeakerModel;
            public string PresetName;
        }

        private enum WizardTabs
        {
            tabWHall,
            tabWSpeakers,
            tabWConnections,
            tabWGroupConfig,
            tabWOnLine,
            tabWRack
        }
    }
}
