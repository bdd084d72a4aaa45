using System.Collections.Generic;

namespace Cinema
{
    /// <summary>
    /// Models and versions the program supports, and the firmware updater of the amplifiers'
    /// control processor (CP, XMEGA) and audio processor (AP, ADAU).
    /// </summary>
    public static class Firmware
    {
        public delegate void ProgressDelegate(int percent);
        public static event ProgressDelegate ProgressEvent;

        public static List<string> Log = new List<string>();

        public static AmpTypes AmpType = AmpTypes.DC;

        /// <summary>
        /// Expected hardware version, indexed by model code (passport serial byte 0, the value of
        /// AmpModels).
        /// </summary>
        public static int[] VersionTab = new int[] { 0, 1, 1, 1, 1 };

        public static bool IsModelOk(int modelCode)
        {
            return modelCode > (int)AmpModels.DC000 && modelCode < VersionTab.Length;
        }

        public static void SetAmpType(AmpTypes type)
        {
            AmpType = type;
        }

        /// <summary>
        /// One amplifier's row of the update table.
        /// </summary>
        public class AMP
        {
            public int Id;
            public AmpModels Model;
            public byte[] Serial;
            public int MegaVer_pas;
            public Build MegaBuild;
            public Build MegaNewBuild;
            public bool MegaNewBuildFound;
            public int AdauVer;
            public Build AdauBuild;
            public Build AdauNewBuild;
            public bool MegaUpdate;
            public bool AdauUpdate;
            public bool AdauRestore;
            public string AdauFileName;
            public bool BLmode;
        }

        public static class Update
        {
            public delegate void DataUpdatedDelegate(int n);
            public static event DataUpdatedDelegate OnDataUpdated;

            public static Dictionary<int, AMP> AmpDict = new Dictionary<int, AMP>();
            public static bool HWupdate;
            public static bool FWupdate;

            public static void FindUpdatesHandle()
            {
            }

            public static void StartFromUpdateTable()
            {
            }

            public static void RestoreParameters()
            {
            }
        }

        public static class XMEGA
        {
            public delegate void ShowBLDelegate(bool show);
            public static event ShowBLDelegate ShowBLevent;

            public static AMP Amp = new AMP();

            public static void Update(int id)
            {
            }

            public static void CheckBLmode()
            {
            }

            public static void UpdateThreadHandle()
            {
            }
        }
    }
}
