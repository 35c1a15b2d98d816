/*
 * Collects byte chunks in insertion order and feeds them into a BouncyCastle signer, so callers
 * build the exact message a signature covers, piece by piece.
 */
using Org.BouncyCastle.Crypto;
using System.Collections.Generic;
using System.Text;

namespace CymeDor.Models.MobileApp
{
    public  class SignatureData
    {
        public List<byte[]> DataByteList { get; set; } = new List<byte[]>();

        public void Add(byte[] data)
        {
            DataByteList.Add(data);
        }

        public void Add(int data)
        {
            // Integers go through their decimal string, so 42 becomes the two ASCII bytes of "42".
            Add(data.ToString());
        }

        public void Add(string data)
        {
            DataByteList.Add(Encoding.ASCII.GetBytes(data));
        }

        public void PopulateSigner(ISigner signer)
        {
            foreach (byte[] data in DataByteList)
            {
                signer.BlockUpdate(data, 0, data.Length);
            }
        }
    }
}
