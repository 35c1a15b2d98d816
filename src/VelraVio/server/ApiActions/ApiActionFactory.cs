/*
 * Builds a fixed catalogue of API action objects once per factory instance and hands it out
 * through the Actions property. The constructor creates one new instance of each of 48 action
 * types and appends them in a set order. No other member of this class changes the list, so a
 * caller sees the entries in that order.
 */
using System.Collections.Generic;

namespace VelraVio.server.ApiActions
{
    /// <summary>
    /// Provides a factory for instantiating actions for the new architecture.
    /// </summary>
    public class ApiActionFactory
    {
        /// <summary>
        /// Readonly only fixes the reference; the list itself stays mutable, and the Actions
        /// property exposes this same instance rather than a copy.
        /// </summary>
        private readonly List<IApiAction> _actions = new List<IApiAction>();

        /// <summary>
        /// Each call creates fresh action objects, so two factories never share action instances.
        /// </summary>
        public ApiActionFactory()
        {
            // Entries are appended in alphabetical order of type name; the list keeps that order
            // and does no check for duplicates.
            _actions.Add(new ActivateOtpDevice());
            _actions.Add(new AddAccount());
            _actions.Add(new AddPushAccount());
            _actions.Add(new CancelPushMessage());
            _actions.Add(new ChangeUserPassword());
            _actions.Add(new CreateServerChallenge());
            _actions.Add(new CreateSessionToken());
            _actions.Add(new DeleteAllKeys());
            _actions.Add(new DeleteDevice());
            _actions.Add(new DeleteKey());
            _actions.Add(new DeletePushAccount());
            _actions.Add(new DeleteSessionToken());
            _actions.Add(new DeleteStaleKeys());
            _actions.Add(new DeleteUser());
            _actions.Add(new DeviceManagement());
            _actions.Add(new DeviceStatus());
            _actions.Add(new Enrollment());
            _actions.Add(new FindAccountBySession());
            _actions.Add(new FindDevice());
            _actions.Add(new FindUser());
            _actions.Add(new FindUsers());
            _actions.Add(new GetDeviceQRCode());
            _actions.Add(new GetLicense());
            _actions.Add(new GetSystemTime());
            _actions.Add(new GetVerifiedMethods());
            _actions.Add(new IsSessionTokenValid());
            _actions.Add(new PasswordRecoveryChangePassword());
            _actions.Add(new PreEnrollment());
            _actions.Add(new PreSign());
            _actions.Add(new ProcessTrace());
            _actions.Add(new ProvisionDevice());
            _actions.Add(new ProvisionOathDevice());
            _actions.Add(new ReceivePush());
            _actions.Add(new SendDeviceActivation());
            _actions.Add(new SendOtp());
            _actions.Add(new SendPasswordRecovery());
            _actions.Add(new SendPushMessage());
            _actions.Add(new Sign());
            _actions.Add(new StartDirectorySync());
            _actions.Add(new StartEventLogSync());
            _actions.Add(new SyncOtpDevice());
            _actions.Add(new UpdateFIDODeviceName());
            _actions.Add(new UpdatePushAccount());
            _actions.Add(new UpdateUser());
            _actions.Add(new UserPushAuthenticated());
            _actions.Add(new ValidateOtp());
            _actions.Add(new ValidateOtpPinMode());
            // Last of the 48 registrations; a new action type appears in Actions only once a line
            // like these is added here.
            _actions.Add(new ValidateUserAccount());
        }

        /// <summary>
        /// Gets the list of all registered actions.
        /// </summary>
        public List<IApiAction> Actions { get { return _actions; } }
    }
}
