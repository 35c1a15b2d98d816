/*
 * Entity for one FIDO registration under a partner, optionally tied to a user and a device. It
 * holds a Base64 key handle, an app id hash, a public key, challenge and session fields, and a
 * helper that looks up the registration's user-defined name by id.
 */
namespace MfaDbEf6
{
    using System;
    using System.Linq;
    
    public partial class DeviceFIDOApp
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public Nullable<int> Partner_User_Id { get; set; }
        public Nullable<int> Device_Id { get; set; }
        public string KeyHandleB64 { get; set; }
        public string AppIdHashB64 { get; set; }
        public string AppIdECC256PublicCertB64 { get; set; }
        public string AttestationDERCert { get; set; }
        public string AppId_Friendly_Name { get; set; }
        public string Version { get; set; }
        public string SessionIdB64 { get; set; }
        public int State { get; set; }
        public string ChallengeHashB64 { get; set; }
        public System.DateTime Last_Update_Date { get; set; }
        public int Last_Counter { get; set; }
        public string User_Defined_Name { get; set; }
        public string Supported_Transports { get; set; }
        public string AAID { get; set; }
        public string AAGUID { get; set; }
        public string tcDisplayPNGCharacteristics { get; set; }
        public Nullable<int> deregistered { get; set; }
    
        public virtual Device Device { get; set; }
    
        /// <summary>
        /// Opens a context from configuration and runs the lookup. The using block disposes the
        /// context when it ends, even if the query throws.
        /// </summary>
        public static string GetUserDefinedNameById(int id)
        {
            using (var db = new MfaDbContext(""))
            {
                return GetUserDefinedNameById(db, id);
            }
        }
    
        /// <summary>
        /// Projects only User_Defined_Name for the matching Id. It returns null when no row
        /// matches, and SingleOrDefault throws when more than one does.
        /// </summary>
        public static string GetUserDefinedNameById(MfaDbContext db, int id)
        {
            return db.DeviceFIDOApps.Where(device => device.Id == id).Select(device => device.User_Defined_Name).SingleOrDefault();
        }
    }
}
