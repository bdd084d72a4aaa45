namespace Cinema
{
    /// <summary>
    /// One byte buffer shared by the field views built over it. Data is the live array, so a
    /// write to Data[i] is seen by every view.
    /// </summary>
    public class BaseData
    {
        public byte[] Data;

        public BaseData()
        {
        }

        public BaseData(byte[] data)
        {
            Data = data;
        }
    }
}
