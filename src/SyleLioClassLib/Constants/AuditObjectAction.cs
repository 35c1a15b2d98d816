/*
 * Kind of change recorded against an audited object, numbered 0–3.
 */
namespace SyleLioClassLib.Constants
{
    public enum AuditObjectAction
    {
        View = 0,
        Add = 1,
        Update = 2,
        Delete = 3
    }
}
