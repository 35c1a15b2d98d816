// Net48 counterpart of 003's DalsaRo.Crypto.KeyManagement (that one reads the net10 IAppSettings):
// the linked OathAuthenticationApi.cs names it in its key-management overloads. Here the server
// key of SyleLioClassLib.Database.KeyProviderInfo (appSettings System.Key/System.IV) decrypts.
using System;
using System.Linq;
using SyleLioClassLib.Database;

namespace DalsaRo.Crypto
{
    public class KeyManagement
    {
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

        public byte[] DecryptBytes(byte[] data, int length)
        {
            return KeyMgmtProvider == KeyManagementProvider.None ? data
            : KeyMgmtProvider == KeyManagementProvider.SyleLioLocal ? LocalDec(data, length) : RemoteDec(data, length);
        }

        public byte[] LocalDec(byte[] data, int length)
        {
            byte[] clear = KeyProviderInfo.LocalDecrypt(data);
            return clear.Length > length ? clear.Take(length).ToArray() : clear;
        }

        public byte[] RemoteDec(byte[] data, int length)
        {
            throw new InvalidOperationException("The tenant's remote key provider is not reachable");
        }
    }
}
