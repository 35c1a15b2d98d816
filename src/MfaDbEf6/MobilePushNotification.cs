/*
 * Entity for a push notification registration under a partner. It holds a push type, user, relying
 * party endpoint, device and token strings, optional device and user ids, an APNs topic, and
 * created and last-used dates.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class MobilePushNotification
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public int Push_Type { get; set; }
        public string Partner_User { get; set; }
        public string Relying_Partner_Endpoint { get; set; }
        public string Device { get; set; }
        public string Token { get; set; }
        public System.DateTime Create_Date { get; set; }
        public Nullable<System.DateTime> Last_Used_Date { get; set; }
        public Nullable<int> Device_Id { get; set; }
        public Nullable<int> Partner_User_Id { get; set; }
        public string ApnsTopic { get; set; }
    }
}
