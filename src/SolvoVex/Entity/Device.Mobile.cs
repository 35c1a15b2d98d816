namespace SolvoVex.Entity
{
    public partial class Device
    {
        /// <summary>The label the mobile app shows for a provisioned token: its printed serial number.</summary>
        public string GetMobileProvisioningLabel()
        {
            return PrintedSerialNumber;
        }
    }
}
