using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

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
        /// The firmware images: one per model and chip in the folder Firmware beside the program,
        /// named MODEL_CP.bin (control processor, XMEGA) or MODEL_AP.bin (audio processor, ADAU),
        /// e.g. DC600_CP.bin. An image's first 3 bytes are its build, as the amplifier keeps its
        /// builds at EEPROM 0x7FE0: CP build (3 bytes), then AP build (3 bytes).
        /// </summary>
        public static string Folder = Path.Combine(Application.StartupPath, "Firmware");
        private const int AddrBuild = 0x7FE0;
        private const int BlockSize = 128;
        /// <summary>
        /// EEPROM copy of DSP parameter 0 (parameter n at n*4+70, as the program reads them). A .bac
        /// backup is the image of these copies from parameter 0 on, 4 bytes each.
        /// </summary>
        private const int AddrParameters = 70;

        private static string Name(TCPnet.Chip chip)
        {
            return chip == TCPnet.Chip.XMEGA__0x77 ? "CP" : "AP";
        }

        public static string ImageFile(AmpModels model, TCPnet.Chip chip)
        {
            return Path.Combine(Folder, model + "_" + Name(chip) + ".bin");
        }

        /// <summary>
        /// The build of the model's image for the chip, or null when there is none.
        /// </summary>
        private static Build ImageBuild(AmpModels model, TCPnet.Chip chip)
        {
            string file = ImageFile(model, chip);
            if (!File.Exists(file))
                return null;
            return new Build(Functions.Cut(File.ReadAllBytes(file), 0, 3));
        }

        /// <summary>
        /// Runs a job on its own thread once the progress form is shown (its handlers need the
        /// form's handle), then reports 100, which closes the form.
        /// </summary>
        private static void Start(ThreadStart job)
        {
            Thread thread = new Thread(() =>
            {
                while (!Interface.UpdateFormShown)
                    Thread.Sleep(10);
                job();
                Progress(100);
            });
            thread.Name = "FirmwareThread";
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Progress(int percent)
        {
            ProgressEvent?.Invoke(percent);
        }

        /// <summary>
        /// Reports a failed step to the user and in the log.
        /// </summary>
        private static bool Fail(string text)
        {
            Log.Add(text);
            Cinema.Log.Show(text, "Error !");
            return false;
        }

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

            /// <summary>
            /// Lists each connected amplifier with the builds read from it (EEPROM 0x7FE0) and
            /// those of the images for its model. The passport gives the versions: its HW version
            /// stands for the CP and its FW version for the AP.
            /// </summary>
            public static void FindUpdatesHandle()
            {
                AmpDict.Clear();
                foreach (TCPnet.Device dev in TCPnet.DeviceList.Values)
                {
                    AMP amp = new AMP();
                    amp.Id = dev.Id;
                    amp.Model = dev.Model;
                    amp.Serial = dev.Pasport.Serial;
                    amp.MegaVer_pas = dev.Pasport.Hw;
                    amp.AdauVer = dev.Pasport.Fw;
                    TCPnet.Answer answer = TCPnet.ReadEEPROM(dev.Id, AddrBuild, 6);
                    if (!answer.Error)
                    {
                        amp.MegaBuild = new Build(Functions.Cut(answer.Data, 0, 3));
                        amp.AdauBuild = new Build(Functions.Cut(answer.Data, 3, 3));
                    }
                    amp.MegaNewBuild = ImageBuild(amp.Model, TCPnet.Chip.XMEGA__0x77);
                    amp.AdauNewBuild = ImageBuild(amp.Model, TCPnet.Chip.ADAU___0x68);
                    AmpDict[amp.Id] = amp;
                    OnDataUpdated?.Invoke(AmpDict.Count);
                }
            }

            /// <summary>
            /// Updates the ticked chips: first the control processors (HWupdate), then the audio
            /// processors (FWupdate); both flags are reset when the run ends.
            /// </summary>
            public static void StartFromUpdateTable()
            {
                Start(() =>
                {
                    foreach (AMP amp in AmpDict.Values)
                        if (HWupdate && amp.MegaUpdate)
                        {
                            XMEGA.Amp = amp;
                            XMEGA.Transfer(TCPnet.Chip.XMEGA__0x77);
                        }
                    foreach (AMP amp in AmpDict.Values)
                        if (FWupdate && amp.AdauUpdate)
                        {
                            XMEGA.Amp = amp;
                            XMEGA.Transfer(TCPnet.Chip.ADAU___0x68);
                        }
                    HWupdate = FWupdate = false;
                });
            }

            /// <summary>
            /// Writes each marked amplifier's .bac file back to the EEPROM copies of its DSP
            /// parameters (see AddrParameters), from which the DSP starts.
            /// </summary>
            public static void RestoreParameters()
            {
                Start(() =>
                {
                    foreach (AMP amp in AmpDict.Values)
                        if (amp.AdauRestore)
                        {
                            byte[] data = File.ReadAllBytes(amp.AdauFileName);
                            Log.Add("Restore ID=" + amp.Id + " from " + amp.AdauFileName + ": " + data.Length + " bytes");
                            for (int n = 0; n < data.Length; n += BlockSize)
                            {
                                if (!TCPnet.WriteEEPROM(amp.Id, AddrParameters + n, Functions.Cut(data, n, Math.Min(BlockSize, data.Length - n))))
                                {
                                    Fail("Amplifier ID=" + amp.Id + ": the parameters were not restored.");
                                    break;
                                }
                                Progress(Functions.Percent(n + BlockSize, data.Length + BlockSize));
                            }
                        }
                });
            }
        }

        /// <summary>
        /// The amplifier's boot loader, which takes a new image for its CP or AP, in the program's
        /// MAG-NET frames to the amplifier's id:
        /// SwitchToBL (XMEGA 167 &lt;- E9, not answered) restarts the amplifier in its boot loader,
        /// where reading XMEGA 167 gives E9 (CheckBLmode). The image goes in W frames of 128 bytes
        /// to the chip (XMEGA for the CP, ADAU for the AP) at address = block number; reading 3
        /// bytes at 0xFFFF of that chip gives the CRC-24 (Crc24, most significant byte first) of
        /// what it received; W XMEGA 0xFFFF &lt;- 00 leaves the boot loader, which installs the
        /// image and keeps its build (0x7FE0 CP, 0x7FE3 AP). After a failed check the amplifier
        /// stays in its boot loader, where Update(id) restores its CP.
        /// </summary>
        public static class XMEGA
        {
            public delegate void ShowBLDelegate(bool show);
            public static event ShowBLDelegate ShowBLevent;

            public static AMP Amp = new AMP();
            private const int AddrBL = 167;
            private const int AddrCheck = 0xFFFF;

            /// <summary>
            /// Restores the CP of amplifier id, which may be found by nothing but its id.
            /// </summary>
            public static void Update(int id)
            {
                Amp = new AMP();
                Amp.Id = id;
                Start(UpdateThreadHandle);
            }

            /// <summary>
            /// Reads the boot loader flag of Amp.Id; the answer's serial also gives Amp its model.
            /// </summary>
            public static void CheckBLmode()
            {
                TCPnet.Answer answer = TCPnet.ReadDevice(Amp.Id, TCPnet.Chip.XMEGA__0x77, new TCPnet.Address(TCPnet.AddressMethod.Direct, AddrBL, 1));
                Amp.BLmode = !answer.Error && answer.Data[0] == 0xE9;
                if (!answer.Error)
                {
                    Amp.Serial = answer.Serial;
                    Amp.Model = (AmpModels)answer.Serial[0];
                }
                Log.Add("ID=" + Amp.Id + " boot loader mode: " + Amp.BLmode);
            }

            public static void UpdateThreadHandle()
            {
                Log.Add("Restore CP of ID=" + Amp.Id);
                Transfer(TCPnet.Chip.XMEGA__0x77);
            }

            /// <summary>
            /// Sends the image of Amp's model for the chip through the boot loader. True when the
            /// check passed and the amplifier left its boot loader with the image.
            /// </summary>
            public static bool Transfer(TCPnet.Chip chip)
            {
                TCPnet.UpdateMode = true;
                try
                {
                    CheckBLmode();
                    if (!Amp.BLmode)
                    {
                        TCPnet.SwitchToBL(Amp.Id);
                        CheckBLmode();
                    }
                    ShowBLevent?.Invoke(Amp.BLmode);
                    if (!Amp.BLmode)
                        return Fail("Amplifier ID=" + Amp.Id + " did not start its boot loader.");
                    string file = ImageFile(Amp.Model, chip);
                    if (!File.Exists(file))
                        return Fail("No firmware image " + file);
                    byte[] image = File.ReadAllBytes(file);
                    Log.Add("ID=" + Amp.Id + " " + Name(chip) + " image " + file + ": " + image.Length + " bytes");
                    Crc24 crc = new Crc24();
                    int blocks = (image.Length + BlockSize - 1) / BlockSize;
                    for (int n = 0; n < blocks; n++)
                    {
                        byte[] block = Functions.Cut(image, n * BlockSize, Math.Min(BlockSize, image.Length - n * BlockSize));
                        foreach (byte b in block)
                            crc.Update(b);
                        if (!TCPnet.WriteDevice(Amp.Id, TCPnet.WriteMode.W, chip, n, block, false))
                            return Fail("Amplifier ID=" + Amp.Id + ": block " + n + " of the image was not written.");
                        Progress(Functions.Percent(n + 1, blocks + 1));
                    }
                    TCPnet.Answer answer = TCPnet.ReadDevice(Amp.Id, chip, new TCPnet.Address(TCPnet.AddressMethod.Direct, AddrCheck, 3));
                    int received = answer.Error ? -1 : Functions.BytesToInt(answer.Data, false);
                    Log.Add("CRC image=" + crc.Value.ToString("x6") + " received=" + received.ToString("x6"));
                    if (received != crc.Value)
                        return Fail("Amplifier ID=" + Amp.Id + ": the check of the new " + Name(chip) + " image failed. The amplifier stays in its boot loader.");
                    TCPnet.WriteXMEGA(Amp.Id, AddrCheck, new byte[] { 0 });
                    Amp.BLmode = false;
                    ShowBLevent?.Invoke(Amp.BLmode);
                    Log.Add("ID=" + Amp.Id + " " + Name(chip) + " updated to build " + new Build(Functions.Cut(image, 0, 3)).ToString());
                    return true;
                }
                finally
                {
                    TCPnet.UpdateMode = false;
                }
            }
        }
    }
}
