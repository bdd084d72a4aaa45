/*
 * Holds the program's settings in one shared static DataClass instance and keeps them as XML in
 * config.ini in the working directory. Load reads the file into Data, replacing the whole
 * instance. If no file is found, Load calls Save to write the current defaults, so a file exists
 * afterwards. Both methods build an XmlSerializer for DataClass, so its public fields are what
 * gets stored and restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using static Cinema.Interface;

namespace Cinema
{
    /// <summary>
    /// Реквизиты
    /// </summary>
    public static class AppConfig
    {
        /// <summary>Данные конфигурации</summary>
        public static DataClass Data = new DataClass();

        /// <summary>
        /// Данные
        /// </summary>
        public class DataClass
        {
            public Style InterfaceVer;
            public SystemUnits SystemUnit;
            /// <summary>
            /// XmlSerializer builds a fresh DataClass and sets only the elements present in the
            /// file, so an older file without this element keeps true.
            /// </summary>
            public bool ColorLight = true;
            public List<string> IpList = new List<string>();
            /// <summary>Where UDP requests go: the broadcast address, or one module's address.</summary>
            public string UdpAddress = "255.255.255.255";
        }

        /// <summary>
        /// Загрузить
        /// </summary>
        public static void Load()
        {
            string filename = "config.ini";
            Log.Add("Open project data from file " + filename);
            // When FindFiles finds no match, the defaults are written and Load returns without
            // reading, leaving Data as it was.
            if ((DOS.FindFiles(filename).Count()) == 0)
            {
                Save();
                return;
            }
            XmlSerializer formatter = new XmlSerializer(typeof(DataClass));
            using (FileStream fs = new FileStream(filename, FileMode.OpenOrCreate))
            {
                Data = (DataClass)formatter.Deserialize(fs);

            }
        }


        /// <summary>
        /// Сохранить
        /// </summary>
        public static void Save()
        {
            string filename = "config.ini";
            Log.Add("Save config data to file " + filename);
            XmlSerializer formatter = new XmlSerializer(typeof(DataClass));
            // FileMode.Create truncates an existing file, so a shorter XML body leaves no stale
            // tail from the previous save.
            using (FileStream fs = new FileStream(filename, FileMode.Create))
            {
                formatter.Serialize(fs, Data);
            }
        }

    }
}
