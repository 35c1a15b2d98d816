/*
 * Names the State values of a FIDO app device and gives the finished one as a constant int.
 */
namespace SolvoVex.Entity
{
    public partial class DeviceFidoapp
    {
        /// <summary>
        /// DeviceFidoapp.State values.
        /// </summary>
        public enum StateType
        {
            DEVREQUESTED = 0,
            /// <summary>
            /// The finished state is the negative value -1, not a count after 0.
            /// </summary>
            FinishedEnrollment = -1,
            FailedVerification = 2
        }

        /// <summary>
        /// Equals (int)FinishedEnrollment, that is -1.
        /// </summary>
        public const int STATE_REGISTRATION_COMPLETED = (int)StateType.FinishedEnrollment;
    }
}
