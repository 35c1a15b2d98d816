/*
 * Defines FIDO device status codes: -1 for none, 0–3 for enroll/auth steps, and 100 and 200 for
 * FIDO2 progress.
 */
namespace BellaFen.Enums
{
    public enum DeviceFidoStatusEnum
    {
        None = -1,
        EnrollInit = 0,
        EnrollCompleted = 1,
        AuthInit = 2,
        AuthCompleted = 3,
        Fido2EnrollmentInProgress = 100,
        Fido2AuthenticationInProgress = 200,
    }
}
