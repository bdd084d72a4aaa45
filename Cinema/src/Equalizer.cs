using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Cinema
{
	/// <summary>
	/// Parametric equalizer of one amplifier channel: the 4-byte "TFGQ" settings of each band as
	/// the device stores them, the band's biquad coefficients for the DSP and the response curve
	/// (AFC) drawn on the EQ panel.
	/// </summary>
	public class Equalizer
	{
		public enum BandTypes { Peak = 1, Low = 2, High = 3 }

		/// <summary>
		/// What a band's Fn indexes: Data = FreqTable (the device byte, as ParseEQ reads it),
		/// AFC = the points of the response curve (the drawing code's pixel columns).
		/// </summary>
		public enum FreqOfSample { Data, AFC }

		private const float SampleRate = 48000, FreqMin = 20, FreqMax = 20000;

		/// <summary>
		/// Band frequencies the device byte Fn selects: 20 Hz to 20 kHz in 1/24 octave (80 per
		/// decade) steps rounded to three digits, so index 0 = 20 Hz, 136 = 1000 Hz, 240 = 20 kHz.
		/// </summary>
		public static readonly float[] FreqTable = Enumerable.Range(0, 241).Select(k => Round3(FreqMin * Math.Pow(10, k / 80.0))).ToArray();

		/// <summary>Q values of a Peak band by index Qn (0 = widest).</summary>
		public static readonly float[] QualityPeak2 = { 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1f, 1.1f, 1.2f, 1.4f, 1.6f, 1.8f, 2f, 2.3f, 2.6f, 3f, 3.5f, 4f, 4.5f, 5f, 6f, 7f, 8f, 10f };

		/// <summary>Q values of Low/High shelves by index Qn, firmware 1.</summary>
		public static readonly float[] QualityLHv1 = Enumerable.Range(0, 25).Select(n => (float)Math.Round(0.3 + 0.05 * n, 2)).ToArray();

		/// <summary>Q values of Low/High shelves by index Qn, firmware 2 and 3.</summary>
		public static readonly float[] QualityLHv2v3 = { 0.3f, 0.35f, 0.4f, 0.45f, 0.5f, 0.55f, 0.6f, 0.65f, 0.7f, 0.75f, 0.8f, 0.9f, 1f, 1.1f, 1.2f, 1.3f, 1.4f, 1.5f, 1.6f, 1.8f, 2f, 2.2f, 2.5f, 2.8f, 3.2f };

		/// <summary>
		/// Six bands Peak, off, 1000 Hz (Fn 136), 0 dB, Q 1 (Qn 7): the flat curve of "EQ reset"
		/// and the state of new bands.
		/// </summary>
		public static readonly byte[] ZeroData = { 127, 136, 128, 8, 127, 136, 128, 8, 127, 136, 128, 8, 127, 136, 128, 8, 127, 136, 128, 8, 127, 136, 128, 8 };

		private readonly int bandCount;
		private int fCount = 500;

		public List<Band> BandList { get; private set; }

		/// <summary>Summed response of the bands that are on: X = Hz, Y = dB.</summary>
		public PointF[] AFC { get; private set; }

		/// <summary>Amplifier firmware version; selects the shelf Q table.</summary>
		public int AmpFW { get; set; } = 2;

		public Equalizer(int bands)
		{
			bandCount = bands;
			Init();
		}

		public int BandCount
		{
			get { return BandList.Count; }
		}

		/// <summary>
		/// Number of AFC points, log-spaced from 20 Hz to 20 kHz (the panel width). Bands whose Fn
		/// indexes the AFC keep their frequency.
		/// </summary>
		public int FCount
		{
			get { return fCount; }
			set
			{
				float[] fs = Fs();
				fCount = Math.Max(2, value);
				Fs(fs);
				Update();
			}
		}

		/// <summary>Creates the bands in the ZeroData state and computes the curves.</summary>
		public void Init()
		{
			BandList = new List<Band>();
			for (int i = 0; i < bandCount; i++)
				BandList.Add(new Band(this));
			Update();
		}

		/// <summary>Recomputes every band's coefficients and curve, then the summed AFC.</summary>
		public void Update()
		{
			AFC = new PointF[fCount];
			for (int i = 0; i < fCount; i++)
				AFC[i].X = GridFreq(i, fCount);
			foreach (Band band in BandList)
			{
				band.CalculateAB_AFC();
				if (band.On)
					for (int i = 0; i < fCount; i++)
						AFC[i].Y += band.AFC[i].Y;
			}
		}

		/// <summary>Flat curve: all bands as in ZeroData.</summary>
		public void Reset()
		{
			Data(ZeroData);
		}

		/// <summary>The TFGQ bytes of all bands, 4 per band.</summary>
		public byte[] Data()
		{
			return BandList.SelectMany(b => b.TFGQData()).ToArray();
		}

		/// <summary>Loads all bands from TFGQ bytes, 4 per band, and recomputes the curves.</summary>
		public void Data(byte[] data)
		{
			for (int i = 0; i < BandCount; i++)
				BandList[i].TFGQData(data, i * 4);
			Update();
		}

		/// <summary>Band frequencies in Hz.</summary>
		public float[] Fs()
		{
			return BandList.Select(b => b.Freq()).ToArray();
		}

		public void Fs(float[] fs)
		{
			for (int i = 0; i < BandCount; i++)
				BandList[i].Freq(fs[i]);
		}

		public int BandsOn()
		{
			return BandList.Count(b => b.On);
		}

		/// <summary>Type code of the device byte (1 Peak, 2 Low, 3 High); other codes read as Peak.</summary>
		public static BandTypes ByteToType(byte code)
		{
			if (code == (byte)BandTypes.Low) return BandTypes.Low;
			if (code == (byte)BandTypes.High) return BandTypes.High;
			return BandTypes.Peak;
		}

		/// <summary>Frequency of table index fn (the device byte); indexes past the table read as 20 kHz.</summary>
		public static float Frequency(int fn)
		{
			return FreqTable[Math.Min(fn, FreqTable.Length - 1)];
		}

		/// <summary>The frequency as the device stores it: freq snapped to FreqTable.</summary>
		public static float Frequency(float freq)
		{
			return FreqNear(freq);
		}

		/// <summary>Nearest FreqTable entry.</summary>
		public static float FreqNear(float freq)
		{
			return FreqTable[FreqIndex(freq)];
		}

		/// <summary>Index of the afc point whose frequency is nearest freq (on the log scale).</summary>
		public static int FnNear(float freq, PointF[] afc)
		{
			return Nearest(freq, afc.Length, i => afc[i].X);
		}

		/// <summary>Real Q of index qn for the band type and firmware.</summary>
		public static float Quality(int qn, BandTypes type, int fw)
		{
			float[] table = QualityTable(type, fw);
			return table[Math.Max(0, Math.Min(qn, table.Length - 1))];
		}

		/// <summary>Same as Quality; the drawing code reads the active band's Q with it.</summary>
		public static float QualityNfw(int qn, BandTypes type, int fw)
		{
			return Quality(qn, type, fw);
		}

		/// <summary>X = index of the table Q nearest q, Y = that Q.</summary>
		public static PointF GetQualityNear(float q, BandTypes type, int fw)
		{
			float[] table = QualityTable(type, fw);
			int n = 0;
			for (int i = 1; i < table.Length; i++)
				if (Math.Abs(table[i] - q) < Math.Abs(table[n] - q)) n = i;
			return new PointF(n, table[n]);
		}

		/// <summary>
		/// Marker width fraction q01 (1 = widest) to X = Qn, Y = real Q; the inverse of the marker's
		/// 1 - Qn/24.
		/// </summary>
		public static PointF Q1toQReal(float q01, BandTypes type, int fw)
		{
			float[] table = QualityTable(type, fw);
			int n = (int)Math.Round((1 - q01) * (table.Length - 1));
			n = Math.Max(0, Math.Min(n, table.Length - 1));
			return new PointF(n, table[n]);
		}

		private static float[] QualityTable(BandTypes type, int fw)
		{
			if (type == BandTypes.Peak) return QualityPeak2;
			return fw == 1 ? QualityLHv1 : QualityLHv2v3;
		}

		private static int FreqIndex(float freq)
		{
			return Nearest(freq, FreqTable.Length, i => FreqTable[i]);
		}

		/// <summary>Frequency of AFC point i of count, 20 Hz .. 20 kHz on a log scale.</summary>
		private static float GridFreq(int i, int count)
		{
			return (float)(FreqMin * Math.Pow(FreqMax / FreqMin, (double)i / (count - 1)));
		}

		private static int Nearest(float freq, int count, Func<int, float> freqAt)
		{
			int n = 0;
			for (int i = 1; i < count; i++)
				if (Math.Abs(Math.Log(freqAt(i) / freq)) < Math.Abs(Math.Log(freqAt(n) / freq))) n = i;
			return n;
		}

		private static float Round3(double x)
		{
			double scale = Math.Pow(10, Math.Floor(Math.Log10(x)) - 2);
			return (float)(Math.Round(x / scale) * scale);
		}

		/// <summary>One band: settings as on the device, its biquad and its own curve.</summary>
		public class Band
		{
			private readonly Equalizer eq;
			private double[] ab;

			public bool On;
			public BandTypes Type;
			/// <summary>Frequency index: into FreqTable or into the AFC, as FreqCalcMode says.</summary>
			public int Fn;
			/// <summary>Gain in dB (the device keeps 0.5 dB steps).</summary>
			public float G;
			/// <summary>Q index into the table of the band type and firmware.</summary>
			public int Qn;
			public FreqOfSample FreqCalcMode = FreqOfSample.AFC;

			/// <summary>The band's own response (as if on): X = Hz, Y = dB.</summary>
			public PointF[] AFC { get; private set; }

			internal Band(Equalizer owner)
			{
				eq = owner;
				TFGQData(ZeroData, 0);
			}

			public int Fcount
			{
				get { return eq.FCount; }
			}

			/// <summary>Frequency in Hz.</summary>
			public float Freq()
			{
				if (FreqCalcMode == FreqOfSample.Data) return Frequency(Fn);
				return GridFreq(Fn, Fcount);
			}

			/// <summary>Sets Fn to the table entry or AFC point nearest freq.</summary>
			public void Freq(float freq)
			{
				if (FreqCalcMode == FreqOfSample.Data) Fn = FreqIndex(freq);
				else Fn = Nearest(freq, Fcount, i => GridFreq(i, Fcount));
			}

			/// <summary>Type, Fn, gain and Q bytes as TCPnet.ParseEQ reads them.</summary>
			public byte[] TFGQData()
			{
				int code = (int)Type;
				return new byte[]
				{
					(byte)(On ? 128 + code : 128 - code),
					(byte)(FreqCalcMode == FreqOfSample.Data ? Fn : FreqIndex(Freq())),
					(byte)Math.Round(G * 2 + 128),
					(byte)(Qn + 1)
				};
			}

			internal void TFGQData(byte[] data, int offset)
			{
				On = data[offset] > 128;
				Type = ByteToType((byte)Math.Abs(data[offset] - 128));
				if (FreqCalcMode == FreqOfSample.Data) Fn = data[offset + 1];
				else Freq(Frequency((int)data[offset + 1]));
				G = (data[offset + 2] - 128) / 2f;
				Qn = data[offset + 3] - 1;
			}

			/// <summary>Recomputes the biquad of the current settings and the band's curve.</summary>
			public void CalculateAB_AFC()
			{
				ab = Biquad(true);
				CalcBandAFC();
			}

			/// <summary>Recomputes the band's curve from the last computed biquad.</summary>
			public void CalcBandAFC()
			{
				AFC = new PointF[Fcount];
				for (int i = 0; i < Fcount; i++)
				{
					AFC[i].X = GridFreq(i, Fcount);
					AFC[i].Y = GainDb(ab, AFC[i].X);
				}
			}

			/// <summary>
			/// The biquad of the current settings as 5.23 words: 4 bytes each for the EEPROM copy,
			/// 5 bytes each for the ADAU safeload. A band that is off is written flat.
			/// </summary>
			public byte[] ABBin(TCPnet.Chip chip)
			{
				// Word order b0, b1, b2, a1, a2 with a1 and a2 negated, as the ADAU biquad expects.
				double[] c = Biquad(On);
				c[3] = -c[3];
				c[4] = -c[4];
				List<byte> bin = new List<byte>();
				foreach (double v in c)
				{
					int word = (int)Math.Round(v * (1 << 23));
					bin.AddRange(chip == TCPnet.Chip.ADAU___0x68 ? Functions.IntTo5Bytes(word) : Functions.IntTo4Bytes(word));
				}
				return bin.ToArray();
			}

			/// <summary>
			/// RBJ audio-EQ-cookbook biquad at 48 kHz, normalised to a0 = 1: b0, b1, b2, a1, a2 of
			/// H(z) = (b0 + b1 z^-1 + b2 z^-2) / (1 + a1 z^-1 + a2 z^-2). Off or 0 dB gives unity.
			/// </summary>
			private double[] Biquad(bool on)
			{
				if (!on || G == 0) return new double[] { 1, 0, 0, 0, 0 };
				double A = Math.Pow(10, G / 40.0);
				double w0 = 2 * Math.PI * Freq() / SampleRate;
				double cos = Math.Cos(w0);
				double alpha = Math.Sin(w0) / (2 * Quality(Qn, Type, eq.AmpFW));
				double s = 2 * Math.Sqrt(A) * alpha;
				double b0, b1, b2, a0, a1, a2;
				switch (Type)
				{
					case BandTypes.Low:
						b0 = A * ((A + 1) - (A - 1) * cos + s);
						b1 = 2 * A * ((A - 1) - (A + 1) * cos);
						b2 = A * ((A + 1) - (A - 1) * cos - s);
						a0 = (A + 1) + (A - 1) * cos + s;
						a1 = -2 * ((A - 1) + (A + 1) * cos);
						a2 = (A + 1) + (A - 1) * cos - s;
						break;
					case BandTypes.High:
						b0 = A * ((A + 1) + (A - 1) * cos + s);
						b1 = -2 * A * ((A - 1) + (A + 1) * cos);
						b2 = A * ((A + 1) + (A - 1) * cos - s);
						a0 = (A + 1) - (A - 1) * cos + s;
						a1 = 2 * ((A - 1) - (A + 1) * cos);
						a2 = (A + 1) - (A - 1) * cos - s;
						break;
					default:
						b0 = 1 + alpha * A;
						b1 = -2 * cos;
						b2 = 1 - alpha * A;
						a0 = 1 + alpha / A;
						a1 = -2 * cos;
						a2 = 1 - alpha / A;
						break;
				}
				return new double[] { b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0 };
			}

			/// <summary>|H(e^jw)| in dB of biquad c at freq.</summary>
			private static float GainDb(double[] c, double freq)
			{
				double w = 2 * Math.PI * freq / SampleRate;
				double nr = c[0] + c[1] * Math.Cos(w) + c[2] * Math.Cos(2 * w);
				double ni = c[1] * Math.Sin(w) + c[2] * Math.Sin(2 * w);
				double dr = 1 + c[3] * Math.Cos(w) + c[4] * Math.Cos(2 * w);
				double di = c[3] * Math.Sin(w) + c[4] * Math.Sin(2 * w);
				return (float)(10 * Math.Log10((nr * nr + ni * ni) / (dr * dr + di * di)));
			}
		}
	}
}
