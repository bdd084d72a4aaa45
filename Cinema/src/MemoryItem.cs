/*
 * Device parameters stored at numeric addresses and read or written over TCPnet. PAddress holds
 * one address, where negative means unused, with byte-array forms. Parameter, ParameterBool and
 * ParameterBytes carry three addresses and write a value to each enabled one. NParameter and its
 * descendants keep one address and a BaseData buffer, and their setters write to the device
 * straight away. Load pulls values back; a failed read returns early and keeps the previous value.
 */
using System;
using System.Linq;

namespace Cinema
{
    /// <summary>
    /// LowFirst picks the byte order only when an array is parsed back; the getters use Functions'
    /// own conversions.
    /// </summary>
    public class PAddress
    {
        public bool LowFirst = true;

        private Int32 _address;
        public PAddress(int addr)
        {
            _address = addr;
        }

        /// <summary>
        /// Negative addresses mark an unused slot; 0 counts as enabled here, though
        /// NParameterBytes.Load treats 0 as unset.
        /// </summary>
        public bool Enable
        {
            get { return _address >= 0; }
        }

        public byte[] Bin2
        {
            get { return Functions.IntTo2Bytes(_address); }
            set { _address = Functions.BytesToInt(value, LowFirst); }
        }

        public byte[] Bin4
        {
            get { return Functions.IntTo4Bytes(_address); }
            set { _address = Functions.BytesToInt(value, LowFirst); }
        }

        public byte[] Bin5
        {
            get { return Functions.IntTo5Bytes(_address); }
            set { _address = Functions.BytesToInt(value, LowFirst); }
        }

        public Int32 Int
        {
            get { return _address; }
            set { _address = value; }
        }
    }

    /// <summary>
    /// Base for parameters with three addresses; Load and Save here only log, and ParameterBool
    /// overrides both.
    /// </summary>
    public class Parameter
    {
        public string Name = "";
        public DataSouce Source;

        public int DataLength;
        public int DevID;

        public PAddress AddressReg;
        public PAddress AddressBoot;
        public PAddress AddressSL;

        public object Tag;

        public virtual void Load()
        {
            Log.Add(Name + " virtual Load");
        }

        public virtual void Save()
        {
            Log.Add(Name + " virtual Save");
        }

        public Parameter(string name, int devID, int addrR, int addrB, int addrSL)
        {
            Name = name;
            DevID = devID;
            AddressReg = new PAddress(addrR);
            AddressBoot = new PAddress(addrB);
            AddressSL = new PAddress(addrSL);
        }
    }

    public class NParameter
    {
        public string Name = "";
        public Int32 DevID = -1;
        public PAddress Address;
        public object Tag;

        public NParameter(string name, int devID, int addr)
        {
            Name = name;
            DevID = devID;
            Address = new PAddress(addr);
        }
    }





    /// <summary>
    /// Maps true and false to two byte patterns stored on the device; every Value assignment writes
    /// through Save.
    /// </summary>
    public class ParameterBool : Parameter
    {
        private byte[] TrueValBin;
        private byte[] FalseValBin;

        protected bool _value;


        public ParameterBool(string name, Int32 devId, int addrR, int addrB, int addrSL, int dataLenght,
            byte[] trueVal, byte[] falseVal, DataSouce source) : base(name, devId, addrR, addrB, addrSL)
        {

            Name = name;
            DataLength = dataLenght;
            TrueValBin = trueVal;
            FalseValBin = falseVal;
            Source = source;

        }

        public Boolean Value
        {
            get { return _value; }
            set
            {
                Log.Add(Name + " ValueI-set " + _value + " =? " + value);
                _value = value;
                Save();
            }
        }

        /// <summary>
        /// Only the Byte and PinkBytes sources have patterns; any other source yields a single zero
        /// byte.
        /// </summary>
        public byte[] ValueBin
        {
            get
            {
                switch (this.Source)
                {
                    case DataSouce.Byte: return _value ? TrueValBin : FalseValBin;
                    case DataSouce.PinkBytes: return _value ? TrueValBin : FalseValBin;
                }
                return new byte[1] { 0 };
            }
        }


        


