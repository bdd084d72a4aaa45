/*
 * Holds a three-byte build number and orders Builds by comparing the bytes from first to last, so
 * 010203 is below 010300. A Build comes from a three-byte array or a six-digit string. It converts
 * back to a zero-padded string, to the raw bytes or to an integer.
 */
using System;
using System.Linq;

namespace Cinema
{
    public class Build
    {
        /// <summary>
        /// Always three bytes once a constructor has run.
        /// </summary>
        private byte[] _build;

        /// <summary>
        /// A three-byte array is kept by reference, not copied; any other length gives 000000.
        /// </summary>
        public Build(byte[] build)
        {
            if (build.Length == 3)
                _build = build;
            else
                _build = new byte[3];
        }

        /// <summary>
        /// Reads three two-digit decimal pairs, e.g. "010203" gives 1, 2, 3. A pair that fails to
        /// parse stays 0, and any length other than six gives 000000.
        /// </summary>
        public Build(string buildStr)
        {
            byte build0 = 0;
            byte build1 = 0;
            byte build2 = 0;
            if (buildStr.Length == 6)
            {
                byte.TryParse(buildStr.Substring(0, 2), out build0);
                byte.TryParse(buildStr.Substring(2, 2), out build1);
                byte.TryParse(buildStr.Substring(4, 2), out build2);
            }

            _build = new byte[3] { build0, build1, build2 };
        }

        private byte _0 { get { return _build[0]; } }
        private byte _1 { get { return _build[1]; } }
        private byte _2 { get { return _build[2]; } }

        /// <summary>
        /// Decides at the first byte that differs; later bytes only break ties.
        /// </summary>
        public static bool operator <(Build par1, Build par2)
        {
            if (par1._0 < par2._0)
                return true;
            if (par1._0 == par2._0 && par1._1 < par2._1)
                return true;
            if (par1._0 == par2._0 && par1._1 == par2._1 && par1._2 < par2._2)
                return true;
            return false;
        }

        public static bool operator >(Build par1, Build par2)
        {
            if (par1._0 > par2._0)
                return true;
            if (par1._0 == par2._0 && par1._1 > par2._1)
                return true;
            if (par1._0 == par2._0 && par1._1 == par2._1 && par1._2 > par2._2)
                return true;
            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != GetType())
                return false;
            return _build.SequenceEqual(((Build)obj)._build);
        }

        public override int GetHashCode()
        {
            // Hashes the three bytes, as Equals compares them, so equal Builds hash alike.
            return _build[0] << 16 | _build[1] << 8 | _build[2];
        }

        /// <summary>
        /// Equality goes through Equals, which compares the three bytes.
        /// </summary>
        public static bool operator <=(Build par1, Build par2)
        {
            return (par1 < par2 || par1.Equals(par2));
        }

        public static bool operator >=(Build par1, Build par2)
        {
            return (par1 > par2 || par1.Equals(par2));
        }

        public string ToString()
        {
            return _build[0].ToString("d2") + _build[1].ToString("d2") + _build[2].ToString("d2");
        }

        public static Build Empty
        {
            get { return new Build(new byte[]{0,0,0}); }
        }

        /// <summary>
        /// Returns the internal array itself, so writes to it change this Build.
        /// </summary>
        public byte[] Bin
        {
            get { return _build; }
        }

        /// <summary>
        /// Reads the padded string as a number, e.g. bytes 1, 2, 3 give "010203" and then 10203.
        /// </summary>
        public Int32 Num()
        {
            Int32 num;
            Int32.TryParse((this.ToString()), out num);

            return num;
        }
    }
}
