/*
 * Defines thirteen grid action types with explicit consecutive values from 0 (EDIT) through 12
 * (IMPORT_TOKENS).
 */
namespace BellaFen.Enums
{
    public enum GridActionTypeEnum
    {
        EDIT = 0,
        DELETE = 1,
        COPY = 2,
        VIEW = 3,
        INFO = 4,
        EMAIL = 5,
        CHECK_OTP = 6,
        SYNC_TOKEN = 7,
        CREATE_OTP = 8,
        RESET_TOKEN = 9,
        ASSIGN_TOKEN = 10,
        USERS = 11,
        IMPORT_TOKENS = 12
    }
}
