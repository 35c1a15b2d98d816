/*
 * Entity for one authenticator device row: the partner, job, batch and assigned-user ids, the
 * secret key, counter and OTP settings, matrix card fields, temporary and sent OTP values with
 * their expiry times, and push provisioning details. Counters and Max_Uses are strings, while
 * OTP_Length and the derivation methods are ints. The constructor fills DeviceFIDOApps with an
 * empty set, and the collection is virtual, so EF can load linked FIDO registrations lazily
 * through a proxy.
 */
namespace MfaDbEf6
{
    using System;
    using System.Collections.Generic;
    
    public partial class Device
    {
        public Device()
        {
            this.DeviceFIDOApps = new HashSet<DeviceFIDOApp>();
        }
    
        public int Id { get; set; }
        /// <summary>
        /// Partner, job and batch ids are nullable, so a device row can be stored without any of
        /// them.
        /// </summary>
        public Nullable<int> Partner_Id { get; set; }
        public Nullable<int> Job_Id { get; set; }
        public Nullable<int> Batch_Id { get; set; }
        /// <summary>
        /// The numeric serial is required. The printed serial is a separate, optional string
        /// column.
        /// </summary>
        public int Serial_Number { get; set; }
        public string Device_Version { get; set; }
        public string RFID_Tag { get; set; }
        public Nullable<int> RFID_Protocol { get; set; }
        public string Manufacturing_Date { get; set; }
        public int OTP_Length { get; set; }
        public int Serial_Number_Derivation_Method { get; set; }
        public string Max_Uses { get; set; }
        public string Secret_Key { get; set; }
        public string Starting_Counter { get; set; }
        public int Secret_Key_Derivation_Method { get; set; }
        public int OTP_Type { get; set; }
        public string Printed_Serial_Number { get; set; }
        public Nullable<int> Assigned_Partner_User_Id { get; set; }
        public string Next_Counter { get; set; }
        public Nullable<System.DateTime> Last_OTP_Validation { get; set; }
        /// <summary>
        /// Failed request count, window size and drift are nullable shorts, so code reading them
        /// must handle null as well as a number.
        /// </summary>
        public Nullable<short> Failed_OTP_Requests { get; set; }
        public Nullable<short> OTP_Window_Size { get; set; }
        public string PIN { get; set; }
        public string Unique_Identifier { get; set; }
        public Nullable<System.DateTime> Secret_Key_Expiration { get; set; }
        public string Secret_Key_Challenge_Server { get; set; }
        public string Secret_Key_Challenge_Client { get; set; }
        public short Device_Type { get; set; }
        public string Manufacturer { get; set; }
        public string Physical_Device_Id { get; set; }
        public Nullable<System.DateTime> Provision_Date { get; set; }
        public Nullable<short> Status { get; set; }
        public Nullable<short> Time_Drift { get; set; }
        public string MatrixCardValue { get; set; }
        public string MatrixChallenge { get; set; }
        public Nullable<short> MatrixRows { get; set; }
        public Nullable<short> MatrixColumns { get; set; }
        public string MatrixOptions { get; set; }
        public string MatrixRowHeader { get; set; }
        public string TempOTP { get; set; }
        public string SendOTP { get; set; }
        public Nullable<System.DateTime> TempOTP_Expiration_Date { get; set; }
        public Nullable<System.DateTime> SendOTP_Expiration_Date { get; set; }
        public Nullable<System.DateTime> Push_Provision_Date { get; set; }
        public string Usage { get; set; }
        public string Push_Provision_Token { get; set; }
        public string Mobile_Token_Issuer_Name { get; set; }
        public string Token_Alias { get; set; }
    
        /// <summary>
        /// Being virtual lets EF6 override the property in a proxy and load the related
        /// DeviceFIDOApp rows on first access.
        /// </summary>
        public virtual ICollection<DeviceFIDOApp> DeviceFIDOApps { get; set; }
    }
}
