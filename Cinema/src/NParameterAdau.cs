/*
 * Holds a 25-byte buffer that is written to an ADAU device by safe-load, split into five 5-byte
 * slots exposed as Data0 to Data4. Each slot setter ignores a value that is not exactly 5 bytes
 * long. Otherwise it replaces the buffer with the result of Functions.Update at that slot's
 * offset. Save sends the whole buffer with the address given at construction and retries the
 * write.
 */
namespace Cinema
{
    public class NParameterAdau : NParameter
    {
        protected byte[] data;
        protected byte[] Addr;
        
        public NParameterAdau(string name,int devId, byte[] addr10byte)
            : base(name, devId, 0)
        {
            Addr = addr10byte;
            // The buffer starts all zero; 25 bytes hold five 5-byte slots at offsets 0, 5, 10, 15
            // and 20.
            data = new byte[25]; 
        }

        public byte[] Data0
        {
            get { return Functions.Cut(data, 0, 5); }
            set
            {
                if (value.Length != 5) return;
                data = Functions.Update(data, value, 0);
            }
        }
        public byte[] Data1
        {
            get { return Functions.Cut(data, 5, 5); }
            set
            {
                if (value.Length != 5) return;
                data = Functions.Update(data, value, 5);
            }
        }
        public byte[] Data2
        {
            get { return Functions.Cut(data, 10, 5); }
            set
            {
                if (value.Length != 5) return;
                data = Functions.Update(data, value,10);
            }
        }
        public byte[] Data3
        {
            get { return Functions.Cut(data, 15, 5); }
            set
            {
                if (value.Length != 5) return;
                data = Functions.Update(data, value, 15);
            }
        }
        public byte[] Data4
        {
            get { return Functions.Cut(data, 20, 5); }
            set
            {
                if (value.Length != 5) return;
                data = Functions.Update(data, value, 20);
            }
        }
        public void Save(bool fast = false)
        {

            Log.Add("Save " + Name + " in Adau : dev=" + DevID + " data<" + data.Length + ">" + Functions.BytesToHex(data) + " addr=" + Functions.BytesToHex(Addr));

            int c = 0;
            // The loop stops at the first write that returns true, so c counts the failed attempts
            // before it, or is 6 if all failed. For example, success on the third try leaves c =
            // 2.
            for (c = 0; c < 6; c++)
            {
                if (TCPnet.WriteSafeLoad(DevID, data, Addr, fast))
                    break;
            }
            
            Log.Add("Save ADAU lost "+ c +" try");
        }


    }
   
}