        /// <summary>
        /// Reads true only when the bytes equal TrueValBin exactly, so an unexpected pattern loads
        /// as false. PinkBytes reads 4 bytes at 70 + 4·AddressBoot, e.g. AddressBoot 5 reads at 90.
        /// A read error, or any other source, leaves the value unchanged.
        /// </summary>
        public override void Load()
        {
            switch (Source)
            {
                case DataSouce.Byte:
                    Log.Add(Name + " Parameter Read Byte from " + AddressReg.Int.ToString("x4"));
                    TCPnet.Answer ans = TCPnet.ReadEEPROM(DevID, AddressReg.Int, (byte)DataLength);
                    if (ans.Error)
                        return;
                    _value = Functions.EqualBytes(ans.Data, TrueValBin);
                    Log.Add(Name + " Parameter Read Byte=" + Functions.BytesToHex(ans.Data) + " =? " + Functions.BytesToHex(TrueValBin));
                    break;

                case DataSouce.PinkBytes:
                    TCPnet.Answer ans2 = TCPnet.ReadEEPROM(DevID, AddressBoot.Int * 4 + 70, 4);

                    if (ans2.Error)
                        return;
                    _value = Functions.EqualBytes(ans2.Data, TrueValBin);
                    Log.Add(Name + " Parameter Read PinkBytes=" + Functions.BytesToHex(ans2.Data) + " =? " + Functions.BytesToHex(TrueValBin));
                    break;
            }
        }

        /// <summary>
        /// Writes to each enabled address in turn, so one assignment can cause up to three device
        /// writes. The register write happens only for the Byte source.
        /// </summary>
        public override void Save()
        {


            if (AddressReg.Enable)
            {
                switch (Source)
                {
                    case DataSouce.Byte:
                        Log.Add(Name + " do Save Byte " +_value+ "=" + (_value ? TrueValBin : FalseValBin));
                        TCPnet.WriteEEPROM(DevID, AddressReg.Int, _value ? TrueValBin : FalseValBin);
                        break;
                }

                
            }


            if (AddressBoot.Enable)
            {
                Log.Add(Name + " do SaveToBoot() val=" + _value + " data=" + Functions.BytesToHex(ValueBin));
                // The EEPROM copy of the DSP parameter, where Load reads it (70 + 4·AddressBoot).
                TCPnet.WriteEEPROM(DevID, AddressBoot.Int * 4 + 70, ValueBin);
            }

            if (AddressSL.Enable)
            {
                Log.Add(Name + " do SaveToSL()");
                // ValueBin is put into a 5-byte buffer through Functions.Update with offset 1.
                // Both mat and address start with one copy and gain four more through BytesAdd,
                // giving five of each for WriteSafeLoad.
                byte[] delta = new byte[5];
                delta = Functions.Update(delta, ValueBin, 1);

                byte[] mat = delta;
                mat = Functions.BytesAdd(mat, delta);
                mat = Functions.BytesAdd(mat, delta);
                mat = Functions.BytesAdd(mat, delta);
                mat = Functions.BytesAdd(mat, delta);

                byte[] address = AddressSL.Bin2;
                address = Functions.BytesAdd(address, AddressSL.Bin2);
                address = Functions.BytesAdd(address, AddressSL.Bin2);
                address = Functions.BytesAdd(address, AddressSL.Bin2);
                address = Functions.BytesAdd(address, AddressSL.Bin2);

                TCPnet.WriteSafeLoad(DevID, mat, address, false);
            }

        }
    }


    /// <summary>
    /// One-byte NParameterBytes: Value reads and writes byte 0 of the buffer, and each assignment
    /// writes it to the device.
    /// </summary>
    public class NParameterByte : NParameterBytes
    {
        public NParameterByte(string name, int devId, int addr) : base (name, devId, addr, 1)
        {

        }

        public byte Value
        {
            get { return BaseData.Data[0]; }
            set
            {
                BaseData.Data[0] = value;
                Save();
            }
        }

        /// <summary>
        /// The same byte read as signed, e.g. 0xFF is -1.
        /// </summary>
        public sbyte SValue
        {
            get { return (sbyte)Value; }
            set
            {
                Value = (byte)value;
                Save();
            }
        }


    }


    /// <summary>
    /// Exposes one bit of a device byte as a bool, hiding the byte Value.
    /// </summary>
    public class NParameterBit : NParameterByte
    {
        private byte bitN;

