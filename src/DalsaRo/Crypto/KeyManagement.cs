using System.Security.Cryptography;
using System.Text;
using DalsaRo.Configuration;

namespace DalsaRo.Crypto;

/// <summary>
/// Protects stored secrets (token keys, login passwords) with the tenant's key provider. None
/// keeps them as given; SyleLioLocal encrypts with AES-256 in CFB-8 mode under the key and IV of
/// the "KeyManagement" settings, which keeps the length, so any stored bytes open to a secret of
/// the same length (token creation stores random bytes and hands out what they open to); the
/// other providers are remote key stores (HSM, KMS).
/// </summary>
public class KeyManagement
{
    /// <summary>
    /// The numbers are the values stored in PartnerSettings.EncyptionType.
    /// </summary>
    public enum KeyManagementProvider
    {
        None = 0,
        SyleLioLocal = 1,
        SyleLio = 2,
        SafeNet = 3,
        FutureEx = 4,
        nCipher = 5,
        Townsend = 6,
        CloudHsm = 7,
        Kms = 8
    }

    private readonly IAppSettings _settings;

    public KeyManagement(KeyManagementProvider provider, IAppSettings settings)
    {
        KeyMgmtProvider = provider;
        _settings = settings;
    }

    public KeyManagementProvider KeyMgmtProvider { get; }

    /// <summary>
    /// Opens a secret of the given clear length under the current provider.
    /// </summary>
    public byte[] DecryptBytes(byte[] data, int length)
    {
        switch (KeyMgmtProvider)
        {
            case KeyManagementProvider.None:
                return data;
            case KeyManagementProvider.SyleLioLocal:
                return LocalDec(data, length);
            default:
                return RemoteDec(data, length);
        }
    }

    public byte[] LocalDec(byte[] data, int length)
    {
        using var aes = LocalAes();
        var clear = aes.DecryptCfb(data, aes.IV, PaddingMode.None, 8);
        return clear.Length > length ? clear.Take(length).ToArray() : clear;
    }

    public byte[] LocalEnc(byte[] data)
    {
        using var aes = LocalAes();
        return aes.EncryptCfb(data, aes.IV, PaddingMode.None, 8);
    }

    public string LocalEncVariableStringDataToBase64(string data)
    {
        return Convert.ToBase64String(LocalEnc(Encoding.UTF8.GetBytes(data ?? string.Empty)));
    }

    public string LocalDecVariableStringFromBase64(string data)
    {
        using var aes = LocalAes();
        return Encoding.UTF8.GetString(aes.DecryptCfb(Convert.FromBase64String(data), aes.IV, PaddingMode.None, 8));
    }

    /// <summary>
    /// Text stored under the current provider, given back in clear.
    /// </summary>
    public string DecryptVariableStringFromBase64(string data)
    {
        switch (KeyMgmtProvider)
        {
            case KeyManagementProvider.None:
                return data;
            case KeyManagementProvider.SyleLioLocal:
                return LocalDecVariableStringFromBase64(data);
            default:
                return Encoding.UTF8.GetString(RemoteDec(Convert.FromBase64String(data), int.MaxValue));
        }
    }

    public byte[] RemoteDec(byte[] data, int length)
    {
        throw new CryptographicException($"The key provider {KeyMgmtProvider} is not reachable from this server.");
    }

    public string RemoteEncVariableStringDataToBase64(string data)
    {
        throw new CryptographicException($"The key provider {KeyMgmtProvider} is not reachable from this server.");
    }

    private Aes LocalAes()
    {
        var aes = Aes.Create();
        aes.Key = Convert.FromBase64String(_settings.KeyManagement.SyleLioLocal.Key);
        aes.IV = Convert.FromBase64String(_settings.KeyManagement.IV);
        return aes;
    }
}
