/*
 * Base for tag-length-value records: stores the three values as given, without comparing the
 * length to the value's size.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public abstract class TlvAbstract
    {
        private ushort tag;
        private ushort length;
        private byte[] value;

        public ushort Tag { get => tag; set => tag = value; }
        public ushort Length { get => length; set => length = value; }
        public byte[] Value { get => value; set => this.value = value; }

	    public TlvAbstract(ushort tag, ushort length, byte[] value)
	    {
		    this.tag = tag;
		    this.length = length;
		    this.value = value;
	    }

	    /// <summary>
	    /// The default accepts everything; some subclasses override it to enforce sizes.
	    /// </summary>
	    public virtual bool IsValid()
	    {
		    return true;
	    }
    }
}
