/*
 * Holds a catalogue of speaker presets read from an XML list, and moves binary preset files
 * between disk and an amplifier's preset cells. ReadFromFile fills PresetList. The channel
 * selector chains (PCitem), the filter methods and the name lookups all read it, and
 * GetPresetByName can append entries decoded from a preset name. Loading a file parses it into the
 * static PresetBin fields, checks model and firmware, and writes the body to a device cell;
 * SavePresetToFile and Copy read a cell from the device and then take PresetBin's fields. Copy and
 * Paste share state through PresetData, so Paste depends on an earlier Copy. PickLimitConverter
 * separately re-derives a limiter curve from one firmware version for another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace Cinema
{
    /// <summary>
    /// All state here is static and shared by every caller, so the catalogue, the filter and the
    /// last parsed file exist once per process.
    /// </summary>
    public static class Presets
    {
        #region Data
        /// <summary>
        /// Every CONNECTION value read by ReadFromFile, duplicates included; its distinct values
        /// become the keys of RangeList.
        /// </summary>
        public static List<string> Connections = new List<string>();
        /// <summary>
        /// The catalogue. ReadFromFile fills it and GetPresetByName can grow it; the selectors,
        /// filters and name lookups scan it in order, so the first match wins.
        /// </summary>
        public static List<Preset> PresetList = new List<Preset>();
        /// <summary>
        /// Two channel selectors built by the static constructor, each with its own independent
        /// chain of PCitem items.
        /// </summary>
        public static Channel[] Channels = new Channel[2];
        /// <summary>
        /// Result of the last ReFilter: the presets that pass every entry currently in FilterItems.
        /// </summary>
        public static List<Preset> Filtered = new List<Preset>();
        /// <summary>
        /// Active filter values by property; a property with no entry lets every preset through.
        /// </summary>
        public static Dictionary<Property, string> FilterItems = new Dictionary<Property, string>();
        /// <summary>
        /// Maps each connection kind to the ranges (FR, LF, MF, HF) that any catalogue entry of
        /// that kind carries, in first-seen order.
        /// </summary>
        public static Dictionary<string, List<string>> RangeList = new Dictionary<string, List<string>>();
        static Presets()
        {
            Channels[0] = new Channel();
            Channels[1] = new Channel();
        }
        public enum Property { Amp, Speaker, Impedance, Type, Connection, Range };
        /// <summary>
        /// One catalogue row. FR, LF, MF and HF hold the preset name for each frequency range; most
        /// scans here treat a name of one character or less as absent, while ReadFromFile needs
        /// more than two characters.
        /// </summary>
        public class Preset
        {
            public string Speaker;
            public string Impedance;
            public string Type;
            public AmpModels AmpModel;
            public string Connection;
            public string Range;
            public string FR;
            public string LF;
            public string MF;
            public string HF;
            /// <summary>
            /// Impedance as a number; text that doesn't parse, null included, gives 0.
            /// </summary>
            public int ImpedanceInt
            {
                get
                {
                    int i = 0;
                    int.TryParse(Impedance, out i);
                    return i;
                }
            }
            /// <summary>
            /// Maps a Property to its field as text; Amp gives the enum name, and any other value
            /// gives an empty string.
            /// </summary>
            public string GetProp(Property prop)
            {
                switch (prop)
                {
                    case Property.Amp:
                        return AmpModel.ToString();
                    case Property.Connection:
                        return Connection;
                    case Property.Impedance:
                        return Impedance;
                    case Property.Range:
                        return Range;
                    case Property.Speaker:
                        return Speaker;
                    case Property.Type:
                        return Type;
                    default:
                        return "";
                }
            }
            /// <summary>
            /// Returns the preset name stored for a range code; an unknown code gives an empty
            /// string.
            /// </summary>
            public string Name(string range)
            {
                switch (range)
                {
                    case "FR":
                        return FR;
                    case "LF":
                        return LF;
                    case "MF":
                        return MF;
                    case "HF":
                        return HF;
                    default:
                        return "";
                }
            }
        }
        /// <summary>
        /// A selector item. Its List offers the distinct values of Prop among presets for its amp
        /// model, narrowed by the Value chosen on its Key item. Value and AmpModel are set from
        /// outside, and AmpModel DCALL matches every preset.
        /// </summary>
        public class PCitem
        {
            public AmpModels AmpModel;
            public string Value;
            public PCitem Key;
            public Property Prop;
            public PCitem(PCitem key, Property prop)
            {
                Key = key;
                Prop = prop;
            }
            /// <summary>
            /// Recomputed from PresetList on every read. Example: a Key with Prop Type and Value
            /// "SCREEN" keeps only screen presets, and their Prop values "8", "4", "8" come back as
            /// {"4", "8"}.
            /// </summary>
            public string[] List
            {
                get
                {
                    List<string> ret = new List<string>();
                    // A root item, one without a Key, filters only by amp model.
                    if (Key == null)
                    {
                        foreach (var p in Presets.PresetList)
                        {
                            if (p.AmpModel == this.AmpModel || this.AmpModel == AmpModels.DCALL)
                            {
                                ret.Add(p.GetProp(Prop));
                            }
                        }
                    }
                    else
                    {
                        foreach (var p in Presets.PresetList)
                        {
                            // Only the immediate Key is checked, not that Key's own Key, so a
                            // selection two levels up doesn't narrow this list.
                            if (p.GetProp(this.Key.Prop) == this.Key.Value)
                            {
                                if (p.AmpModel == this.AmpModel || this.AmpModel == AmpModels.DCALL)
                                {
                                    ret.Add(p.GetProp(Prop));
                                }
                            }
                        }
                    }
                    // Sorting before Distinct keeps the result sorted, because Distinct keeps the
                    // first occurrence of each value in order.
                    ret.Sort();
                    ret = ret.Distinct().ToList();
                    return ret.ToArray();
                }
            }
        }
        /// <summary>
        /// The range selector. It matches on speaker, impedance, type and connection together,
        /// using the four Key items passed to the constructor.
        /// </summary>
        public class PCitemRange : PCitem
        {
            public PCitem Key_Imp, Key_Type, Key_Con;
            /// <summary>
            /// key_Spk becomes the base Key, so Key.Value holds the speaker.
            /// </summary>
            public PCitemRange(PCitem key_Spk, PCitem key_Imp, PCitem key_Type, PCitem key_Con, Property prop) : base(key_Spk, prop)
            {
                this.Key_Imp = key_Imp;
                this.Key_Type = key_Type;
                this.Key_Con = key_Con;
            }
            public int Count;
            /// <summary>
            /// Declared with new, so this hides PCitem.List and runs only when called through a
            /// PCitemRange reference, which is how Channel.Range is declared.
            /// </summary>
            public new string[] List
            {
                get
                {
                    var data = PresetList.FindAll(p =>
                    {
                        if (p.AmpModel == this.AmpModel || this.AmpModel == AmpModels.DCALL)
                            if (p.Speaker == this.Key.Value && p.Impedance == this.Key_Imp.Value && p.Type == this.Key_Type.Value)
                                if (p.Connection == this.Key_Con.Value)
                                    return true;
                        return false;
                    });
                    // Count records how many presets matched, as a side effect of reading List.
                    this.Count = data.Count;
                    Log.Add("RangeList: A:" + this.AmpModel + " S=" + this.Key.Value + " I=" + this.Key_Imp.Value + " T=" +
                        this.Key_Type.Value + " C=" + this.Key_Con.Value + " N=" + this.Count);
                    var list = new List<string>();
                    foreach (var p in data)
                    {
                        // Names of one character or less count as absent; each range present is
                        // returned once, sorted as FR, HF, LF, MF.
                        if (p.FR.Length > 1)
                            list.Add("FR");
                        if (p.HF.Length > 1)
                            list.Add("HF");
                        if (p.LF.Length > 1)
                            list.Add("LF");
                        if (p.MF.Length > 1)
                            list.Add("MF");
                    }
                    list.Sort();
                    var ret = list.ToArray().Distinct().ToArray();
                    return ret == null ? new string[0] : ret;
                 }
            }
        }
        /// <summary>
        /// One amplifier channel's selection chain: Type first, then Model (the speaker) keyed on
        /// Type, then Imp and Conn both keyed on Model, and Range keyed on all four.
        /// </summary>
        public class Channel
        {
            public PCitem Type;
            public PCitem Model;
            public PCitem Imp;
            public PCitem Conn;
            public PCitemRange Range;
            /// <summary>
            /// Write-only; pushes the model to all five items so that their lists and PresetName
            /// filter on the same amplifier.
            /// </summary>
            public AmpModels AmpModel
            {
                set
                {
                    this.Type.AmpModel = value;
                    this.Model.AmpModel = value;
                    this.Imp.AmpModel = value;
                    this.Conn.AmpModel = value;
                    this.Range.AmpModel = value;
                }
            }
            public Channel()
            {
                Type = new PCitem(null, Property.Type);
                Model = new PCitem(Type, Property.Speaker);
                Imp = new PCitem(Model, Property.Impedance);
                Conn = new PCitem(Model, Property.Connection);
                Range = new PCitemRange(Model, Imp, Type, Conn, Property.Range);
            }
            /// <summary>
            /// Finds the preset whose connection, impedance and speaker match the current choices
            /// for this amp model, comparing after Functions.StrFiltr, and returns its name for the
            /// chosen range.
            /// </summary>
            public string PresetName()
            {
                // Returned when no preset matches, or when the range value isn't one of FR, LF,
                // MF, HF.
                var ret = " -";
                var preset = PresetList.Find(p =>
                {
                    // The amp model is read from the Type item; the chosen Type value itself is
                    // not compared.
                    return p.AmpModel == this.Type.AmpModel && Functions.StrFiltr(p.Connection) == Functions.StrFiltr(this.Conn.Value) &&
                        Functions.StrFiltr(p.Impedance) == Functions.StrFiltr(this.Imp.Value) && Functions.StrFiltr(p.Speaker) == Functions.StrFiltr(this.Model.Value);
                });
                if (preset != null)
                {
                    switch (this.Range.Value)
                    {
                        case "FR":
                            return preset.FR;
                        case "LF":
                            return preset.LF;
                        case "MF":
                            return preset.MF;
                        case "HF":
                            return preset.HF;
                    }
                }
                return ret;
            }
        }
        #endregion
        #region Filter
        /// <summary>
        /// Each overload that takes a type string starts from an empty filter. The longer overloads
        /// therefore build Type, then Speaker, Impedance and Connection, and any Amp filter set
        /// earlier is dropped.
        /// </summary>
        public static void SetFilter(string type)
        {
            ClearFilter();
            SetFilter(Property.Type, type);
        }
        public static void SetFilter(string type, string speaker)
        {
            SetFilter(type);
            SetFilter(Property.Speaker, speaker);
        }
        public static void SetFilter(string type, string speaker, string imp)
        {
            SetFilter(type, speaker);
            SetFilter(Property.Impedance, imp);
        }
        /// <summary>
        /// ReFilter runs once for each property added, so four times for this overload.
        /// </summary>
        public static void SetFilter(string type, string speaker, string imp, string con)
        {
            SetFilter(type, speaker, imp);
            SetFilter(Property.Connection, con);
        }
        /// <summary>
        /// Adds or replaces one filter value and rebuilds Filtered straight away.
        /// </summary>
        public static void SetFilter(Property prop, string val)
        {
            if (FilterItems.ContainsKey(prop))
            {
                FilterItems[prop] = val;
            }
            else
            {
                FilterItems.Add(prop, val);
            }
            ReFilter();
        }
        public static int FilteredCount()
        {
            return Filtered.Count;
        }
        /// <summary>
        /// Rebuilds Filtered from scratch; a preset stays only if it passes every property that has
        /// a filter entry. A Range entry is never checked.
        /// </summary>
        private static void ReFilter()
        {
            Filtered.Clear();
            foreach (var p in PresetList)
            {
                if (CheckProp(p, Property.Amp) && CheckProp(p, Property.Type) && CheckProp(p, Property.Speaker) && CheckProp(p, Property.Impedance) && CheckProp(p, Property.Connection))
                {
                    Filtered.Add(p);
                }
            }
        }
        /// <summary>
        /// Passes when prop has no filter entry. Comparisons are exact and case-sensitive, and Amp
        /// compares the enum name.
        /// </summary>
        private static bool CheckProp(Preset p, Property prop)
        {
            if (FilterItems.ContainsKey(prop))
            {
                switch (prop)
                {
                    case Property.Amp:
                        return p.AmpModel.ToString() == FilterItems[Property.Amp];
                    case Property.Type:
                        return p.Type == FilterItems[Property.Type];
                    case Property.Speaker:
                        return p.Speaker == FilterItems[Property.Speaker];
                    case Property.Impedance:
                        return p.Impedance == FilterItems[Property.Impedance];
                    case Property.Connection:
                        return p.Connection == FilterItems[Property.Connection];
                }
            }
            return true;
        }
        public static void ClearFilter()
        {
            FilterItems.Clear();
            ReFilter();
        }
        /// <summary>
        /// Collects prop from every filtered preset without removing duplicates, so callers can
        /// count them. For Range, DUAL and BRIDGE presets are listed twice: a DUAL preset with only
        /// FR set yields FR, FR.
        /// </summary>
        public static List<string> ParamFromFilter(Property prop)
        {
            List<string> ret = new List<string>();
            foreach (Preset p in Filtered)
            {
                switch (prop)
                {
                    case Property.Amp:
                        ret.Add(p.AmpModel.ToString());
                        break;
                    case Property.Type:
                        ret.Add(p.Type.ToString());
                        break;
                    case Property.Speaker:
                        ret.Add(p.Speaker.ToString());
                        break;
                    case Property.Impedance:
                        ret.Add(p.Impedance.ToString());
                        break;
                    case Property.Connection:
                        ret.Add(p.Connection.ToString());
                        break;
                    case Property.Range:
                        int n = 1;
                        // ToUpper makes these connection checks case-insensitive.
                        if (p.Connection.ToUpper() == "DUAL")
                            n = 2;
                        if (p.Connection.ToUpper() == "BRIDGE")
                            n = 2;
                        while (n > 0)
                        {
                            if (p.HF.Length > 1)
                                ret.Add("HF");
                            if (p.MF.Length > 1)
                                ret.Add("MF");
                            if (p.LF.Length > 1)
                                ret.Add("LF");
                            if (p.FR.Length > 1)
                                ret.Add("FR");
                            n--;
                        }
                        break;
                }
            }
            return ret;
        }
        #endregion
        /// <summary>
        /// Name cached for the channel's current cell; an index outside the device's name list
        /// gives an empty string.
        /// </summary>
        public static string GetPresetName(TCPnet.Device.Channel chan)
        {
            if (chan.PresetN < 0)
                return "";
            if (chan.PresetN >= chan.Device.PresetNames.Count)
                return "";
            return chan.Device.PresetNames[chan.PresetN];
        }
        /// <summary>
        /// Only indices 0 to 49 are looked up; any other index returns null.
        /// </summary>
        public static Preset GetPresetByNum(int pN)
        {
            if (pN < 0)
                return null;
            if (49 < pN)
                return null;
            return PresetList[pN];
        }
        /// <summary>
        /// First cell whose cached name equals EmptyPresetName, or -1 when every cell is in use.
        /// </summary>
        public static int PresetFreeN(TCPnet.Device dev)
        {
            for (int i = 0; i < dev.PresetNames.Count; i++)
            {
                if (dev.PresetNames[i] == EmptyPresetName)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Range code of the first catalogue preset that holds this name. Within one preset FR is
        /// tried first, then HF, LF and MF. Returns an empty string if nothing matches.
        /// </summary>
        public static string GetRangeByName(string name)
        {
            foreach (Preset p in PresetList)
            {
                if (Functions.StrFiltr(p.FR) == Functions.StrFiltr(name))
                    return "FR";
                if (Functions.StrFiltr(p.HF) == Functions.StrFiltr(name))
                    return "HF";
                if (Functions.StrFiltr(p.LF) == Functions.StrFiltr(name))
                    return "LF";
                if (Functions.StrFiltr(p.MF) == Functions.StrFiltr(name))
                    return "MF";
            }
            return "";
        }
        /// <summary>
        /// Searches all FR names first, then all LF, MF and HF names, and writes the range found
        /// into that shared preset's Range field. On a miss it appends NameDecoder's entry and
        /// retries with level + 1, and above level 2 it returns null. Started at 0, a name that
        /// never matches can therefore add three entries.
        /// </summary>
        public static Preset GetPresetByName(string name, int level)
        {
            if (level > 2)
            {
                return null;
            }
            foreach (Preset p in PresetList)
            {
                if (Functions.StrFiltr(p.FR) == Functions.StrFiltr(name))
                {
                    p.Range = "FR";
                    return p;
                }
            }
            foreach (Preset p in PresetList)
            {
                if (Functions.StrFiltr(p.LF) == Functions.StrFiltr(name))
                {
                    p.Range = "LF";
                    return p;
                }
            }
            foreach (Preset p in PresetList)
            {
                if (Functions.StrFiltr(p.MF) == Functions.StrFiltr(name))
                {
                    p.Range = "MF";
                    return p;
                }
            }
            foreach (Preset p in PresetList)
            {
                if (Functions.StrFiltr(p.HF) == Functions.StrFiltr(name))
                {
                    p.Range = "HF";
                    return p;
                }
            }
            // When the last character is a known range letter, the decoded entry stores the
            // original name in that range, so the retry can match it.
            PresetList.Add(NameDecoder(name));
            return GetPresetByName(name, level + 1);
        }
        /// <summary>
        /// Uses the same search order as GetPresetByName and also sets Range on the matched preset;
        /// returns its speaker, or an empty string if nothing matches.
        /// </summary>
        public static string GetSpeaker(string pName)
        {
            foreach (Preset p in PresetList)
            {
                if (Functions.StrFiltr(p.FR) == Functions.StrFiltr(pName))
                {
                    p.Range = "FR";
                    return p.Speaker;
                }
            }
            foreach (Preset p in PresetList)
            {
                if (Functions.StrFiltr(p.LF) == Functions.StrFiltr(pName))
                {
                    p.Range = "LF";
                    return p.Speaker;
                }
            }
            foreach (Preset p in PresetList)
            {
                if (Functions.StrFiltr(p.MF) == Functions.StrFiltr(pName))
                {
                    p.Range = "MF";
                    return p.Speaker;
                }
            }
            foreach (Preset p in PresetList)
            {
                if (Functions.StrFiltr(p.HF) == Functions.StrFiltr(pName))
                {
                    p.Range = "HF";
                    return p.Speaker;
                }
            }
            return "";
        }
        /// <summary>
        /// Type of the first preset whose speaker equals model exactly, without StrFiltr; an empty
        /// string if none does.
        /// </summary>
        public static string GetType(string model)
        {
            foreach (Preset p in PresetList)
            {
                if (p.Speaker == model)
                {
                    return p.Type;
                }
            }
            return "";
        }
        /// <summary>
        /// Builds a catalogue entry from a preset name. The type comes from keywords, connection
        /// and range from the last character, impedance from the one or two characters before that,
        /// and the speaker from the rest.
        /// </summary>
        public static Preset NameDecoder(string name)
        {
            Preset p = new Preset();
            var text = Functions.Cleen(name);
            // A name without a type keyword or range letter ("empty", say) leaves them empty, not
            // null: the Wizard's lists take every entry's type and connection into combo boxes.
            p.Type = p.Connection = "";
            // Later checks win, so a name containing both SCR and SUB is typed SUBWOOFER.
            if (text.Contains("FLAT"))
                p.Type = "ALL-PURPOSE";
            if (text.Contains("SCR"))
                p.Type = "SCREEN";
            if (text.Contains("SUR"))
                p.Type = "SURROUND";
            if (text.Contains("SUB"))
                p.Type = "SUBWOOFER";
            // The last character of the cleaned text is the range letter. Example: the cleaned
            // text "ABC16B" ends in B, which gives LF and BIAMP.
            int i = text.Length - 1;
            p.Range = Functions.Cleen(text.Substring(i));
            p.FR = "";
            p.HF = "";
            p.LF = "";
            p.MF = "";
            // An unlisted letter leaves Connection empty, Range set to the raw letter, and all
            // four names empty.
            switch (p.Range)
            {
                case "F":
                    p.FR = name;
                    p.Connection = "SINGLE";
                    p.Range = "FR";
                    break;
                case "B":
                    p.LF = name;
                    p.Connection = "BIAMP";
                    p.Range = "LF";
                    break;
                case "T":
                    p.HF = name;
                    p.Connection = "BIAMP";
                    p.Range = "HF";
                    break;
                case "L":
                    p.LF = name;
                    p.Connection = "TRIAMP";
                    p.Range = "LF";
                    break;
                case "M":
                    p.MF = name;
                    p.Connection = "TRIAMP";
                    p.Range = "MF";
                    break;
                case "H":
                    p.HF = name;
                    p.Connection = "TRIAMP";
                    p.Range = "HF";
                    break;
                case "D":
                    p.FR = name;
                    p.Connection = "DUAL";
                    p.Range = "FR";
                    break;
                case "S":
                    p.FR = name;
                    p.Connection = "BRIDGE";
                    p.Range = "FR";
                    break;
            }
            // A 6 just before the range letter is read as the end of a two-digit impedance.
            // "ABC16B" gives j = 3, impedance "16" and speaker "ABC"; "ABC8F" gives impedance "8"
            // and speaker "ABC".
            int j = i - 1;
            string strImp = text.Substring(j, 1);
            if (strImp == "6")
            {
                j--;
                strImp = text.Substring(j, 2);
            }
            p.Impedance = strImp;
            p.Speaker = text.Substring(0, j);
            return p;
        }
        /// <summary>
        /// Loads the catalogue from P_L.xml and returns false only when that file isn't found. Each
        /// RECORD child of the root becomes one Preset appended to PresetList. RangeList then gets
        /// one key for each distinct connection, listing the ranges seen with it.
        /// </summary>
        public static bool ReadFromFile()
        {
            if (DOS.FindFiles("P_L.xml").Count() == 0)
            {
                return false;
            }
            string file = "P_L.xml";
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                string name = Functions.StrFiltr(node.Name);
                if (name == "RECORD")
                {
                    var p = new Preset();
                    foreach (XmlNode v in node)
                    {
                        // Child names are matched exactly and in upper case; unknown elements are
                        // ignored, and missing ones leave their field null.
                        name = v.Name;
                        switch (name)
                        {
                            case "CONNECTION":
                                p.Connection = v.InnerText;
                                Connections.Add(p.Connection);
                                break;
                            case "IMPEDANCE":
                                p.Impedance = v.InnerText;
                                break;
                            case "SPEAKER":
                                p.Speaker = v.InnerText;
                                break;
                            case "TYPE":
                                p.Type = v.InnerText;
                                break;
                            case "AMP":
                                // Enum.Parse throws on text that isn't an AmpModels name, which
                                // stops the whole load.
                                p.AmpModel = (AmpModels)Enum.Parse(typeof(AmpModels), v.InnerText);
                                break;
                            case "FR":
                                p.FR = v.InnerText;
                                break;
                            case "LF":
                                p.LF = v.InnerText;
                                break;
                            case "MF":
                                p.MF = v.InnerText;
                                break;
                            case "HF":
                                p.HF = v.InnerText;
                                break;
                        }
                    }
                    PresetList.Add(p);
                }
            }
            // Dictionary.Add rejects a key that is already present, so these keys must not be in
            // RangeList yet.
            foreach (var c in Connections.ToArray().Distinct().ToArray())
            {
                RangeList.Add(c, new List<string>());
            }
            foreach (var p in PresetList)
            {
                var text = string.Format("{0}\t{1}\t{2}\t", p.AmpModel, p.Speaker, p.Impedance);
                // Here a name counts only with more than two characters. The log line holds amp,
                // speaker, impedance and the four names, separated by tabs.
                if (p.FR.Length > 2)
                {
                    text += p.FR;
                    if (!RangeList[p.Connection].Contains("FR"))
                    {
                        RangeList[p.Connection].Add("FR");
                    }
                }
                text += "\t";
                if (p.LF.Length > 2)
                {
                    text += p.LF;
                    if (!RangeList[p.Connection].Contains("LF"))
                    {
                        RangeList[p.Connection].Add("LF");
                    }
                }
                text += "\t";
                if (p.MF.Length > 2)
                {
                    text += p.MF;
                    if (!RangeList[p.Connection].Contains("MF"))
                    {
                        RangeList[p.Connection].Add("MF");
                    }
                }
                text += "\t";
                if (p.HF.Length > 2)
                {
                    text += p.HF;
                    if (!RangeList[p.Connection].Contains("HF"))
                    {
                        RangeList[p.Connection].Add("HF");
                    }
                }
                Log.Add(text);
            }
            return true;
        }
        /// <summary>
        /// Upper-cased inner text of each child node, in document order.
        /// </summary>
        private static List<string> GetXMLitemList(XmlNode node)
        {
            var list = new List<string>();
            foreach (XmlNode larnode in node.ChildNodes)
            {
                list.Add(larnode.InnerText.ToUpper());
            }
            return list;
        }
        /// <summary>
        /// Cell name that marks a free device cell; PresetFreeN, the overwrite prompt and Delete
        /// all compare against it.
        /// </summary>
        public const string EmptyPresetName = "empty";

        /// <summary>
        /// First *.prst file, in the order DOS.FindFiles returns them, whose cleaned name contains
        /// the cleaned preset name; an empty string if none does.
        /// </summary>
        public static string FindPresetFile(string pName)
        {
            var files = DOS.FindFiles("*.prst");
            for (int i = 0; i < files.Length; i++)
            {
                if (Functions.Cleen(files[i]).Contains(Functions.Cleen(pName)))
                {
                    return files[i];
                }
            }
            return "";
        }
        /// <summary>
        /// Returns the chosen path, or an empty string when the dialog is cancelled.
        /// </summary>
        public static string OpenPresetFile(string pName)
        {
            OpenFileDialog d = new OpenFileDialog();
            d.Filter = "Preset files (*.prst)|*.prst|All files (*.*)|*.*";
            d.Title = "Load preset " + pName;
            d.Multiselect = false;
            if (d.ShowDialog() == DialogResult.OK)
            {
                return d.FileName;
            }
            return "";
        }
        /// <summary>
        /// Returns the chosen paths, or an empty array when the dialog is cancelled.
        /// </summary>
        public static string[] OpenPresetFiles()
        {
            OpenFileDialog d = new OpenFileDialog();
            d.Filter = "Preset files (*.prst)|*.prst|All files (*.*)|*.*";
            d.Title = "Load preset";
            d.Multiselect = true;
            if (d.ShowDialog() == DialogResult.OK)
            {
                return d.FileNames;
            }
            return new string[] { };
        }
        /// <summary>
        /// Tries each file in turn into the same cell with the name check on, and stops at the
        /// first file that loads. silent is passed as true, so the final status message is not
        /// shown.
        /// </summary>
        public static bool LoadPresetFromFiles(TCPnet.Device dev, string[] fileNames, int presetN, string pName)
        {
            foreach (var fileName in fileNames)
            {
                Log.Add("LoadPresetFromFile " + fileName);
                if (Presets.LoadPresetFromFile(dev, fileName, presetN, pName, true) != -1)
                {
                    Log.Add("Ok");
                    return true;
                }
                Log.Add("Error");
            }
            return false;
        }
        /// <summary>
        /// Loads the files into consecutive cells starting at presetN. After a load, the next cell
        /// follows the one actually used, which can differ when an overwrite was declined; a failed
        /// load still moves on by one cell. Example: starting at 48, the first file lands in 48 and
        /// the next in 49, then the loop stops because 49 is the last cell.
        /// </summary>
        public static void LoadPresetFromFileList(TCPnet.Device dev, string[] fileNames, int presetN, bool silent)
        {
            foreach (var fileName in fileNames)
            {
                var n = Presets.LoadPresetFromFile(dev, fileName, presetN, "", silent);
                if (n != -1)
                {
                    presetN = n;
                }
                if (0 <= presetN && presetN < 49)
                {
                    presetN++;
                }
                else
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Writes one preset file into device cell presetN and returns the cell used, or -1. The
        /// checks run in this order: arguments, occupied cell, file read, size, parse into
        /// PresetBin, firmware, model, name, and finally the device write.
        /// </summary>
        public static int LoadPresetFromFile(TCPnet.Device dev, string fileName, int presetN, string pName, bool silent)
        {
            if (dev == null)
                return -1;
            if (fileName == "")
                return -1;
            if (presetN < 0 || presetN > 49)
                return -1;
            var existName = dev.PresetNames[presetN];
            // Declining the overwrite moves to the next cell and asks again there; past cell 49
            // the call returns -1. The prompt appears even when silent is true.
            if (existName != EmptyPresetName)
                if (MessageBox.Show("There is preset in cell " + presetN + " " + existName + ". Overwrite it with preset " + pName + " ?",
                    "Warning", MessageBoxButtons.YesNo) == DialogResult.No)
                {
                    presetN++;
                    return Presets.LoadPresetFromFile(dev, fileName, presetN, pName, silent);
                }
            byte[] raw;
            try
            {
                FileStream f = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                raw = new byte[f.Length];
                f.Read(raw, 0, (int)f.Length);
                f.Dispose();
            }
            catch (Exception ex)
            {
                Log.Add("File error : (" + fileName + ") " + ex.Message);
                Log.Show("Preset file error: " + fileName + " (" + ex.Message + ")");
                return -1;
            }
            // 373 is the 42 bytes before the body plus the 331-byte body that PresetBin.RawData
            // cuts out.
            if (raw.Length != 373)
            {
                Log.Show("This file have no preset format. " + fileName);
                return -1;
            }
            // Fills the static PresetBin fields that the checks below and the device write then
            // read.
            if (!PresetBin.RawData(raw))
                return -1;
            if (!CompatibleFW(PresetBin.FW, dev.Pasport.Fw))
            {
                Log.Show("Wrong amplifier firmware");
                Log.Show("dev.FW=" + dev.Pasport.Fw + "  Preset.FW=" + PresetBin.FW);
                return -1;
            }
            if (PresetBin.AmpModel != dev.Model)
            {
                Log.Show("Wrong amplifier model");
                Log.Show("dev.Model=" + dev.Model + "  Preset.Model=" + PresetBin.AmpModel);
                return -1;
            }

            // When a name is given, the file's own preset name must contain it after
            // Functions.Cleen; an empty pName skips this check.
            if (pName != "")
            {
                Log.Add("Preset name: " + Functions.Cleen(PresetBin.PresetName) + " , " + Functions.Cleen(pName));
                if (!Functions.Cleen(PresetBin.PresetName).Contains(Functions.Cleen(pName)))
                {
                    Log.Show("The preset file contains a different preset name: " + PresetBin.PresetName);
                    return -1;
                }
                Log.Add("Ok");
            }
            // The cached cell name is updated only after the device accepts the write.
            if (TCPnet.WritePresetToDevice(dev, PresetBin.Body, presetN, pName.ToUpper()))
            {
                dev.PresetNames[presetN] = PresetBin.PresetName;
                if (silent)
                    return presetN;
                if (pName != "")
                {
                    Log.Show("Preset is loaded in first empty cell.");
                }
                else
                {
                    Log.Show("Preset is loaded in specified cell.");
                }
                return presetN;
            }
            else
            {
                Log.Show("Preset is not loaded.");
            }
            return -1;
        }
        /// <summary>
        /// Every distinct preset name in the catalogue longer than one character, in catalogue
        /// order.
        /// </summary>
        public static string[] Names()
        {
            var ret = new List<string>();
            foreach (Preset preset in PresetList)
            {
                if (preset.FR.Length > 1)
                    ret.Add(preset.FR);
                if (preset.HF.Length > 1)
                    ret.Add(preset.HF);
                if (preset.LF.Length > 1)
                    ret.Add(preset.LF);
                if (preset.MF.Length > 1)
                    ret.Add(preset.MF);
            }
            return ret.ToArray().Distinct().ToArray();
        }
        /// <summary>
        /// Refuses a cell that either channel is using. Otherwise it overwrites the cell with 331
        /// zero bytes, the body size, under the empty marker name.
        /// </summary>
        public static bool Delete(TCPnet.Device dev, int presetN)
        {
            if (dev.CL[0].PresetN == presetN || dev.CL[1].PresetN == presetN)
            {
                MessageBox.Show("You can't delete active preset.");
                return false;
            }
            byte[] BlankPreset = new byte[331];
            return TCPnet.WritePresetToDevice(dev, BlankPreset, presetN, EmptyPresetName);
        }
        /// <summary>
        /// On cancel this returns the text of ExitStatus.CancelByUser, so callers must compare
        /// against that string and not an empty one.
        /// </summary>
        public static string SavePresetFile(string fileName)
        {
            SaveFileDialog d = new SaveFileDialog();
            d.Filter = "Config files (*.prst)|*.prst|All files (*.*)|*.*";
            d.Title = "Save preset";
            d.FileName = fileName;
            if (d.ShowDialog() == DialogResult.OK)
            {
                return d.FileName;
            }
            return ExitStatus.CancelByUser.ToString();
        }
        /// <summary>
        /// Reads the cell from the device, then writes whatever PresetBin.RawData() builds from its
        /// fields. An empty path gives ParametersError without touching the device.
        /// </summary>
        public static ExitStatus SavePresetToFile(TCPnet.Device dev, int presetN, string fileName)
        {
            if (fileName == "")
            {
                return ExitStatus.ParametersError;
            }
            if (TCPnet.ReadPresetData(dev, presetN) == false)
            {
                return ExitStatus.ReadError;
            }
            // Takes PresetBin's static fields after the device read, just as Copy does.
            byte[] data = PresetBin.RawData();
            try
            {
                FileStream f = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Write);
                f.Write(data, 0, data.Length);
                f.Flush();
                f.Close();
                f.Dispose();
            }
            catch (Exception ex)
            {
                Log.Add("File error : (" + fileName + ")");
                Log.Add(ex.Message);
                return ExitStatus.WriteError;
            }
            return ExitStatus.Ok;
        }
        /// <summary>
        /// Copies a device cell into the PresetData clipboard. Good is cleared first and set only
        /// after a successful read, so a failed copy leaves it false; Build and Body are taken from
        /// PresetBin after the read.
        /// </summary>
        public static ExitStatus Copy(TCPnet.Device dev, int pN)
        {
            PresetData.Device = dev;
            PresetData.AmpModel = dev.Model;
            PresetData.AmpFW = dev.Pasport.Fw;
            PresetData.Good = false;
            PresetData.Name = dev.PresetNames[pN];
            if (!TCPnet.ReadPresetData(dev, pN))
            {
                return ExitStatus.ReadError;
            }
            PresetData.Build = PresetBin.Build;
            PresetData.Body = PresetBin.Body;
            PresetData.Good = true;
            return ExitStatus.Ok;
        }
        /// <summary>
        /// The row is the source firmware and the column the target. 0 and 1 match only themselves,
        /// while 2 and 3 accept each other.
        /// </summary>
        private static bool[][] TableFW = new bool[][]{
            new [] { true, false, false, false}, 
            new [] { false, true, false, false }, 
            new [] { false, false, true, true }, 
            new [] { false, false, true, true } 
        };
        /// <summary>
        /// Indices outside 0 to 3 count as incompatible instead of throwing.
        /// </summary>
        public static bool CompatibleFW(int source, int target)
        {
            if (source < 0 || 3 < source)
                return false;
            if (target < 0 || 3 < target)
                return false;
            return TableFW[source][target];
        }
        /// <summary>
        /// Assigns the copied preset name to channel cN. If the target is a different device that
        /// has no preset of that name, the model and firmware are checked first and the copied body
        /// is written into its first free cell. On the device the copy came from, only the channel
        /// name is written.
        /// </summary>
        public static ExitStatus Paste(TCPnet.Device dev, int cN)
        {
            if (PresetData.Device.Equals(dev) == false)
            {
                Log.Add("Preset : Paste : разные усилители");
                if (dev.PresetN(PresetData.Name) == -1)
                {
                    Log.Add("Preset : Paste : no preset " + PresetData.Name);
                    if (PresetData.Device.Model != dev.Model)
                    {
                        return ExitStatus.DifferentModel;
                    }
                    if (!CompatibleFW(PresetData.Device.Pasport.Fw, dev.Pasport.Fw))
                    {
                        return ExitStatus.DifferentFW;
                    }
                    // PresetFreeN returns -1 when the device has no empty cell; then nothing is
                    // written and the paste fails as a write error.
                    int pN = PresetFreeN(dev);
                    if (pN == -1 || TCPnet.WritePresetToDevice(dev, PresetData.Body, pN, PresetData.Name) == false)
                    {
                        Log.Add("Error : WritePresetToDevice devId=" + dev.Id + " PresetName=" + PresetData.Name + " pN=" + pN);
                        return ExitStatus.WriteError;
                    }
                }
            }
            if (TCPnet.WriteChPresetName(dev, cN, PresetData.Name) == false)
            {
                Log.Add("Error : WriteChPresetName devId=" + dev.Id + " cN=" + cN + " PresetName=" + PresetData.Name);
                return ExitStatus.WriteError;
            }
            return ExitStatus.Ok;
        }
        #region LimitConverter
        /// <summary>
        /// Decoded input curve and rebuilt curve from the most recent PickLimitConverter call.
        /// </summary>
        public static double[] LimitDouble = new double[] { };
        public static double[] Peak_lim = new double[] { };
        /// <summary>
        /// Threshold shift indexed [fromVer][toVer] for DC600, DC1200 and DC1208; Convert_3 serves
        /// DC3000 the same way, and other models get no shift.
        /// </summary>
        private static float[][] Convert_124 = new float[][]{
            new float[] {0f, 0f, 0f, 0f},
            new float[] {0f, 0f, 0f, 5.2f},
            new float[] {0f, 0f, 0f, 5.2f},
            new float[] {0f, -5.2f, -5.2f, 0f}
        };
        private static float[][] Convert_3 = new float[][]{
            new float[] {0f, 0f, 0f, 0f},
            new float[] {0f, 0f, 0f, 3.4f},
            new float[] {0f, 0f, 0f, 3.4f},
            new float[] {0f, -3.4f, -3.4f, 0f}
        };
        /// <summary>
        /// Re-derives a 33-point limiter curve for another firmware version. The first 264
        /// characters are 33 values of 8 hex characters each, and a 16-character tail after them is
        /// kept unchanged. Shorter input returns an empty string.
        /// </summary>
        public static string PickLimitConverter(string limitStr, int fromVer, int toVer, AmpModels model)
        {
            if (limitStr.Length < 4 * 33 * 2)
            {
                return "";
            }
            var str64 = limitStr.Substring(0, 264);
            var tail = "";
            if (limitStr.Length >= 280)
                tail = limitStr.Substring(264, 16);
            var n = str64.Length / 8;
            var items = new string[n];
            for (int i = 0; i < n; i++)
            {
                items[i] = str64.Substring(i * 8, 8);
            }
            LimitDouble = new double[n];
            for (int i = 0; i < n; i++)
            {
                LimitDouble[i] = Functions.BytesToDouble5_23(Functions.IntelHexToBytes(items[i]));
                Log.Add("LimitDouble0[" + i + "]=" + LimitDouble[i]);
            }
            // Points are 3 dB apart, starting at -90, and the threshold is taken at the first
            // point not equal to 1. Points 0 to 4 at 1 and point 5 at 0.5 give db = -75 and th1 =
            // -75 + 20 log10(0.5), about -81.02. If all 33 points are 1, th1 stays 0.
            float th1 = 0;
            var j = 0;
            var db = -90;
            while (j < 33)
            {
                if (LimitDouble[j] == 1)
                {
                    db += 3;
                }
                else
                {
                    th1 = (float)(db + 20 * Math.Log10(LimitDouble[j]));
                    break;
                }
                j++;
            }
            Log.Add("LimitConverter TH1=" + th1);
            // For the listed models, fromVer and toVer must each be 0 to 3, the size of the
            // tables.
            switch (model)
            {
                case AmpModels.DC600:
                case AmpModels.DC1200:
                case AmpModels.DC1208:
                    th1 += Convert_124[fromVer][toVer];
                    break;
                case AmpModels.DC3000:
                    th1 += Convert_3[fromVer][toVer];
                    break;
            }
            Log.Add("LimitConverter TH2=" + th1);
            // Rebuilds the curve from th1: points at or below it are 1, and higher points fall
            // off. With th1 = -81.02, the points at -90, -87 and -84 are 1, and point 5 at -75 is
            // 10^(-6.02/20), about 0.5, which matches the input.
            Peak_lim = new double[33];
            db = -90;
            j = 0;
            while (j < 33)
            {
                if (db <= th1)
                {
                    Peak_lim[j] = 1;
                }
                else
                {
                    Peak_lim[j] = Math.Pow(10, (th1 - db) / 20);
                }
                j++;
                db += 3;
            }
            var ret = "";
            for (int i = 0; i < 33; i++)
            {
                ret += Functions.DoubleToStr5_23(Peak_lim[i]);
            }
            return ret + tail;
        }
        #endregion

        #region PresetBin
        /// <summary>
        /// Holds the fields of the last parsed preset image as shared static state; each
        /// RawData(byte[]) call overwrites them.
        /// </summary>
        public static class PresetBin
        {
            public static int AmpNameSize;
            private static AmpModels ampModel;
            public static int FW;
            public static byte[] Build;
            public static byte[] Reserve;
            public static int PresetNameSize;
            public static string PresetName;
            public static byte[] Body;
            /// <summary>
            /// Setting the model also sets AmpNameSize to the length of its name.
            /// </summary>
            public static AmpModels AmpModel
            {
                get
                {
                    return ampModel;
                }
                set
                {
                    ampModel = value;
                    AmpNameSize = value.ToString().Length;
                }
            }
            /// <summary>
            /// Parses a 373-byte file image. Byte 0 is the amp name length and the name starts at
            /// byte 1; firmware is byte 11, Build is 6 bytes at 12, and the 331-byte Body starts at
            /// 42. Bytes 18 to 41 are not read. Body byte 0 gives the preset name length, and the
            /// name follows it.
            /// </summary>
            public static bool RawData(byte[] data)
            {
                AmpNameSize = data[0];
                int begin = 1;
                var ampName = Encoding.UTF8.GetString(Functions.Cut(data, begin, AmpNameSize));
                // The name must spell an AmpModels member exactly; if it doesn't, false is
                // returned with AmpNameSize already changed.
                if (!Enum.IsDefined(typeof(AmpModels), ampName))
                {
                    Log.Show("Unsupported amplifier model: " + ampName, "Error");
                    return false;
                }
                AmpModel = (AmpModels)Enum.Parse(typeof(AmpModels), ampName);

                FW = data[11];
                Build = Functions.Cut(data, 12, 6);
                Body = Functions.Cut(data, 42, 331);
                PresetNameSize = Body[0];
                PresetName = Encoding.UTF8.GetString(Functions.Cut(Body, 1, PresetNameSize));
                return true;
            }
            /// <summary>
            /// Builds an image using the same offsets the parser reads.
            /// </summary>
            public static byte[] RawData()
            {
                byte[] ret = new byte[331];
                ret[0] = (byte)AmpModel.ToString().Length;

                ret = Functions.Update(ret, Encoding.UTF8.GetBytes(AmpModel.ToString()), 1);
                ret[11] = (byte)FW;
                ret = Functions.Update(ret, Build, 12);
                ret = Functions.Update(ret, Body, 42);
                return ret;
            }
        }
        #endregion
        #region PresetData
        /// <summary>
        /// Clipboard filled by Copy and read by Paste; Good tells whether the last copy's device
        /// read succeeded.
        /// </summary>
        public static class PresetData
        {
            public static bool Good;
            public static TCPnet.Device Device;
            public static string Name;
            public static byte[] Build;
            public static AmpModels AmpModel;
            public static int AmpFW;
            public static byte[] Body;
        }
        #endregion
    }
}
