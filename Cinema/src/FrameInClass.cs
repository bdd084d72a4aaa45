/*
 * Parses a received frame by laying fixed-offset views over one byte array: a 7-byte string at 0,
 * single bytes at offsets 7 through 11, a 6-byte serial at 12, single bytes at 18 to 20, then a
 * payload whose length is read from the byte at 20, then two trailing bytes. Assigning Data
 * rebuilds every view, and the read-only properties return their values.
 */
namespace Cinema
{
    public class FrameInClass
    {
        private BaseData baseData;
        private StringData magnet;
        private ByteData protocolV;
        private ByteData deviceId;
        private ByteData masterId;
        private ByteData hw;
        private ByteData fw;
        private ByteArrayData serial;
        private ByteData command;
        private ByteData blockN;
        private ByteData dataLen;
        private ByteArrayData frameData;
        private ByteArrayData frameEnd;

        public FrameInClass()
        {
            // Starts from a 30-byte buffer; where the payload and end bytes fall still depends on
            // what the length byte at offset 20 reads.
            this.Data = new byte[30];
        }

        public FrameInClass(byte[] data)
        {
            this.Data = data;
        }

        public byte[] Data
        {
            set
            {
                baseData = new BaseData(value);
                magnet = new StringData(baseData, 0, 7);
                protocolV = new ByteData(baseData, 7);
                deviceId = new ByteData(baseData, 8);
                masterId = new ByteData(baseData, 9);
                hw = new ByteData(baseData, 10);
                fw = new ByteData(baseData, 11);
                serial = new ByteArrayData(baseData, 12, 6);
                command = new ByteData(baseData, 18);
                blockN = new ByteData(baseData, 19);
                dataLen = new ByteData(baseData, 20);
                // Must come after dataLen, because the payload length is read from it; for a
                // length of 5, the payload covers offsets 21 to 25.
                frameData = new ByteArrayData(baseData, 21, dataLen.Value);
                // The two end bytes sit right after the payload, at offsets 26 and 27 in that
                // example.
                frameEnd = new ByteArrayData(baseData, 21 + dataLen.Value, 2);
            }
        }

        public string Magnet
        {
            get => magnet.Value;
        }
        public int ProtocolV
        {
            get => protocolV.Value;
        }
        public int DeviceId
        {
            get => deviceId.Value;
        }
        public int MasterId
        {
            get => masterId.Value;
        }
        public int Hw
        {
            get => hw.Value;
        }
        public int Fw
        {
            get => fw.Value;
        }
        public byte[] Serial
        {
            get => serial.Value;
        }
        public int Command
        {
            get => command.Value;
        }
        public int BlockN
        {
            get => blockN.Value;
        }
        public int DataLen
        {
            get => dataLen.Value;
        }
        public byte[] FrameData
        {
            get => frameData.Value;
        }

        public byte[] FrameEnd
        {
            get => frameEnd.Value;
        }

    }
}