        public NParameterBit(string name, int devId, int addr, int bit) : base (name, devId, addr)
        {
            bitN = (byte)bit;
        }

        public Boolean Value
        {
            get {
                // The mask is 2^bitN, e.g. bit 3 gives 8; the result is true when that bit is set.
                return (BaseData.Data[0] & ((byte)Math.Pow(2, bitN))) == (byte)Math.Pow(2, bitN); 
            }
            set 
            {
                // Reloads the byte before changing it, so the other bits that Save writes back are
                // the device's current ones. E.g. setting bit 3 on 0x05 gives 0x0D.
                Load();
                if (value)
                    BaseData.Data[0] = (byte)(BaseData.Data[0] | ((byte)Math.Pow(2, bitN)));
                else
                    BaseData.Data[0] = (byte)(BaseData.Data[0] & (~((byte)Math.Pow(2, bitN))));
                Save();
            }
        }

        public byte RawData
        {
            get { return BaseData.Data[0]; }
        }

    }


    /// <summary>
    /// Raw byte block at AddressReg. Each Value assignment writes it, and Load reads DataLength
    /// bytes only when the address is enabled.
    /// </summary>
    public class ParameterBytes : Parameter
    {
        protected byte[] _value;

        public ParameterBytes(string name, int devId, int addrR, int addrB, int addrSL, int dataLength) : base(name, devId, addrR, addrB, addrSL)
        {
            DataLength = dataLength;
        }

        public byte[] Value
        {
            get { return _value; }
            set
            {
                _value = value;
                Save();
            }
        }

        private void Save()
        {
            TCPnet.WriteEEPROM(DevID, AddressReg.Int, _value);
        }

        public void Load()
        {
            if (AddressReg.Enable)
            {
                TCPnet.Answer ans = TCPnet.ReadEEPROM(DevID, AddressReg.Int, (byte)DataLength);
                if (ans.Error)
                {
                    Log.Add("ParameterInt " + Name + " read error from " + AddressReg.Int);
                    return;
                }

                _value = ans.Data;
                Log.Add("ParameterByte " + Name + " Load:" + Functions.BytesToHex(_value));
            }
        }
    }

    /// <summary>
    /// Byte block at one address, held in a BaseData buffer of Length bytes that is zeroed until
    /// Load or a Value assignment fills it.
    /// </summary>
    public class NParameterBytes : NParameter
    {
        public BaseData BaseData;
        public int Length { private set; get; }

        public NParameterBytes(string name, int devId, int addr, int length) : base(name, devId, addr)
        {
            Length = length;
            BaseData = new BaseData(new byte[Length]);
        }
        public byte[] Value
        {
            get { return BaseData.Data; }
            // Replaces the buffer; nothing is written until Save.
            set { BaseData.Data = value; }
        }

        public void Save()
        {
            TCPnet.WriteEEPROM(DevID, Address.Int, BaseData.Data);
        }

        public void Load()
        {
            // Address 0 counts as unset and skips the read, leaving the buffer as it is.
            if (Address.Int == 0)
                return;
            TCPnet.Answer ans =  TCPnet.ReadEEPROM(DevID, Address.Int, (byte)Length);
            if (ans.Error)
            {
                Log.Add("ParameterInt " + Name + " read error from " + Address.Int.ToString("x4"));
                return;
            }
            
            // The buffer becomes the array returned by the read.
            BaseData.Data = ans.Data;
            Log.Add("ParameterByte " + Name + " Loaded:" + Functions.BytesToHex(BaseData.Data));

        }

        /// <summary>
        /// Same as Load but reads from the given device ID; DevID, and so the target of Save, stays
        /// unchanged.
        /// </summary>
        public void Load(int devID)
        {
            if (Address.Int == 0)
                return;

            TCPnet.Answer ans = TCPnet.ReadEEPROM(devID, Address.Int, (byte)Length);
            if (ans.Error)
            {
                Log.Add("ParameterInt " + Name + " read error from " + Address.Int.ToString("x4"));
                return;
            }

            BaseData.Data = ans.Data;
            Log.Add("ParameterByte " + Name + " Loaded:" + Functions.BytesToHex(BaseData.Data));
        }
    }
}
