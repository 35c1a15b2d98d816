/*
 * Returns the session token issued after an account check, together with the user's role as an
 * integer and the response type.
 */
namespace VelraVio.server.Models
{
    using Newtonsoft.Json;
    using System;

    public class ValidateAccountResponse : VelraVio.Fido.server_response
    {
        #region Properties

        [JsonProperty("sessionToken", DefaultValueHandling = DefaultValueHandling.Include)]
        public String SessionToken { get; }
        [JsonProperty("userRole", DefaultValueHandling = DefaultValueHandling.Include)]
        public int UserRole { get; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// The token and role are stored as given; a null token is still written to the JSON
        /// because the field uses Include handling.
        /// </summary>
        public ValidateAccountResponse(string sessiontoken, 
                                       string type,
                                       int userRole) : base(type)
        {
            SessionToken = sessiontoken;
            UserRole = userRole;
        }

        #endregion
    }
}
