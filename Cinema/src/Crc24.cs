/*
 * Computes a 24-bit CRC one byte at a time: Update folds in a byte, Value reads the result and
 * Reset restores the initial value.
 */
using System;
namespace Cinema
{
	public class Crc24
	{
		private const int Crc24Init = 0xb704ce;
		private const int Crc24Poly = 0x1864cfb;
		private int crc = Crc24Init;

		public Crc24()
		{
		}

		public void Update(int b)
		{
			// The byte enters bits 16–23; any shift that carries into bit 24 is cancelled by the
			// polynomial, whose bit 24 is set.
			crc  ^= (b << 16);
			for (int i  = 0; i < 8; i++)
			{
				crc <<= 1;
				if ((crc & 0x1000000) != 0)
				{
					crc ^= Crc24Poly;
				}
			}
		}

		[Obsolete("Use 'Value' property instead")]
		public int GetValue()
		{
			return crc;
		}

		public int Value
		{
			get { return crc; }
		}

		public void  Reset()
		{
			crc = Crc24Init;
		}


	}
}
