using System;
using System.Linq;
using SyleLioClassLib.Database;

namespace DalsaRo.Crypto
{
    /// <summary>
    /// Net48 counterpart of 003's DalsaRo.Crypto.KeyManagement (that one reads the net10 IAppSettings):
    /// the linked OathAuthenticationApi.cs names it in its key-management overloads. Here the server
    /// key of SyleLioClassLib.Database.KeyProviderInfo (appSettings System.Key/System.IV) decrypts.
    /// </summary>
    public class KeyManagement
    {
        /// <summary>Where a tenant's keys are kept: as stored (None), under the server's key, or by a remote service.</summary>
        public enum KeyManagementProvider
        {
            None = 0,
            SyleLioLocal = 1,
            SyleLio = 2
        }

        public KeyManagement(KeyManagementProvider provider)
        {
            KeyMgmtProvider = provider;
        }

        public KeyManagementProvider KeyMgmtProvider { get; }

        /// <summary>The clear bytes of a stored key (at most length of them).</summary>
        public byte[] DecryptBytes(byte[] data, int length)
        {
            if (KeyMgmtProvider == KeyManagementProvider.None)
            {
                return data;
            }
            if (KeyMgmtProvider == KeyManagementProvider.SyleLioLocal)
            {
                return LocalDec(data, length);
            }
            return RemoteDec(data, length);
        }

        /// <summary>Decrypts with the server's key, cut to length.</summary>
        public byte[] LocalDec(byte[] data, int length)
        {
            byte[] clear = KeyProviderInfo.LocalDecrypt(data);
            if (clear.Length > length)
            {
                return clear.Take(length).ToArray();
            }
            return clear;
        }

        /// <summary>No remote key service is reachable from this server: the call fails.</summary>
        public byte[] RemoteDec(byte[] data, int length)
        {
            throw new InvalidOperationException("The tenant's remote key provider is not reachable");
        }
    }
}
