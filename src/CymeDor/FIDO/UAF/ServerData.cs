/*
 * Holds server data as Base64Url bytes and checks it against stored records that have not yet
 * expired.
 */
using Newtonsoft.Json;
using ElsaRix.JSON;
using ElsaRix.JSON.Type;
using SolvoVex.Context;
using SolvoVex.Entity;
using System;
using System.Linq;

namespace CymeDor.FIDO.UAF
{
    public class ServerData : Base64UrlData
    {
        public ServerData() : base()
        {
            base.MinByteLength = 1;
            base.MaxByteLength = 1536;
        }

        public ServerData(byte[] bytes) : base(bytes)
        {
        }

        public ServerData(string base64UrlData) : base(base64UrlData) { }

        public bool IsValid(SolvoVexContext db, out FidouafserverData storedData)
        {
            // Compares the Base64Url string, then takes the first match whose Expiry is not before
            // local time; storedData is null when none match.
            storedData = db.FidouafserverData.Where(x => x.ServerData == this.Base64UrlEncoded).FirstOrDefault(x => x.Expiry >= System.DateTime.Now);

            return storedData != null;
        }
    }
}
