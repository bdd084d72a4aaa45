using System;
using System.Collections.Generic;
using System.Windows.Forms;

using AcousticBandTypes = Cinema.Drawing.BandTypes;

namespace Cinema {
    /// <summary>
    /// Группа акустических систем.
    /// </summary>
    public class GroupClass {
        /// <summary>
        /// Название группы.
        /// </summary>
        public  string Name;
        /// <summary>
        /// Список акустических систем.
        /// </summary>
        public List<Acoustic> AcousticList = new List<Acoustic>();
        /// <summary>
        /// AcousticList starts as an empty list for every new group, so acoustics can be added
        /// right after construction.
        /// </summary>
        public GroupClass(string name) {
            Name = name;
        }
    }
    /// <summary>
    /// Акустическая система.
    /// </summary>
    public class Acoustic {
        /// <summary>
        /// Название акустической системы для отображения.
        /// </summary>
        public  string Name;
        /// <summary>
        /// Модель акустической системы.
        /// </summary>
        public  string Model;
        /// <summary>
        /// Список частотных полос.
        /// </summary>
        public List<AcousticBand> BandList;
        /// <summary>
        /// BandList is not created here and stays null until assigned, unlike AcousticList in
        /// GroupClass, so callers must set it before adding bands.
        /// </summary>
        public Acoustic(string name, string model) {
            Name = name;
            Model = model;
        }
    }
    /// <summary>
    /// Частотная полоса акустической системы.
    /// </summary>
    public class AcousticBand {
        public string Name;
        public AcousticBandTypes Type;
        /// <summary>
        /// FreqBottom and FreqTop are not set by the constructor and default to 0 until assigned;
        /// nothing here checks that the bottom is below the top.
        /// </summary>
        public int FreqBottom;
        public int FreqTop;
        public AcousticBand(string name, AcousticBandTypes type) {
            Name = name;
            Type = type;
        }
    }
}
