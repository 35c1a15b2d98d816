/*
 * Entity storing server data and a challenge for an app id, with user verification text and
 * required creation and expiry times.
 */
namespace MfaDbEf6
{
    
    public partial class FIDOUAFServerData
    {
        public int Id { get; set; }
        public string server_data { get; set; }
        public string server_challenge { get; set; }
        public string app_id { get; set; }
        public string user_verification { get; set; }
        public System.DateTime expiry { get; set; }
        public System.DateTime created { get; set; }
    }
}
