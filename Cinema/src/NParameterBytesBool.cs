/*
 * Presents a byte parameter as a boolean: it reads true only when the stored bytes equal trueVal,
 * so any other pattern reads false. Setting it stores trueVal or falseVal.
 */
using System.IO.Ports;

namespace Cinema
{
        public class NParameterBytesBool : NParameterBytes
        {
      
        private byte[] TrueVal;
        private byte[] FalseVal;
        public NParameterBytesBool(string name, int devId, int addr, int length, byte[] trueVal, byte[] falseVal)
            : base(name, devId, addr, length)
        {
            TrueVal = trueVal;
            FalseVal = falseVal;

        }

        public bool Value
        {
            get
            {
                return Functions.EqualBytes(BaseData.Data, TrueVal);
                
            }
            set
            {
                BaseData.Data = value ? TrueVal : FalseVal;
            }
        } 

        /// <summary>
        /// This is hidden with new rather than overridden, so calls made through the base type skip
        /// this log line; only the first byte of each array is logged.
        /// </summary>
        public new void Load()
        {
            base.Load();
            Log.Add("ParameterBytes " + Name + " val=" + BaseData.Data[0].ToString("x1") + " Tval=" +TrueVal[0].ToString("x1")); 
           
        }


    }
}
