/*
 * Numeric result codes that a FIDO U2F server answer carries. Success is zero, and each failure
 * code lies between 9001 and 9098.
 */
namespace DalsaRo.FIDO;

/// <summary>Error codes of the FIDO U2F server answers (ServerResponse.ResponseCode).</summary>
public enum SPErrorCode
{
    Success = 0,
    ValidationError = 9001,
    NotFound = 9004,
    BadRequestIdNotFound = 9005,
    SecurityInvalidUserNameAndPassword = 9010,
    FIDO_U2F_INVALID_APPID = 9081,
    FIDO_U2F_REGDATA_INVALID_SIGNATURE = 9083,
    FIDO_U2F_NO_KEYS_REGISTERED = 9084,
    FIDO_SIGN_DATA_MISSING = 9095,
    FIDO_AUTH_INVALID_COUNTER = 9096,
    FIDO_AUTH_INVALID_SIGNATURE = 9098
}
