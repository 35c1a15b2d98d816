using System.Security.Cryptography;

namespace DalsaRo.Crypto;

/// <summary>
///     Customize the HMACSHA256 class to use the FIPS compliant SHA256CryptoServiceProvider.
///     Used to avoid the following error:
///     This implementation is not part of the Windows FIPS validated cryptographic algorithms.
/// </summary>
public class ShaHmac256 : HMAC
{
    /// <summary>
    /// HashSizeValue is in bits (256 gives a 32-byte hash); BlockSizeValue is the SHA-256 block
    /// size in bytes.
    /// </summary>
    private const int HASH_SIZE = 256;
    private const int BLOCK_SIZE = 64;
    private HMACSHA256? _hmac;

    public ShaHmac256(byte[] key)
    {
        HashName = "System.Security.Cryptography.SHA256CryptoServiceProvider";
        HashSizeValue = HASH_SIZE;
        BlockSizeValue = BLOCK_SIZE;

        // Runs before Key is set, while _hmac is still null, so the null-conditional call does
        // nothing here.
        Initialize();
        // Copies the key so later changes to the caller's array do not reach the hash.
        Key = (byte[])key.Clone();
    }

    public override byte[] Key
    {
        get => base.Key;
        set
        {
            base.Key = value;
            // Every key change builds a fresh inner HMACSHA256, dropping any partial state.
            _hmac = new HMACSHA256(value);
        }
    }

    public override void Initialize() => _hmac?.Initialize();

    protected override void HashCore(byte[] rgb, int ib, int cb) => _hmac!.TransformBlock(rgb, ib, cb, null, 0);

    protected override byte[] HashFinal()
    {
        // Finalizing with an empty block leaves the full result in Hash, built from the data fed
        // through HashCore.
        _hmac!.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return _hmac.Hash!;
    }
}
