/*
 * Returns the verification methods available for a request, as an array of strings, together with
 * the response type.
 */
namespace VelraVio.server.Models
{
    using Newtonsoft.Json;

    public class VerifyMethodResponse : VelraVio.Fido.server_response
    {
        #region Properties

        [JsonProperty("methods", DefaultValueHandling = DefaultValueHandling.Include)]
        public string[] Methods { get; } = new string[] { };

        #endregion

        #region Public Constructors

        /// <summary>
        /// The array passed in replaces the empty default, so a null argument is serialized as
        /// null.
        /// </summary>
        public VerifyMethodResponse(string[] methods, string type) : base(type) => Methods = methods;

        #endregion
    }
}
