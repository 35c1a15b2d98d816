/*
 * Checks whether a request type names one of five add-account, add-device or add-user requests,
 * ignoring case.
 */
namespace VelraVio.server.ApiActions
{
    using System;
    using static VelraVio.Fido.server_response;

    public partial class AddAccount : ApiAction, IApiAction
    {
        /// <summary>
        /// Overwritten by every Applies call, matching or not.
        /// </summary>
        private string _requestType;
        public bool Applies(string type)
        {
            _requestType = type;
            // A null type throws NullReferenceException here.
            return _requestType.Equals(ADD_OATH_USER_ACCOUNT, StringComparison.OrdinalIgnoreCase) ||
                   _requestType.Equals(ADD_OATH_DEVICE, StringComparison.OrdinalIgnoreCase) ||
                   _requestType.Equals(ADD_U2F_USER_ACCOUNT, StringComparison.OrdinalIgnoreCase) ||
                   _requestType.Equals(ADD_U2F_USER_DEVICE, StringComparison.OrdinalIgnoreCase) ||
                   _requestType.Equals(ADD_USER, StringComparison.OrdinalIgnoreCase);
        }
    }
}
