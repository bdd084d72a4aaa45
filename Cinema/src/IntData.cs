namespace Cinema
{
    /// <summary>
    /// An integer over 1 to 4 bytes of a BaseData buffer, most significant byte first unless
    /// lowFirst is set.
    /// </summary>
    public class IntData
    {
        private ByteArrayData bytes;
        private int length;
        private bool lowFirst;

        public IntData(BaseData baseData, int offset, int length, bool lowFirst)
        {
            bytes = new ByteArrayData(baseData, offset, length);
            this.length = length;
            this.lowFirst = lowFirst;
        }

        public int Value
        {
            get { return Functions.BytesToInt(bytes.Value, lowFirst); }
            set
            {
                byte[] b = Functions.Cut(Functions.IntTo4Bytes(value), 4 - length, length);
                bytes.Value = lowFirst ? Functions.BytesReverse(b) : b;
            }
        }
    }
}
