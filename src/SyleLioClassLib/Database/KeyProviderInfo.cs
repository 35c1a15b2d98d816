using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Database
{
    /// <summary>
    /// How a tenant's secrets (passwords, token keys) are stored: as typed (None), or encrypted
    /// with the server's key (appSettings System.Key and System.IV, base64; the same values as
    /// 003's KeyManagement SyleLioLocal key and IV) as base64 text (token keys: hex).
    /// </summary>
    public class KeyProviderInfo
    {
        public KeyManagementProviderEnum KeyProvider { get; }

        /// <summary>No settings: secrets are kept as typed (provider NONE).</summary>
        public KeyProviderInfo() : this(null)
        {
        }

        public KeyProviderInfo(TablePartnerSettings settings)
        {
            KeyProvider = (KeyManagementProviderEnum)(settings?.EncyptionType ?? 0);
        }

        /// <summary>The key management of a provider chosen for a new tenant.</summary>
        public KeyProviderInfo(KeyManagementProviderEnum keyProvider)
        {
            KeyProvider = keyProvider;
        }

        /// <summary>AES-256 in CFB-8 mode without padding (the length is kept), as 003's local key provider.</summary>
        private static SymmetricAlgorithm ServerKey()
        {
            string key = SyleLioConfiguration.GetAppSetting("System.Key");
            string iv = SyleLioConfiguration.GetAppSetting("System.IV");
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(iv))
            {
                throw new InvalidOperationException("System.Key/System.IV are not configured");
            }

            return new RijndaelManaged
            {
                BlockSize = 128,
                Mode = CipherMode.CFB,
                FeedbackSize = 8,
                Padding = PaddingMode.None,
                Key = Convert.FromBase64String(key),
                IV = Convert.FromBase64String(iv)
            };
        }

        /// <summary>Encrypts with the server's key.</summary>
        public static byte[] LocalEncrypt(byte[] data)
        {
            using (SymmetricAlgorithm aes = ServerKey())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>The key-management object the product's OATH code (DalsaRo.Crypto) takes.</summary>
        public DalsaRo.Crypto.KeyManagement KeyManagement()
        {
            return new DalsaRo.Crypto.KeyManagement((DalsaRo.Crypto.KeyManagement.KeyManagementProvider)KeyProvider);
        }

        /// <summary>The stored form of a token key given in hex: hex of the key, encrypted by the provider.</summary>
        public string ProtectKeyHex(string keyHex)
        {
            if (KeyProvider == KeyManagementProviderEnum.NONE_BASE64)
            {
                return keyHex.ToUpperInvariant();
            }

            // under the server's key: the key's bytes encrypted, as hex
            if (KeyProvider == KeyManagementProviderEnum.LOCAL)
            {
                byte[] bytes = Enumerable.Range(0, keyHex.Length / 2).Select(i => Convert.ToByte(keyHex.Substring(i * 2, 2), 16)).ToArray();
                return BitConverter.ToString(LocalEncrypt(bytes)).Replace("-", "");
            }
            throw new InvalidOperationException("The tenant's remote key provider is not reachable");
        }

        /// <summary>Decrypts with the server's key.</summary>
        public static byte[] LocalDecrypt(byte[] data)
        {
            using (SymmetricAlgorithm aes = ServerKey())
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                return decryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>The text of a secret stored under the server's key (base64).</summary>
        public string LocalDecVariableStringFromBase64(string value)
        {
            return Encoding.UTF8.GetString(LocalDecrypt(Convert.FromBase64String(value)));
        }

        /// <summary>The stored form (base64) of a text under the server's key.</summary>
        public string LocalEncVariableStringToBase64(string value)
        {
            using (SymmetricAlgorithm aes = ServerKey())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(value);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>No remote key service is reachable from this server: the call fails.</summary>
        public string RemoteDecVariableStringFromBase64(string value)
        {
            throw new InvalidOperationException("The tenant's remote key provider is not reachable");
        }

        /// <summary>No remote key service is reachable from this server: the call fails.</summary>
        public string RemoteEncVariableStringDataToBase64(string value)
        {
            throw new InvalidOperationException("The tenant's remote key provider is not reachable");
        }

        /// <summary>The stored form of a secret typed in clear.</summary>
        public string Protect(string value)
        {
            if (string.IsNullOrEmpty(value) || KeyProvider == KeyManagementProviderEnum.NONE_BASE64)
            {
                return value;
            }

            if (KeyProvider == KeyManagementProviderEnum.LOCAL)
            {
                return LocalEncVariableStringToBase64(value);
            }

            throw new InvalidOperationException("The tenant's remote key provider is not reachable");
        }

        /// <summary>The clear text of a stored secret.</summary>
        public string Reveal(string value)
        {
            if (string.IsNullOrEmpty(value) || KeyProvider == KeyManagementProviderEnum.NONE_BASE64)
            {
                return value;
            }

            if (KeyProvider == KeyManagementProviderEnum.LOCAL)
            {
                return LocalDecVariableStringFromBase64(value);
            }
            return RemoteDecVariableStringFromBase64(value);
        }

        /// <summary>The clear text of a secret stored by the tenant's key provider (009 decrypts the SSO certificate's password so).</summary>
        public string DecryptVariableStringFromBase64(string value)
        {
            return Reveal(value);
        }
    }
}
