namespace Cinema
{
    /// <summary>
    /// One byte of a BaseData buffer, read and written in place.
    /// </summary>
    public class ByteData
    {
        private BaseData baseData;
        private int offset;

        public ByteData(BaseData baseData, int offset)
        {
            this.baseData = baseData;
            this.offset = offset;
        }

        public byte Value
        {
            get { return baseData.Data[offset]; }
            set { baseData.Data[offset] = value; }
        }
    }
}
