/*
 * Declares the WCF client contract for session tokens: a token is created with both partner and
 * user credentials, then checked or expired by its id. The duration is a short number of minutes,
 * so it cannot exceed 32767, and the token type is an int.
 */
using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;

namespace EvbeVan
{
    /// <summary>
    /// ConfigurationName must match the contract name in the client endpoint configuration.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName = "EvbeVan.ISyleLioAuthServiceTokens")]
    public interface ISyleLioAuthServiceTokens
    {

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceTokens/CreateSessionToken", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceTokens/CreateSessionTokenResponse")]
        AuthServerSessionTokensResponseCreate CreateSessionToken(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string authServerPartnerUserLoginPassword,
            short durationMinutes,
            int tokenType);

        /// <summary>
        /// IsSessionTokenValid and ExpireSessionToken share one signature, and both identify the
        /// token by the user login name together with the token id.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceTokens/IsSessionTokenValid", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceTokens/IsSessionTokenValidResponse")]
        AuthServerSessionTokensResponse IsSessionTokenValid(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string sessionTokenId);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceTokens/ExpireSessionToken", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceTokens/ExpireSessionTokenResponse")]
        AuthServerSessionTokensResponse ExpireSessionToken(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string sessionTokenId);
    }
}
