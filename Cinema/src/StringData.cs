using System.Linq;

namespace Cinema
{
    /// <summary>
    /// Text over a fixed run of bytes of a BaseData buffer, one char per byte. The getter gives
    /// exactly length chars; the setter writes the text and fills the rest with zero bytes.
    /// </summary>
    public class StringData
    {
        private ByteArrayData bytes;
        private int length;

        public StringData(BaseData baseData, int offset, int length)
        {
            bytes = new ByteArrayData(baseData, offset, length);
            this.length = length;
        }

        public string Value
        {
            get { return new string(bytes.Value.Select(b => (char)b).ToArray()); }
            set { bytes.Value = value.PadRight(length, '\0').Take(length).Select(c => (byte)c).ToArray(); }
        }
    }
}
