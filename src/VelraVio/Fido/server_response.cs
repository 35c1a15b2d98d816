/*
 * Defines the reply object the JSON handlers send back: an error code and message, the request or
 * reply type, and a protocol version, together with the string constants those type values are
 * chosen from. The field initializers run before either constructor body. The full constructor
 * replaces the code and message, and the type-only constructor keeps the success values. Callers
 * can still change any field afterwards, since all four are public.
 */
namespace VelraVio.Fido
{
    /// <summary>
    /// The reply every JSON door sends, and the request types ("type" in the request) it answers.
    /// These defaults mean success, so a reply built with only a type reports no error.
    /// </summary>
    public class server_response
    {
        /// <summary>
        /// Match and send these by their string values, not their constant names. Several values
        /// differ from the names, for example "active_oath_device" here, "send_oath_otp" for
        /// SEND_OTP and "validate_u2f_user" for VERIFY_U2F_USER_ACCOUNT.
        /// </summary>
        public const string ACTIVATE_OTP_DEVICE = "active_oath_device";
        public const string ADD_OATH_DEVICE = "add_oath_device";
        public const string ADD_OATH_USER_ACCOUNT = "add_oath_user";
        public const string ADD_PUSH_USER_DEVICE = "add_push_user_device";
        public const string ADD_U2F_USER_ACCOUNT = "add_u2f_user";
        public const string ADD_U2F_USER_DEVICE = "add_u2f_device";
        public const string ADD_USER = "add_user";
        public const string ASSIGN_DEVICE = "assign_device";
        public const string CANCEL_PUSH_MESSAGE = "cancel_push_message";
        public const string CHANGE_USER_PASSWORD = "change_user_password";
        public const string CREATE_SERVER_CHALLENGE = "create_server_challenge";
        public const string CREATE_SESSION_TOKEN = "create_session_token";
        public const string DELETE_ALL_SECRET_KEYS = "delete_all_keys";
        public const string DELETE_DEVICE = "delete_device";
        public const string DELETE_PUSH_USER_DEVICE = "delete_push_user_device";
        public const string DELETE_SECRET_KEY = "delete_key";
        /// <summary>
        /// The delete constant carries the value "expire_session_token", so a request of that type
        /// reaches this entry.
        /// </summary>
        public const string DELETE_SESSION_TOKEN = "expire_session_token";
        public const string DELETE_STALE_KEYS = "delete_stale_keys";
        public const string DELETE_USER = "delete_user";
        public const string DIRECTORY_SYNC_START = "directory_sync_start";
        public const string DISABLE_DEVICE = "disable_device";
        public const string ENABLE_DEVICE = "enable_device";
        public const string ENROLL = "enroll";
        public const string EVENT_LOG_SYNC_START = "event_log_sync_start";
        public const string FIND_ACCOUNT_BY_MOBILE_SESSION_TOKEN = "find_account_by_mobile_session_token";
        public const string FIND_DEVICE = "find_device";
        public const string FIND_USER = "find_user";
        public const string FIND_USERS = "find_users";
        public const string GENERIC = "generic";
        public const string GET_LICENSE = "get_license";
        public const string GET_OATH_USER_DEVICE_QRCODE = "get_oath_device_qrcode";
        public const string GET_SYSTEM_TIME = "get_system_time";
        public const string GET_VERIFIED_METHODS = "get_verified_methods";
        public const string IS_SESSION_TOKEN_VALID = "is_session_token_valid";
        public const string IS_USER_PUSH_AUTHENTICATED = "is_user_push_authenticated";
        public const string PASSWORD_RECOVERY_CHANGE_PASSWORD = "password_recovery_change_password";
        public const string PRE_ENROLL = "pre_enroll";
        /// <summary>
        /// PRE_ENROLL and PRE_ENROLL_RESP hold different values ("pre_enroll" and
        /// "u2f_register_request"), so the type sent back can differ from the type received.
        /// PRE_SIGN and PRE_SIGN_RESP pair the same way.
        /// </summary>
        public const string PRE_ENROLL_RESP = "u2f_register_request";
        public const string PRE_SIGN = "pre_sign";
        public const string PRE_SIGN_RESP = "u2f_sign_request";
        public const string PROVISION_DEVICE = "provision_device";
        public const string PROVISION_OATH_DEVICE = "provision_oath_device";
        public const string PROVISION_PUSH_DEVICE = "provision_push_device";
        public const string RECEIVE_PUSH_RESPONSE = "receive_push_response";
        public const string SEND_DEVICE_ACTIVATION = "send_device_activation";
        public const string SEND_OTP = "send_oath_otp";
        public const string SEND_PASSWORD_RECOVERY = "send_password_recovery";
        public const string SEND_PUSH_MESSAGE = "send_push_message";
        public const string SIGN = "sign";
        public const string SYNC_OTP_DEVICE = "sync_oath_device";
        public const string TAP_AUTH_RESPONSE = "tap_auth_response";
        public const string UNASSIGN_DEVICE = "unassign_device";
        public const string UPDATE_FIDO_DEVICE_NAME = "update_fido_device_name";
        public const string UPDATE_PUSH_USER_DEVICE = "update_push_user_device";
        public const string UPDATE_USER = "update_user";
        public const string VALIDATE_OTP = "validate_oath_otp";
        public const string VALIDATE_OTP_PIN_MODE = "validate_otp_pin_mode";
        public const string VERIFY_U2F_USER_ACCOUNT = "validate_u2f_user";
        public const string VERIFY_USER_ACCOUNT = "validate_user";
        public const string WRITE_TRACE = "trace";

        /// <summary>
        /// Zero together with "OK" is the success pair. Any other code is an error whose text is in
        /// errorMessage.
        /// </summary>
        public short errorCode = 0;
        public string errorMessage = "OK";

        /// <summary>
        /// Both constructors assign type, so this GENERIC initializer is always replaced. A null
        /// in_type leaves type null.
        /// </summary>
        public string type = GENERIC;
        /// <summary>
        /// Neither constructor sets version, so every reply carries "U2F_V2" unless a caller
        /// changes this public field.
        /// </summary>
        public string version = "U2F_V2";

        public server_response(string in_type, string in_response_msg, short in_response_code)
        {
            // The message and code are stored exactly as given, with no check that they agree. For
            // example, code 0 with a failure text still reads as code 0, and a null message stays
            // null.
            errorMessage = in_response_msg;
            errorCode = in_response_code;
            type = in_type;
        }

        /// <summary>
        /// Only the type changes here, so errorCode stays 0 and errorMessage stays "OK" from their
        /// initializers.
        /// </summary>
        public server_response(string in_type)
        {
            type = in_type;
        }
    }
}
