using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;

namespace ElsaRix.DirectoryServices.EntraId
{
    /// <summary>
    /// Minimal Microsoft Graph helper. Currently supports reading a user account
    /// by UPN or object id.
    /// </summary>
    public class EntraIdGraphClient
    {
        /// <summary>
        /// The "/.default" scope requests the application permissions already granted to the client
        /// rather than individual scopes.
        /// </summary>
        private static readonly string[] GraphDefaultScopes = { "https://graph.microsoft.com/.default" };

        private readonly GraphServiceClient _graphClient;

        public EntraIdGraphClient(string tenantId, string clientId, EntraIdClientCredential clientCredential)
        {
            if (clientCredential == null)
            {
                throw new ArgumentNullException(nameof(clientCredential));
            }

            // Credential construction is delegated, and tenantId and clientId are passed through
            // without checks here.
            Azure.Core.TokenCredential tokenCredential = EntraIdAuthenticator.CreateTokenCredential(tenantId, clientId, clientCredential);
            _graphClient = new GraphServiceClient(tokenCredential, GraphDefaultScopes);
        }

        /// <summary>
        /// Reads a single user by user principal name or id. Returns null when the
        /// account does not exist (404) so callers don't have to catch Graph-specific
        /// exceptions just to decide "no such user".
        /// </summary>
        public async Task<User> FindUserAsync(string userPrincipalNameOrId, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(userPrincipalNameOrId))
            {
                throw new ArgumentException("A user principal name or id must be provided.", nameof(userPrincipalNameOrId));
            }

            try
            {
                // A null request configuration means no $select, so Graph returns its default user
                // properties.
                return await _graphClient.Users[userPrincipalNameOrId]
                    .GetAsync(null, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (ODataError odataError) when (odataError.ResponseStatusCode == 404)
            {
                // Only a 404 becomes null. Other Graph errors, network failures and cancellation
                // propagate.
                return null;
            }
        }
    }
}
