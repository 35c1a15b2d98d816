/*
 * The state of an approval request; Rejected is another name for Denied.
 */
namespace SyleLioClassLib.Enums
{
    public enum AuthServerTransactionStatusEnum
    {
        Pending = 0,
        Approved = 1,
        Denied = 2,
        Rejected = Denied
    }
}
