/*
 * Checks the byte helpers of Functions and the views over BaseData: byte order, array copying and
 * search, hex and address text, 5.23 fixed-point volume, and several views writing into one shared
 * buffer.
 */
using Cinema;
using Xunit;

namespace Cinema.Tests
{
    public class FunctionsTests
    {
        [Fact]
        public void ByteOrderRoundTrips()
        {
            Assert.Equal(new byte[] { 0x12, 0x34 }, Functions.IntTo2Bytes(0x1234));
            Assert.Equal(0x1234, Functions.BytesToInt(new byte[] { 0x12, 0x34 }, false));
            // With true the bytes are read little-endian.
            Assert.Equal(0x3412, Functions.BytesToInt(new byte[] { 0x12, 0x34 }, true));
            // -2 is sign-extended in two's complement over five bytes.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFE }, Functions.IntTo5Bytes(-2));
            // Summ adds with carry: 0x00FF + 1 = 0x0100. With true the bytes are little-endian, so
            // FF 00 becomes 00 01.
            Assert.Equal(new byte[] { 0x01, 0x00 }, Functions.Summ(new byte[] { 0x00, 0xFF }, false, 1));
            Assert.Equal(new byte[] { 0x00, 0x01 }, Functions.Summ(new byte[] { 0xFF, 0x00 }, true, 1));
        }

        [Fact]
        public void ArrayHelpersCopyAndGrow()
        {
            byte[] a = { 1, 2, 3 };
            // Update returns a new array grown to hold the insert at index 1, and a stays as it
            // was.
            Assert.Equal(new byte[] { 1, 9, 9, 9 }, Functions.Update(a, new byte[] { 9, 9, 9 }, 1));
            Assert.Equal(new byte[] { 1, 2, 3 }, a);
            Assert.Equal(new byte[] { 2, 3 }, Functions.Cut(a, 1));
            Assert.Equal(new byte[] { 3, 2, 1 }, Functions.BytesReverse(a));
            Assert.Equal(4, Functions.IndexOf(new byte[] { 0, 0, 0, 0, 0x4D, 0x41 }, new byte[] { 0x4D, 0x41 }));
            // A pattern longer than the data gives -1.
            Assert.Equal(-1, Functions.IndexOf(new byte[] { 0x4D }, new byte[] { 0x4D, 0x41 }));
        }

        [Fact]
        public void TextConversions()
        {
            Assert.Equal("4D 41 47", Functions.BytesToHex(new byte[] { 0x4D, 0x41, 0x47 }));
            Assert.Equal(new byte[] { 0xAB, 0x01 }, Functions.IntelHexToBytes(Functions.BytesToIntelHex(new byte[] { 0xAB, 0x01 })));
            Assert.Equal("192.0.2.2", Functions.BytesToIP(new byte[] { 192, 0, 2, 2 }));
            Assert.Equal("02:00:00:00:00:0A", Functions.BytesToMac(new byte[] { 2, 0, 0, 0, 0, 10 }));
            // StrFiltr uppercases and drops spaces and nulls; Cleen also drops the underscore.
            Assert.Equal("SCR128F", Functions.StrFiltr("scr12 8F\0\0"));
            Assert.Equal("SCR128FDC600", Functions.Cleen("scr12_8F dc600"));
        }

        [Fact]
        public void VolumeIsDspFixedPoint()
        {
            // 0 dB is 1.0 in 5.23 fixed point, 0x800000.
            Assert.Equal(new byte[] { 0x00, 0x80, 0x00, 0x00 }, Functions.VolumeTo4Bytes(0));
            // ParameterGain reads its boot copy back through BytesReverse.
            Assert.Equal(-6.5f, Functions.BytesToVolume(Functions.BytesReverse(Functions.VolumeTo4Bytes(-6.5f))));
            Assert.Equal(0.5, Functions.BytesToDouble5_23(Functions.IntelHexToBytes(Functions.DoubleToStr5_23(0.5))));
        }

        [Fact]
        public void ViewsWriteThroughTheSharedBuffer()
        {
            BaseData data = new BaseData(new byte[8]);
            // IntData with true stores 480 little-endian as E0 01, and StringData pads its 4 bytes
            // with zeros; all three views write into data's one buffer.
            new IntData(data, 0, 2, true).Value = 480;
            new StringData(data, 2, 4).Value = "L";
            new ByteData(data, 7).Value = 3;
            Assert.Equal(new byte[] { 0xE0, 0x01, (byte)'L', 0, 0, 0, 0, 3 }, data.Data);
            // Views made after Data is replaced read the new bytes; StringData keeps the trailing
            // null of its 4-byte field.
            data.Data = new byte[] { 0, 0, (byte)'R', (byte)'S', (byte)'S', 0, 0, 0 };
            Assert.Equal("RSS\0", new StringData(data, 2, 4).Value);
            Assert.Equal(new byte[] { (byte)'S', (byte)'S' }, new ByteArrayData(data, 3, 2).Value);
        }
    }
}
