/*
 * Classifies a Device by comparing its numeric DeviceType with QuariVo device-type constants. FOB,
 * ElectronicCard and Treo count as hardware tokens; a separate set counts as software tokens.
 */
using QuariVo;

namespace BellaFen.Extensions {
    public static class DeviceTypeExtensions {
        /// <summary>
        /// Any other type, such as SmartCard or SMS, yields false here. The two lists share no
        /// member, so a device can never pass both this check and the soft-token one.
        /// </summary>
        public static bool IsDeviceValidHardToken(this Device device) {
            return
                device.DeviceType == (int)QuariVo.Constants.DeviceTypes.FOB ||
                device.DeviceType == (int)QuariVo.Constants.DeviceTypes.ElectronicCard ||
                device.DeviceType == (int)QuariVo.Constants.DeviceTypes.Treo;
        }

        /// <summary>
        /// Only GoogleAuthenticator, Desktop and SyleLio count as software tokens.
        /// </summary>
        public static bool IsDeviceValidSoftToken(this Device device) {
            return
                device.DeviceType == (int)QuariVo.Constants.DeviceTypes.GoogleAuthenticator ||
                device.DeviceType == (int)QuariVo.Constants.DeviceTypes.Desktop ||
                device.DeviceType == (int)QuariVo.Constants.DeviceTypes.SyleLio;
        }
    }
}
