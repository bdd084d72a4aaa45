/*
 * Keeps a gain as a float clamped to [Min, Max] and mirrors it to whichever of three device
 * locations the base Parameter marks enabled. Load reads the register form, a whole-part byte plus
 * a tenths byte two bytes further on, or the boot form, four bytes reversed and passed to
 * BytesToVolume. Save writes every enabled form, including a safe-load block. Setting Value clamps
 * first and saves only when the clamped result differs from the cached value.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using static Cinema.TCPnet;

namespace Cinema
{
    public class ParameterGain :Parameter
    {
        /// <summary>Min value of gain</summary>
        public float Min;
        /// <summary>Max value of gain</summary>
        public float Max;



        /// <summary>Value</summary>
        protected float _value;



        /// <summary>
        /// Gain class
        /// </summary>
        /// <param name="name">Parameter name</param>
        /// <param name="devId">DeviceID</param>
        /// <param name="addrR">Register address</param>
        /// <param name="addrB">Boot address</param>
        /// <param name="addrSL">Address for SafeLoad</param>
        /// <param name="min">Min value of Gain</param>
        /// <param name="max">Max value of Gain</param>
        public ParameterGain(string name, int devId, int addrR, int addrB, int addrSL, float min, float max)
            : base(name, devId, addrR, addrB, addrSL)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Value
        /// </summary>
        public float Value
        {
            get
            {
                return _value;
            }
            set
            {
                Log.Add("ValueI-set "+_value+" =? "+value);
                // Example: with Max 6, setting 10 becomes 6, and if _value is already 6 nothing is
                // written.
                if (value < Min)
                    value = Min;
                if (value > Max)
                    value = Max;

                if (_value != value)
                {
                    _value = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// Load read from device
        /// </summary>
        public void Load()
        {
            if (AddressReg.Enable)
            {
                // Of the three bytes, byte 0 is the whole part and byte 2 the tenths; byte 1 is
                // not used.
                Answer ans = TCPnet.ReadEEPROM(DevID, AddressReg.Int, 3);
                if (ans.Error) return;
                bool ch = false;
                sbyte min = -80, minTenths = -9;
                // The whole part is clamped as a signed byte to [-80, 6], and a corrected byte is
                // written back so the device holds the clamped value.
                if ((sbyte)ans.Data[0] > 6)
                {
                    ans.Data[0] = 6;
                    ch = true;
                }
                if ((sbyte)ans.Data[0] < min)
                {
                    ans.Data[0] = (byte)min;
                    ch = true;
                }
                if (ch) TCPnet.WriteEEPROM(DevID, AddressReg.Int, new byte[] { ans.Data[0] });



                ch = false;
                if ((sbyte)ans.Data[2] > 9)
                {
                    ans.Data[2] = 9;
                    ch = true;
                }       
                // Tenths below -9 are replaced by minTenths, which is -9, and tenths above 9 are set to
                // 9.
                if ((sbyte)ans.Data[2] < -9)
                {
                    ans.Data[2] = (byte)minTenths;
                    ch = true;
                }
                if (ch) TCPnet.WriteEEPROM(DevID, AddressReg.Int+2, new byte[] { ans.Data[2] });


                // Example: bytes 0xFD and 0xFB read as -3 and -5, giving -3 + (-0.5) = -3.5. Min
                // and Max are not applied here.
                _value = (sbyte)ans.Data[0] +  (sbyte)ans.Data[2] / 10f;
            }
            if (AddressBoot.Enable)
            {
                // When both addresses are enabled, the boot reading replaces the register one. A
                // register read error returns before the boot read happens.
                Answer ans = TCPnet.ReadEEPROM(DevID, AddressBoot.Int, 4);
                if (ans.Error) return;
                _value = Functions.BytesToVolume(Functions.BytesReverse(ans.Data));
            }
        }

        /// <summary>
        /// Save Write to device
        /// </summary>
        public void Save()
        {
            if (AddressReg.Enable)
            {
                byte[] par = new byte[1];
                // The cast truncates toward zero: -3.5 stores -3 and tenths Math.Round(-0.5 * 10)
                // = -5, matching Load's formula. Rounding also absorbs float error, since 2.3
                // gives 2.999... before rounding to 3.
                sbyte v = (sbyte)_value;
                par[0] = (byte)(v);

                byte[] drob = new byte[1];
                sbyte d = (sbyte)Math.Round((_value - (int)_value) * 10, 0);
                drob[0] = (byte)(d);
                
                

                TCPnet.WriteEEPROM(DevID, AddressReg.Int, par);
                TCPnet.WriteEEPROM(DevID, AddressReg.Int + 2, drob);
            }
            if (AddressBoot.Enable)
            {
                byte[] bytes4 = Functions.VolumeTo4Bytes(_value);

                TCPnet.WriteEEPROM(DevID, AddressBoot.Int, bytes4);
            }

            if (AddressSL.Enable)
            {
                // Builds five copies of a zero byte followed by the 4-byte volume (25 bytes), and
                // five copies of AddressSL.Bin2 beside them, so all five safe-load slots receive
                // the same value.
                byte[] bytes25 = new byte[5];
                bytes25[0] = 0x00;

                bytes25 = Functions.Update(bytes25, Functions.VolumeTo4Bytes(_value), 1);
                byte[] tempC = Functions.BytesAdd(bytes25, bytes25);
                tempC = Functions.BytesAdd(tempC, bytes25);

                tempC = Functions.BytesAdd(tempC, bytes25);
                tempC = Functions.BytesAdd(tempC, bytes25);

                byte[] addr = Functions.BytesAdd(AddressSL.Bin2, AddressSL.Bin2);
                addr = Functions.BytesAdd(addr, AddressSL.Bin2);
                addr = Functions.BytesAdd(addr, AddressSL.Bin2);
                addr = Functions.BytesAdd(addr, AddressSL.Bin2);

                TCPnet.WriteSafeLoad(DevID, tempC, addr);
            }

        }


    }
}
