namespace Cinema
{
    /// <summary>
    /// Integer 
    /// </summary>
    public class ParameterInt
    {

        public string Name { get { return Bytes.Name; } set { Bytes.Name = value; } }

        /// <summary>Value</summary>
        protected int _value;
        /// <summary>First byte is low</summary>
        private bool LowFirst;
        /// <summary>Cached data by bytes</summary>
        private ParameterBytes Bytes;
        /// <summary>Default 2 bytes (16-bit)</summary>
        private DataSize DataLength;

        /// <summary>
        /// Instantation
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="devId">DeviceID</param>
        /// <param name="addrR">Register address</param>
        /// <param name="addrB">Boot address</param>
        /// <param name="addrSL">Address for SafeLoad</param>
        /// <param name="dataLength">Data length in bytes (2 or 4 default 2)</param>
        /// <param name="lowFirst">Low byte is first </param>
        public ParameterInt(string name, int devId, int addrR, int addrB,int addrSL, DataSize dataLength, bool lowFirst)
        {
            Bytes = new ParameterBytes(name, devId, addrR, addrB, addrSL, (int)dataLength);
            LowFirst = lowFirst;
            DataLength = dataLength;
           
        }

        /// <summary>
        /// Value
        /// </summary>
        public int Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Writes go to the device only when the value changes, so setting the same number
                // twice sends nothing.
                if (_value != value)
                {
                    _value = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// Save Write to device
        /// </summary>
        private void Save()
        {
            // A DataSize other than Size2b or Size4b leaves this buffer empty, and an empty array
            // is handed to Bytes.Value.
            byte[] bytes =new byte[0] ;
            switch (DataLength)
            {
                case DataSize.Size2b: 
                    bytes = Functions.IntTo2Bytes(_value);
                    break;
                case DataSize.Size4b: bytes = Functions.IntTo4Bytes(_value);
                    break;
            }

            // Reverses the byte order that the IntToNBytes helpers produce.
            if (LowFirst)
                bytes = Functions.BytesReverse(bytes);
            
            Bytes.Value = bytes;
        }

        /// <summary>
        /// Load read from device
        /// </summary>
        public void Load()
        {
            Bytes.Load();
            // Load refreshes _value without calling Save, so reading from the device never writes
            // back to it.
            _value = Functions.BytesToInt(Bytes.Value, LowFirst);
        }

    }
}
