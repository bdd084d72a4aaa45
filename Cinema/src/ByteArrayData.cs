using System;

namespace Cinema
{
    /// <summary>
    /// A run of bytes of a BaseData buffer; the getter returns a copy, the setter writes in place.
    /// </summary>
    public class ByteArrayData
    {
        private BaseData baseData;
        private int offset;
        private int length;

        public ByteArrayData(BaseData baseData, int offset, int length)
        {
            this.baseData = baseData;
            this.offset = offset;
            this.length = length;
        }

        public byte[] Value
        {
            get { return Functions.Cut(baseData.Data, offset, length); }
            set { Array.Copy(value, 0, baseData.Data, offset, Math.Min(length, value.Length)); }
        }
    }
}
