/*
 * Turns stored codes and configuration strings into values the pages use. Enum names from
 * configuration are parsed with a fallback default, and numeric status, device-type and OTP-type
 * codes become localized labels fetched through spCommonPage.GetSystemMessage. Most label helpers
 * HTML-encode the text and then escape it for a JavaScript string literal; codes they do not know
 * are shown with their raw number. Parsing failures are swallowed and do not reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using QuariVo.Constants;
using BellaFen.Extensions;

namespace BellaFen {
    public class Util {
        /// <summary>
        /// Enum.Parse is case-sensitive and throws on null or unknown names, which leaves
        /// defaultOtpType in place. So with the default argument an unrecognised otpType such as
        /// "Foo" shows the FIDO2 2FA label. The raw otpType is returned only for parsed values
        /// outside the three listed cases.
        /// </summary>
        public static string GetOtpTypeDisplayName(string otpType, spCommonPage sp, OTPTypes defaultOtpType = OTPTypes.FIDO2_2FA) {
            try {
                defaultOtpType = (OTPTypes)Enum.Parse(typeof(OTPTypes), otpType);
            } catch (Exception) {
            }

            switch (defaultOtpType) {
                case OTPTypes.FIDO2_UV:
                    return sp.GetSystemMessage("GEN_LabelOTPTypeFIDO2UV");

                case OTPTypes.U2F:
                    return sp.GetSystemMessage("GEN_LabelOTPTypeFIDOU2FObsolete");

                case OTPTypes.FIDO2_2FA:
                    return sp.GetSystemMessage("GEN_LabelOTPTypeFIDO22FA");

                default:
                    return otpType;
            }
        }

        /// <summary>
        /// Only the first list entry is read. A null list returns the default directly, and an
        /// empty list parses "", which throws and also returns the default.
        /// </summary>
        public static OTPTypes GetConfigOtpType(List<string> configOtpTypes, OTPTypes defaultOtpType = OTPTypes.FIDO2_2FA) {
            try {
                if (configOtpTypes == null) return defaultOtpType;
                defaultOtpType = (OTPTypes)Enum.Parse(typeof(OTPTypes), configOtpTypes?.FirstOrDefault() ?? string.Empty);
            } catch (Exception) {
            }

            return defaultOtpType;
        }

        /// <summary>
        /// Same rule as GetConfigOtpType: the first entry names a DeviceTypes member, and a null
        /// list, an empty list or an unknown name gives defaultDeviceType.
        /// </summary>
        public static DeviceTypes GetConfigDeviceType(List<string> configDeviceTypes, DeviceTypes defaultDeviceType = DeviceTypes.SyleLio) {
            try {
                if (configDeviceTypes == null) return defaultDeviceType;
                defaultDeviceType = (DeviceTypes)Enum.Parse(typeof(DeviceTypes), configDeviceTypes?.FirstOrDefault() ?? string.Empty);
            } catch (Exception) {
            }

            return defaultDeviceType;
        }

        /// <summary>
        /// Codes 0 and 1 both read as not activated and 2 as activated; any other code is shown as
        /// its number, e.g. 5 gives "5".
        /// </summary>
        public static string GetActivationStatus(short activationStatus, spCommonPage sp) {
            switch (activationStatus) {
                case 0:
                case 1:
                    return sp.GetSystemMessage("GEN_ButtonActivationNotActivated");

                case 2:
                    return sp.GetSystemMessage("GEN_ButtonActivationStatusActivated");

                default:
                    return activationStatus.ToString();
            }
        }

        /// <summary>
        /// The configured value falls back to 30 when unparseable, and zero or negative values are
        /// also replaced by 30. So "0" or "-10" give 30, while "60" gives 60.
        /// </summary>
        public static short GetGonfigOtpTokenWindowSize() {
            var windowSize = SyleLioConfiguration.DefaultNewSoftTokenOtpWindow.ToInt16(30);
            return windowSize > 0 ? windowSize : (short)30;
        }

        /// <summary>
        /// Same pattern, with 5 as the fallback for unparseable, zero or negative drift values.
        /// </summary>
        public static short GetConfigOtpTokenDriftSize() {
            var driftSize = SyleLioConfiguration.DefaultNewSoftTokenOtpDriftUnit.ToInt16(5);
            return driftSize > 0 ? driftSize : (short)5;
        }

        /// <summary>
        /// Uses the first entry of DefaultNewSoftTokenUsages as a DeviceUsage name; a null or empty
        /// list or an unknown name keeps defaultSoftTokenUsage.
        /// </summary>
        public static DeviceUsage GetConfigOtpTokenUsage(DeviceUsage defaultSoftTokenUsage = DeviceUsage.Both) {
            var configUsageTypes = SyleLioConfiguration.DefaultNewSoftTokenUsages;
            try {
                defaultSoftTokenUsage = (DeviceUsage)Enum.Parse(typeof(DeviceUsage), configUsageTypes?.FirstOrDefault() ?? string.Empty);
            } catch (Exception) {
            }

            return defaultSoftTokenUsage;
        }

        /// <summary>
        /// Expects a dotted build string of exactly four parts and treats the third part as a day
        /// count from the start of 2000. Any other part count, a null build or a non-numeric third
        /// part gives an empty string.
        /// </summary>
        public static string GetBuildDate(string build) {
            var strValue = string.Empty;

            try {
                var words = build.Split('.');

                if (words.Length == 4) {
                    var dt = new DateTime(2000, 1, 1, 0, 0, 0);
                    dt = dt.AddDays(Convert.ToDouble(words[2]));
                    // The dashes in the format are literal, so the result is a two-digit month,
                    // day and year joined by dashes.
                    strValue = dt.ToString("MM-dd-yy");
                }
            } catch (Exception) {
            }

            return strValue;
        }

        /// <summary>
        /// Maps TokenEnabledStatusValues to a label; any status not listed returns an empty string
        /// rather than the number.
        /// </summary>
        public static string GetDeviceEnabledStatusString(short deviceStatus, spCommonPage sp) {
            var strValue = string.Empty;
            switch (deviceStatus) {
                case (short)TokenEnabledStatusValues.New:
                    // The label is HTML-encoded first and then escaped for a single-quoted
                    // JavaScript literal, the same chain used by the other label helpers here.
                    strValue = sp.GetSystemMessage("GEN_LabelDeviceStatusNew").HtmlEncode().FormatDataForJScript();
                    break;

                case (short)TokenEnabledStatusValues.Enabled:
                    strValue = sp.GetSystemMessage("GEN_LabelDeviceStatusEnabled").HtmlEncode().FormatDataForJScript();
                    break;

                case (short)TokenEnabledStatusValues.Disabled:
                    strValue = sp.GetSystemMessage("GEN_LabelDeviceStatusDisabled").HtmlEncode().FormatDataForJScript();
                    break;

                case (short)TokenEnabledStatusValues.TestMode:
                    strValue = sp.GetSystemMessage("GEN_LabelDeviceStatusTestMode").HtmlEncode().FormatDataForJScript();
                    break;
            }

            return strValue;
        }

        /// <summary>
        /// Each DeviceTypes member is compared with the short code through the number its
        /// GetHashCode returns. An unmatched code yields the text "Device Type= N", encoded the
        /// same way as the labels.
        /// </summary>
        public static string GetDeviceTypeString(short deviceType, spCommonPage sp) {
            string strValue;
            if (deviceType == DeviceTypes.FOB.GetHashCode()) {
                strValue = sp.GetSystemMessage("GEN_LabelOTPDeviceTypeFOB").HtmlEncode().FormatDataForJScript();
            } else if (deviceType == DeviceTypes.Treo.GetHashCode()) {
                strValue = sp.GetSystemMessage("GEN_LabelOTPDeviceTypeTreo").HtmlEncode().FormatDataForJScript();
            } else if (deviceType == DeviceTypes.Desktop.GetHashCode()) {
                strValue = sp.GetSystemMessage("GEN_LabelOTPDeviceTypeDesktop").HtmlEncode().FormatDataForJScript();
            } else if (deviceType == DeviceTypes.ElectronicCard.GetHashCode()) {
                strValue = sp.GetSystemMessage("GEN_LabelOTPDeviceTypeElectronicCard").HtmlEncode().FormatDataForJScript();
            } else if (deviceType == DeviceTypes.SmartCard.GetHashCode()) {
                strValue = sp.GetSystemMessage("GEN_LabelOTPDeviceTypeSmartCard").HtmlEncode().FormatDataForJScript();
            } else if (deviceType == DeviceTypes.MatrixCard.GetHashCode()) {
                strValue = sp.GetSystemMessage("GEN_LabelOTPDeviceTypeMatrixCard").HtmlEncode().FormatDataForJScript();
            } else if (deviceType == DeviceTypes.GoogleAuthenticator.GetHashCode()) {
                strValue = sp.GetSystemMessage("GEN_LabelOTPDeviceTypeGoogleAuthenticator").HtmlEncode().FormatDataForJScript();
            } else if (deviceType == DeviceTypes.SyleLio.GetHashCode()) {
                strValue = sp.GetSystemMessage("GEN_LabelOTPDeviceTypeSyleLio").HtmlEncode().FormatDataForJScript();
            } else if (deviceType == DeviceTypes.NymiBand.GetHashCode()) {
                strValue = sp.GetSystemMessage("GEN_LabelOTPDeviceTypeNymiBand").HtmlEncode().FormatDataForJScript();
            } else if (deviceType == DeviceTypes.FIDO.GetHashCode()) {
                strValue = sp.GetSystemMessage("GEN_LabelOTPDeviceTypeFIDO").HtmlEncode().FormatDataForJScript();
            } else if (deviceType == DeviceTypes.SMS.GetHashCode()) {
                strValue = sp.GetSystemMessage("GEN_LabelOTPDeviceTypeSMS").HtmlEncode().FormatDataForJScript();
            } else if (deviceType == DeviceTypes.VoiceSMS.GetHashCode()) {
                strValue = sp.GetSystemMessage("GEN_LabelOTPDeviceTypeVoiceSMS").HtmlEncode().FormatDataForJScript();
            } else {
                strValue = HttpUtility.HtmlEncode($"Device Type= {deviceType}").FormatDataForJScript();
            }

            return strValue;
        }

        /// <summary>
        /// Maps the int code to a FIDO status label. Code 100 shares the label of 0 and 200 the
        /// label of 2, and unmatched codes give "Device Type= N".
        /// </summary>
        public static string GetFidoDeviceStatusString(int deviceType, spCommonPage sp) {
            string strValue;
            switch (deviceType) {
                case 3:
                    strValue = sp.GetSystemMessage("GEN_LabelFIDODeviceStatusAuthCompleted");
                    break;

                case 2:
                case 200:
                    strValue = sp.GetSystemMessage("GEN_LabelFIDODeviceStatusAuthInit");
                    break;

                case 1:
                    strValue = sp.GetSystemMessage("GEN_LabelFIDODeviceStatusEnrollCompleted");
                    break;

                case 0:
                case 100:
                    strValue = sp.GetSystemMessage("GEN_LabelFIDODeviceStatusEnrollInitCompleted");
                    break;

                case -1:
                    strValue = sp.GetSystemMessage("GEN_LabelFIDODeviceStatusNone");
                    break;

                default:
                    // Unlike the other label helpers, these results are not passed through
                    // FormatDataForJScript, and the labels from GetSystemMessage are not
                    // HTML-encoded.
                    strValue = $"Device Type= {deviceType}".HtmlEncode();
                    break;
            }

            return strValue;
        }

        /// <summary>
        /// Maps OTP type codes written as literal numbers rather than enum members; unmatched codes
        /// give "OTP Type=N", encoded the same way as the labels.
        /// </summary>
        public static string GetOtpTypeString(int otpType, spCommonPage sp) {
            string strValue;
            switch (otpType) {
                case 22:
                    strValue = sp.GetSystemMessage("GEN_LabelOTPTypeOffLine").HtmlEncode().FormatDataForJScript();
                    break;

                case 0:
                    strValue = sp.GetSystemMessage("GEN_LabelOTPTypeEvent").HtmlEncode().FormatDataForJScript();
                    break;

                case 1:
                    strValue = sp.GetSystemMessage("GEN_LabelOTPTypeTime").HtmlEncode().FormatDataForJScript();
                    break;

                case 2:
                    strValue = sp.GetSystemMessage("GEN_LabelOTPTypeTimePIN").HtmlEncode().FormatDataForJScript();
                    break;

                case 3:
                    strValue = sp.GetSystemMessage("GEN_LabelOTPTypeOCRA").HtmlEncode().FormatDataForJScript();
                    break;

                case 8:
                    strValue = sp.GetSystemMessage("GEN_LabelOTPTypeU2F").HtmlEncode().FormatDataForJScript();
                    break;

                case 9:
                    strValue = sp.GetSystemMessage("GEN_LabelOTPTypeUAF").HtmlEncode().FormatDataForJScript();
                    break;

                case 15:
                    strValue = sp.GetSystemMessage("GEN_LabelOTPTypeTime256").HtmlEncode().FormatDataForJScript();
                    break;

                case 19:
                    strValue = sp.GetSystemMessage("GEN_LabelOTPTypeTime512").HtmlEncode().FormatDataForJScript();
                    break;

                case 24:
                    strValue = sp.GetSystemMessage("GEN_LabelOTPTypeFIDO2UV").HtmlEncode().FormatDataForJScript();
                    break;

                case 25:
                    strValue = sp.GetSystemMessage("GEN_LabelOTPTypeFIDO22FA").HtmlEncode().FormatDataForJScript();
                    break;

                default:
                    strValue = HttpUtility.HtmlEncode($"OTP Type={otpType}").FormatDataForJScript();
                    break;
            }

            return strValue;
        }
    }
}
