using System.Linq;

namespace SyleLioClassLib.Database
{
    /// <summary>The FIDO keys ([DeviceFIDOApp]) the portal deletes.</summary>
    public class InterfaceDeviceFIDOApp : InterfaceBase
    {
        /// <summary>Deletes the FIDO keys with these ids.</summary>
        public bool DeleteDevice(Connection conn, int[] ids)
        {
            return Try(() =>
            {
                // one parameter an id
                string inList = string.Join(",", ids.Select((id, index) => "@p" + index));
                conn.Execute("DELETE FROM [DeviceFIDOApp] WHERE [Id] IN (" + inList + ")", ids.Cast<object>().ToArray());
                return true;
            });
        }
    }
}
