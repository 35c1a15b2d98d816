using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Database
{
    // The portal's user pages: what kind of token a row is (which actions it takes).
    public partial class TableDevice
    {
        /// <summary>A token the user holds in hand: an OATH key fob, a card or a YubiKey.</summary>
        public bool IsTokenHardToken()
        {
            DeviceTypesEnum kind = (DeviceTypesEnum)DeviceType;
            return kind == DeviceTypesEnum.OathHard || kind == DeviceTypesEnum.ElectronicCard || kind == DeviceTypesEnum.SmartCard ||
                   kind == DeviceTypesEnum.MatrixCard || kind == DeviceTypesEnum.Yubikey;
        }

        /// <summary>A token in a phone app (the product's app or an authenticator app).</summary>
        public bool IsTokenMobileToken()
        {
            DeviceTypesEnum kind = (DeviceTypesEnum)DeviceType;
            return kind == DeviceTypesEnum.SurePassIdMobileApp || kind == DeviceTypesEnum.GoogleAuthenticator;
        }

        /// <summary>A token of the desktop TOTP app.</summary>
        public bool IsTokenDesktopToken()
        {
            return (DeviceTypesEnum)DeviceType == DeviceTypesEnum.SurePassIdDesktopTOTP;
        }
    }
}
