/*
 * Identifier record that is valid only when its value is exactly nine bytes long.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public class Aaid : TlvAbstract
    {
        public override bool IsValid()
        {
            return this.Value.Length == 9;
        }

        public override string ToString()
        {
            // The text depends on the runtime's default encoding.
            return System.Text.Encoding.Default.GetString(this.Value);
        }

        public Aaid(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }
    }
}
