/*
 * Grid row actions numbered explicitly from 0 to 12. Each value stays fixed when members move, and
 * a new member needs an unused number.
 */
namespace VelraVio.utilities.eo
{
    public enum GridActionType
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
        IMPORT_TOKENS = 12,
    }
}
