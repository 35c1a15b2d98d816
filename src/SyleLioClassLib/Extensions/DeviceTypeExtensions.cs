/*
 * Turns a token's stored kind and status numbers into label texts looked up by key through
 * SyleLioMessageUtility.GetSystemMessage. DropDownListExtensions.PopulateDeviceType uses
 * GetDeviceTypeDisplayText as the text of each item it adds, so the token-kind lists and these
 * labels stay the same.
 */
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;

namespace SyleLioClassLib.Extensions
{
    /// <summary>The texts the portal shows for a token's kind and status.</summary>
    public static class DeviceTypeExtensions
    {
        /// <summary>The name of a kind of token ([Device].[Device Type]); the number itself when it has none.</summary>
        public static string GetDeviceTypeDisplayText(short deviceType)
        {
            // the text of each kind the portal offers
            switch ((DeviceTypesEnum)deviceType)
            {
                case DeviceTypesEnum.OathHard:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceTypeHardware");
                case DeviceTypesEnum.SurePassIdDesktopTOTP:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceTypeDesktop");
                // SmartCard is in neither of PopulateDeviceType's lists, yet a token stored with
                // this kind still gets its label here.
                case DeviceTypesEnum.SmartCard:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceTypeSmartCard");
                case DeviceTypesEnum.MatrixCard:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceTypeMatrixCard");
                case DeviceTypesEnum.Messaging:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceTypeMessaging");
                case DeviceTypesEnum.GoogleAuthenticator:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceTypeGoogleAuthenticator");
                case DeviceTypesEnum.SurePassIdMobileApp:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceTypeMobile");
                case DeviceTypesEnum.Voice:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceTypeVoice");
                case DeviceTypesEnum.Fido:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceTypeFido");
                case DeviceTypesEnum.Yubikey:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceTypeYubikey");
                // A kind with no case here falls back to its number as text, so a stored value of
                // 99 shows as "99" instead of failing.
                default:
                    return deviceType.ToString();
            }
        }

        /// <summary>The name of a token's status ([Device].[Status]; none counts as enabled).</summary>
        public static string GetDeviceStatusDisplayText(short? status)
        {
            // in stock, disabled, or enabled
            switch ((DeviceEnabledStatusEnum)status.GetValueOrDefault())
            {
                case DeviceEnabledStatusEnum.Inventory:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelInventory");
                case DeviceEnabledStatusEnum.Disabled:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelDisabled");
                // Any number other than those of Inventory and Disabled shows as enabled; a null
                // status is read as 0 first, by GetValueOrDefault.
                default:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelEnabled");
            }
        }
    }
}
