using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Cinema.Tests
{
	public class EqualizerTests
	{
		/// <summary>Six device bands (TFGQ): on and off, all three types, Fn 0..240, gains ±12 dB, Qn 0..24.</summary>
		private static readonly byte[] DeviceBytes =
		{
			129, 136, 122, 8,   // Peak on, 1000 Hz, -3 dB, Qn 7
			125, 0, 152, 1,     // High off, 20 Hz, +12 dB, Qn 0
			130, 240, 104, 25,  // Low on, 20 kHz, -12 dB, Qn 24
			127, 60, 128, 13,
			131, 200, 135, 3,
			126, 100, 140, 20,
		};

		[Fact]
		public void DeviceBytes_RoundTrip()
		{
			MethodInfo parseEQ = typeof(TCPnet).GetMethod("ParseEQ", BindingFlags.NonPublic | BindingFlags.Static);
			Equalizer device = (Equalizer)parseEQ.Invoke(null, new object[] { DeviceBytes });
			Assert.Equal(DeviceBytes, device.Data());
			Assert.Equal(DeviceBytes, device.BandList.SelectMany(b => b.TFGQData()).ToArray());
			Assert.Equal(new[] { 1000f, 20f, 20000f }, device.Fs().Take(3));

			// The drawing's equalizer (Fn = curve point) keeps the device bytes too.
			Equalizer editor = new Equalizer(6);
			editor.FCount = 700;
			editor.Data(DeviceBytes);
			Assert.Equal(DeviceBytes, editor.Data());
		}

		[Theory]
		[InlineData(Equalizer.BandTypes.Peak, true, 0f)]
		[InlineData(Equalizer.BandTypes.Low, true, 0f)]
		[InlineData(Equalizer.BandTypes.High, true, 0f)]
		[InlineData(Equalizer.BandTypes.Peak, false, 9f)]
		public void ZeroDbOrOffBand_IsUnityFilter(Equalizer.BandTypes type, bool on, float gain)
		{
			Equalizer eq = OneBand(type, on, 1000, gain);
			Assert.Equal(new double[] { 1, 0, 0, 0, 0 }, Words(eq.BandList[0].ABBin(TCPnet.Chip.EEPROM_0xA0), 4));
			Assert.Equal(new double[] { 1, 0, 0, 0, 0 }, Words(eq.BandList[0].ABBin(TCPnet.Chip.ADAU___0x68), 5));
			Assert.All(eq.AFC, p => Assert.Equal(0, p.Y, 3));
		}

		[Fact]
		public void PeakBand_PeaksAtItsFrequencyWithItsGain()
		{
			Equalizer eq = OneBand(Equalizer.BandTypes.Peak, true, 1000, 6);
			int top = Enumerable.Range(0, eq.FCount).OrderByDescending(i => eq.AFC[i].Y).First();
			Assert.Equal(Equalizer.FnNear(1000, eq.AFC), top);
			Assert.Equal(6, eq.AFC[top].Y, 1);

			// The words the DSP gets (b0, b1, b2, -a1, -a2) give the same +6 dB at 1000 Hz.
			double[] adau = Words(eq.BandList[0].ABBin(TCPnet.Chip.ADAU___0x68), 5);
			Assert.Equal(adau, Words(eq.BandList[0].ABBin(TCPnet.Chip.EEPROM_0xA0), 4));
			Assert.Equal(6, GainDb(adau, 1000), 2);
		}

		[Theory]
		[InlineData(Equalizer.BandTypes.Low)]
		[InlineData(Equalizer.BandTypes.High)]
		public void ShelfBand_ReachesItsGainAtTheFarEnd(Equalizer.BandTypes type)
		{
			Equalizer eq = OneBand(type, true, 1000, 6);
			bool low = type == Equalizer.BandTypes.Low;
			Assert.InRange((low ? eq.AFC.First() : eq.AFC.Last()).Y, 5.8, 6.2);
			Assert.InRange((low ? eq.AFC.Last() : eq.AFC.First()).Y, -0.2, 0.2);
		}

		private static Equalizer OneBand(Equalizer.BandTypes type, bool on, float freq, float gain)
		{
			Equalizer eq = new Equalizer(6);
			Equalizer.Band band = eq.BandList[0];
			band.Type = type;
			band.On = on;
			band.Freq(freq);
			band.G = gain;
			band.Qn = 8;
			eq.Update();
			return eq;
		}

		/// <summary>Big-endian signed 5.23 words of the given size.</summary>
		private static double[] Words(byte[] bin, int size)
		{
			double[] words = new double[bin.Length / size];
			for (int w = 0; w < words.Length; w++)
			{
				long v = (sbyte)bin[w * size];
				for (int i = 1; i < size; i++)
					v = (v << 8) | bin[w * size + i];
				words[w] = v / 8388608.0;
			}
			return words;
		}

		/// <summary>Response in dB at freq of ADAU words b0, b1, b2, -a1, -a2 at 48 kHz.</summary>
		private static double GainDb(double[] c, double freq)
		{
			double w = 2 * Math.PI * freq / 48000;
			double nr = c[0] + c[1] * Math.Cos(w) + c[2] * Math.Cos(2 * w), ni = c[1] * Math.Sin(w) + c[2] * Math.Sin(2 * w);
			double dr = 1 - c[3] * Math.Cos(w) - c[4] * Math.Cos(2 * w), di = c[3] * Math.Sin(w) + c[4] * Math.Sin(2 * w);
			return 10 * Math.Log10((nr * nr + ni * ni) / (dr * dr + di * di));
		}
	}
}
