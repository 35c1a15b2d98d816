/*
 * Entity with the same device columns as Device, from the partner, job and batch ids through the
 * secret key, counters, OTP limits, matrix card and the temporary or sent OTP fields. It lacks the
 * push provisioning, usage, token alias and issuer columns and has no link to FIDO app
 * registrations. The context exposes it as its own DbSet, DeviceAbts, so its rows are queried and
 * saved separately from Devices.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class DeviceAbt
    {
        public int Id { get; set; }
        public Nullable<int> Partner_Id { get; set; }
        public Nullable<int> Job_Id { get; set; }
        public Nullable<int> Batch_Id { get; set; }
        public int Serial_Number { get; set; }
        public string Device_Version { get; set; }
        public string RFID_Tag { get; set; }
        public Nullable<int> RFID_Protocol { get; set; }
        public string Manufacturing_Date { get; set; }
        public int OTP_Length { get; set; }
        public int Serial_Number_Derivation_Method { get; set; }
        public string Max_Uses { get; set; }
        /// <summary>
        /// Secret key, starting counter and next counter are strings here, as on Device, so numeric
        /// handling happens in the code that reads them.
        /// </summary>
        public string Secret_Key { get; set; }
        public string Starting_Counter { get; set; }
        public int Secret_Key_Derivation_Method { get; set; }
        public int OTP_Type { get; set; }
        public string Printed_Serial_Number { get; set; }
        public Nullable<int> Assigned_Partner_User_Id { get; set; }
        public string Next_Counter { get; set; }
        public Nullable<System.DateTime> Last_OTP_Validation { get; set; }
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
        /// <summary>
        /// Each expiration date is nullable, like the TempOTP or SendOTP value it goes with.
        /// </summary>
        public Nullable<System.DateTime> TempOTP_Expiration_Date { get; set; }
        public Nullable<System.DateTime> SendOTP_Expiration_Date { get; set; }
    }
}
