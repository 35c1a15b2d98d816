using System;

namespace SyleLioClassLib.Database
{
    // The portal's user pages: a token taken back to "not provisioned".
    public partial class InterfaceDevice
    {
        /// <summary>
        /// Clears the token's provisioning (the app's and the push registration's dates and
        /// token), so the user must activate it again; with clearPhysicalDevice also the phone
        /// it was bound to.
        /// </summary>
        public bool UpdateDeviceProvisionDates(Connection conn, TableDevice device, bool clearPhysicalDevice)
        {
            try
            {
                // clear the provisioning columns of the row and the object
                LastError = string.Empty;
                conn.Execute("UPDATE [Device] SET [Provision Date]=NULL, [Push Provision Date]=NULL, [Push Provision Token]=NULL" +
                             (clearPhysicalDevice ? ", [Physical Device Id]=NULL" : string.Empty) + " WHERE [Id]=@p0", device.Id);
                device.ProvisionDate = null;
                device.PushProvisionDate = null;
                device.PushProvisionToken = null;
                if (clearPhysicalDevice)
                {
                    device.PhysicalDeviceId = null;
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }
    }
}
