using System;
using SyleLioClassLib.Database;

namespace VelraVio.utilities.models
{
    /// <summary>The push registrations of users' phones ([MobilePushNotification]) as the portal's user page keeps them.</summary>
    public class InterfaceMobilePushNotification
    {
        private string _lastError = string.Empty;

        public string GetLastError()
        {
            return _lastError;
        }

        /// <summary>Writes the user's (new) login name into the user's push registrations.</summary>
        public bool UpdateMobilePushNotificationUserName(Connection conn, int partnerId, int partnerUserId, string loginName)
        {
            try
            {
                // every registration of the user carries the login name
                _lastError = string.Empty;
                conn.Execute("UPDATE [MobilePushNotification] SET [Partner User]=@p0 WHERE [Partner Id]=@p1 AND [Partner User Id]=@p2",
                    loginName, partnerId, partnerUserId);
                return true;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                return false;
            }
        }
    }
}
