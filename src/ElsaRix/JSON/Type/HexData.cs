/*
 * Wraps a byte array and renders it as lower-case hex, two digits per byte; for example, { 0x0A,
 * 0xFF } becomes "0aff".
 */
using System;
using System.Text;

namespace ElsaRix.JSON.Type
{
    /// <summary>Binary data shown as a lower-case hexadecimal string.</summary>
    public class HexData
    {
        public HexData(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }

        public string HexString
        {
            get
            {
                // Rebuilt on every read. Null bytes throw here, because the constructor accepts
                // them.
                var sb = new StringBuilder(Bytes.Length * 2);
                foreach (byte b in Bytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public override string ToString() => HexString;
    }
}
