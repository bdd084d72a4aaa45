/*
 * Keeps a table of three-character channel type codes packed end to end in one string, so a code's
 * type number is its character offset divided by 3. The table starts as the ten base codes; Add
 * can extend it and Reset restores it. The remaining methods map a device's selector settings to a
 * type number and group types into four pairs (L/R, C/LFE, LSS/RSS, LRS/RRS), so the two channels
 * of a device can be checked against each other.
 */
namespace Cinema
{
    using System.Collections.Generic;

    using static TCPnet;

    public static class ChannelTypes
    {
        /// <summary>
        /// Each code is padded with spaces to exactly three characters, so the type numbers are
        /// L=0, R=1, C=2, LFE=3, LSS=4, RSS=5, LRS=6, RRS=7, AN1=8, AN2=9.
        /// </summary>
        public const string BaseTypes = "L  R  C  LFELSSRSSLRSRRSAN1AN2";

        /// <summary>
        /// The values equal the two-digit codes in selectors, one per base type from L to RRS, in
        /// the same order.
        /// </summary>
        private enum SelectorTypes
        {
            L = 12,

            R,

            C = 22,

            LFE,

            LSS = 32,

            RSS,

            LRS = 42,

            RRS,
        }

        /// <summary>
        /// Each entry takes three characters (two digits and a space), so an entry's offset divided
        /// by 3 is the type number from L (0) to RRS (7).
        /// </summary>
        private static string selectors = "12 13 22 23 32 33 42 43 ";

        public static string[] BaseTypesArray = new[]
            {
                "L  ", "R  ", "C  ", "LFE", "LSS", "RSS", "LRS", "RRS", "AN1", "AN2"
            };

        /// <summary>
        /// Shared, mutable type table: Add appends to it, Reset sets it back to BaseTypes, and
        /// Types, Type, TypeN, TypesContains and Count all read it.
        /// </summary>
        private static string _types = BaseTypes;

        /// <summary>
        /// Compares the channel's position among the first eight base codes with the number derived
        /// from the selectors; for example, type "C  " sits at offset 6, giving 2, and selector
        /// code 22 also gives 2, so the check passes.
        /// </summary>
        public static bool SelectorCheck(Device.Channel chan)
        {
            return "L  R  C  LFELSSRSSLRSRRS".IndexOf(chan.Type) / 3 == ChannelTypes.SelectorN(chan);
        }

        /// <summary>
        /// Builds a two-digit code with DSelector/2 as the tens digit and ASelector as the units
        /// digit. For example, DSelector 4 and ASelector 3 give 2*10+3 = 23, which is found at
        /// offset 9 of selectors, so the result is 3 (LFE).
        /// </summary>
        public static int SelectorN(Device.Channel chan)
        {
            int code = chan.Device.DSelector / 2 * 10 + chan.ASelector;
            return ChannelTypes.selectors.IndexOf(code.ToString()) / 3;
        }

        public static string Types => _types;

        public static string TypesArray
        {
            get
            {
                var array = new string[Count];
                for (int i = 0; i < Count; i++)
                {
                    array[i] = Types.Substring(i * 3, 3);
                }

                return _types;
            }
        }

        public static void Reset()
        {
            _types = BaseTypes;
        }

        /// <summary>
        /// Trims the spaces, pads the code and then cuts it to three characters, so "X" becomes "X
        /// " and "ABCD" becomes "ABC". A code already present is not added again.
        /// </summary>
        public static void Add(string newType)
        {
            newType = (newType.Trim(' ') + "   ").Substring(0, 3);
            if (_types.IndexOf(newType) < 0)
            {
                _types += newType;
            }
        }

