/*
 * Maps amplifier channel layouts between three forms: a display name, a two-byte code read from
 * the device, and a command string from TCPnet.AmpModeEnumStr. The static constructor fills a
 * fixed table of ten entries. Lookups walk that table by name (Find), by byte code (Get(byte[])),
 * or by a command key built from free text (Parce). Read fetches the device's current code and
 * caches the match in a static field that Get() reuses. Set only sends a command and leaves that
 * cache unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cinema
{
    /// <summary>
    /// Системы усилителя
    /// </summary>
    public static class AudioSystem
    {

        /// <summary>
        /// One immutable table entry; Bytes is compared with device data, and Command is the string
        /// that SendAmpMode sends.
        /// </summary>
        public class System
        {
            public string Name { get; }
            public byte[] Bytes { get; }
            public string Command { get; }
            public System(string name, byte[] value, string command)
            {
                Name = name;
                Bytes = value;
                Command = command;
            }

        }

        static System system = null;
        static List<System> SystemList;
        /// <summary>
        /// In the table, analog codes carry the channel count in the first byte and digital codes
        /// add 0x40 to it; for example, Analog 4.0 is {4,0} and Digital 4.0 is {0x44,0}. The second
        /// byte is 1 only for the .1 layouts.
        /// </summary>
        static AudioSystem()
        {
            SystemList =  new List<System>();
            SystemList.Add(new System("Analog 2.0", new byte[] { 2, 0 }, TCPnet.AmpModeEnumStr.a20.ToString()));
            SystemList.Add(new System("Analog 2.1", new byte[] { 2, 1 }, TCPnet.AmpModeEnumStr.a21.ToString()));
            SystemList.Add(new System("Analog 4.0", new byte[] { 4, 0 }, TCPnet.AmpModeEnumStr.a40.ToString()));
            SystemList.Add(new System("Analog 5.1", new byte[] { 5, 1 }, TCPnet.AmpModeEnumStr.a51.ToString()));
            SystemList.Add(new System("Analog 7.1", new byte[] { 7, 1 }, TCPnet.AmpModeEnumStr.a71.ToString()));
            SystemList.Add(new System("Digital 2.0", new byte[] { 0x42, 0 }, TCPnet.AmpModeEnumStr.d20.ToString()));
            SystemList.Add(new System("Digital 2.1", new byte[] { 0x42, 1 }, TCPnet.AmpModeEnumStr.d21.ToString()));
            SystemList.Add(new System("Digital 4.0", new byte[] { 0x44, 0 }, TCPnet.AmpModeEnumStr.d40.ToString()));
            SystemList.Add(new System("Digital 5.1", new byte[] { 0x45, 1 }, TCPnet.AmpModeEnumStr.d51.ToString()));
            SystemList.Add(new System("Digital 7.1", new byte[] { 0x47, 1 }, TCPnet.AmpModeEnumStr.d71.ToString()));

        }

        /// <summary>
        /// Список всех систем
        /// </summary>
        /// <returns></returns>
        public static string[] SystemAll()
        {
            // Names come back in table order, analog entries first.
            string[] rezult = new string[SystemList.Count()];
            for (int i = 0; i < SystemList.Count(); i++)
                rezult[i] = SystemList[i].Name;
            return rezult;
        }

        /// <summary>
        /// Exact, case-sensitive name match; a miss is logged and yields null.
        /// </summary>
        private static System Find(string sysName)
        {
            foreach (System es in SystemList)
                if (es.Name == sysName)
                    return es;
            Log.Add("System seek error "+ sysName);
            return null;
        }
        private static System Get(byte[] data)
        {
            // Both arrays go through BytesToInt with the same flag, so the match compares like
            // with like; an unknown code is logged in hex and yields null.
            int temp = Functions.BytesToInt(data, false);
            foreach (System es in SystemList)
                if (Functions.BytesToInt(es.Bytes, false) == temp)
                    return es;
            Log.Add("System Find error "+Functions.BytesToHex(data));
            return null;
        }

        public static System Get()
        {
            // The first call reads the device. If that read fails or returns an unknown code, the
            // cache stays null, so the next call reads again.
            if (system == null)
                Read();
            return system;
        }

        public static System Read()
        {
            TCPnet.Address addr = new TCPnet.Address(TCPnet.AddressMethod.Direct, 6, 2);
            Log.Add("AudioSystem.Read");
            TCPnet.Answer ans = TCPnet.ReadDevice( 0, TCPnet.Chip.XMEGA__0x77, addr);
            // On a transport error a message box is shown and the cached entry is left untouched.
            if (ans.Error)
            {
                Log.Show("AudioSystem Read error");
                return null;
            }
            system = Get(ans.Data);
            return system;
        }



        /// <summary>
        /// Установить систему 
        /// </summary>
        /// <param name="sysName">Имя системы</param>
        /// <returns></returns>
        public static bool Set(string sysName)
        {
            System es = Find(sysName);
            if(es==null)
                return false;

            // Only the command is sent; Get() keeps returning the earlier cached entry until Read
            // is called.
            TCPnet.SendAmpMode(es.Command);
            return true;

        }


        /// <summary>
        /// Найти заданную
        /// </summary>
        /// <param name="text">Строка</param>
        /// <returns></returns>
        public static System Parce(string text)
        {
            // The key prefix is chosen by precedence X, then D, then A, and text with none of
            // these letters yields null. For example, "Digital 5.1" becomes "DIGITAL 5.1", which
            // contains D, so the prefix is "d".
            string req = "";
            text = text.ToUpper();
            if (text.Contains("X"))
                req += "x";
            else
            if (text.Contains("D"))
                req += "d";
            else
            if (text.Contains("A"))
                req += "a";
            else
                return null;


            // Removing separators lets "5.1" and "5,1" both become "51", which gives the key "d51"
            // in the example above. Every digit pair present is appended, so text naming two
            // layouts builds a key that equals no Command.
            text = text.Replace(".", "");
            text = text.Replace(",", "");

            if (text.Contains("20"))
                req += 20;
            if (text.Contains("21"))
                req += 21;
            if (text.Contains("40"))
                req += 40;
            if (text.Contains("51"))
                req += 51;
            if (text.Contains("71"))
                req += 71;

            // Parce matches on Command, not Name, so the key must equal an AmpModeEnumStr name
            // exactly.
            foreach (System es in SystemList)
                if (es.Command == req)
                    return es;
            Log.Add("System seek error " + req);
            return null;
        }

    }
}