        /// <summary>
        /// A negative n, or one at or past Count, makes Substring throw, and the catch turns that
        /// into an empty string.
        /// </summary>
        public static string Type(int n)
        {
            try
            {
                return Types.Substring(n * 3, 3);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The argument is padded to three characters first, so "L" is looked up as "L  ". The
        /// result is the type number, or -1 when the code is not in the table.
        /// </summary>
        public static int TypeN(string type)
        {
            int index = _types.IndexOf((type + "   ").Substring(0, 3));
            if (index == -1)
            {
                return index;
            }

            return index / 3;
        }

        public static int Count => _types.Length / 3;

        private static List<string> ChTypeStr => new List<string>(new[]
            {
                "L  ", "R  ", "C  ", "LFE", "LSS", "RSS", "LRS", "RRS", "AN1", "AN2"
            });

        public static bool BaseTypesContains(string type)
        {
            return BaseTypes.Contains((type + "   ").Substring(0, 3));
        }

        public static bool TypesContains(string type)
        {
            return Types.Contains((type + "   ").Substring(0, 3));
        }

        /// <summary>
        /// Only the eight speaker types 0..7 belong to a pair, and the pair is numbered from 0:
        /// L/R=0, C/LFE=1, LSS/RSS=2, LRS/RRS=3. AN1, AN2, added types and -1 all give -1.
        /// </summary>
        public static int GetPair(int n)
        {
            if (n < 0)
            {
                return -1;
            }

            if (n > 7)
            {
                return -1;
            }

            return n / 2;
        }

        /// <summary>
        /// When the first channel's pair is valid, it wins even if the second channel's pair
        /// differs. The second channel's pair is used only when the first is invalid, and -1 is
        /// returned when neither is valid.
        /// </summary>
        public static int GetPair(Device dev)
        {
            int pair = ChannelTypes.GetPair(dev.CL[0].TypeN);
            int pair2 = ChannelTypes.GetPair(dev.CL[1].TypeN);
            if (pair == pair2 && 0 <= pair && pair <= 3)
            {
                return pair;
            }

            if (0 <= pair && pair <= 3)
            {
                return pair;
            }

            if (0 <= pair2 && pair2 <= 3)
            {
                return pair2;
            }

            return -1;
        }

        /// <summary>
        /// True when both codes fall in the same group; for example, "L  " with "R  ", or "LSS"
        /// with "LSS".
        /// </summary>
        public static bool Pair(string ch1, string ch2)
        {
            return ChannelTypes.Pair1(ch1, ch2) || ChannelTypes.Pair2(ch1, ch2) || ChannelTypes.Pair3(ch1, ch2)
                   || ChannelTypes.Pair4(ch1, ch2);
        }

        public static int SelectorPair(Device dev)
        {
            return dev.DSelector / 2;
        }

        /// <summary>
        /// Numbers pairs from 1, unlike GetPair, which starts at 0. For example, LSS (TypeN 4)
        /// gives 4/2+1 = 3, so only pair 3 passes.
        /// </summary>
        public static bool Good(int pair, Device.Channel chan)
        {
            return chan.TypeN != -1 && pair == chan.TypeN / 2 + 1;
        }

        /// <summary>
        /// Only logs the device's selector pair and the channel's pair for comparison; it always
        /// returns true.
        /// </summary>
        public static bool SelectorType(Device.Channel chan)
        {
            Log.Add(string.Format("SelectorType : D({0})DSelector={1}", chan.Device.Id, chan.Device.DSelector));
            Log.Add(string.Format("SelectorType : C({0}) TypeN={1}", chan.Id, chan.TypeN));
            Log.Add(string.Format("SelectorType : DPair={0}", chan.Device.DSelector / 2));
            Log.Add(string.Format("SelectorType : CPair={0}", chan.TypeN / 2 + 1));
            return true;
        }

        /// <summary>
        /// Logs both channels through SelectorType; because that method always returns true, so
        /// does this one.
        /// </summary>
        public static bool PairSelector(Device device)
        {
            return ChannelTypes.SelectorType(device.CL[0]) && ChannelTypes.SelectorType(device.CL[1]);
        }

        public static bool Pair1(Device device)
        {
            return ChannelTypes.Pair1(device.CL[0].Type, device.CL[1].Type);
        }

        public static bool Pair2(Device device)
        {
            return ChannelTypes.Pair2(device.CL[0].Type, device.CL[1].Type);
        }

        public static bool Pair3(Device device)
        {
            return ChannelTypes.Pair3(device.CL[0].Type, device.CL[1].Type);
        }

        public static bool Pair4(Device device)
        {
            return ChannelTypes.Pair4(device.CL[0].Type, device.CL[1].Type);
        }

        /// <summary>
        /// The group string holds both codes of the pair back to back, and each code is tested by
        /// substring search. Pair2, Pair3 and Pair4 work the same way over their own group strings.
        /// </summary>
        public static bool Pair1(string ch1, string ch2)
        {
            string text = "L  R  ";
            if (text.Contains(ch1) && text.Contains(ch2))
            {
                return true;
            }

            return false;
        }

        public static bool Pair2(string ch1, string ch2)
        {
            string text = "C  LFE";
            if (text.Contains(ch1) && text.Contains(ch2))
            {
                return true;
            }

            return false;
        }

        public static bool Pair3(string ch1, string ch2)
        {
            string text = "LSSRSS";
            if (text.Contains(ch1) && text.Contains(ch2))
            {
                return true;
            }

            return false;
        }

        public static bool Pair4(string ch1, string ch2)
        {
            string text = "LRSRRS";
            if (text.Contains(ch1) && text.Contains(ch2))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The one-argument forms test whether a single code belongs to the group, using the same
        /// substring search.
        /// </summary>
        public static bool Pair1(string ch)
        {
            return "L  R  ".Contains(ch);
        }

        public static bool Pair2(string ch)
        {
            return "C  LFE".Contains(ch);
        }

        public static bool Pair3(string ch)
        {
            return "LSSRSS".Contains(ch);
        }

        public static bool Pair4(string ch)
        {
            return "LRSRRS".Contains(ch);
        }

        /// <summary>
        /// Returns the text naming the group a code belongs to; it expects the padded
        /// three-character form, and any other input gives "-".
        /// </summary>
        public static string PairWith(string ch)
        {
            switch (ch)
            {
                case "L  ":
                case "R  ":
                    return "L or R";
                case "C  ":
                case "LFE":
                    return "C or LFE";
                case "LSS":
                case "RSS":
                    return "LSS or RSS";
                case "LRS":
                case "RRS":
                    return "LRS,RRS";
                default:
                    return "-";
            }
        }
    }
}
