namespace BeldeMex.Fido
{
    using System;
    using System.IO;
    using System.Linq;
    using SyleLioClassLib;
    using SoltaVex.Logger;
    using System.Web;
    using System.Web.SessionState;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using spSession = SyleLioClassLib.Models.spSession;
    using System.Net.Http;

    /// <inheritdoc cref="spCommonPage" />
    public class server : spCommonPage
    {
        #region Protected Methods

        /// <summary>
        /// Raises the <see cref="E:Load" /> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs" /> object that contains the event data.</param>
        protected void Page_Load(Object sender, EventArgs e)
        {
            // Only JSON posts are relayed; any other content type falls through and the page
            // renders normally. ContentType is read without a null check, so a request that lacks
            // one is not guarded here.
            if (Request.ContentType.Contains("json"))
                ProcessRequest();
        }

        #endregion

        #region Protected Fields

        /// <summary>
        /// The form1
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// Wraps an error into the same server_response shape the success path returns, so the
        /// browser parses errors and results the same way.
        /// </summary>
        private object FormatError(String type, String msg, Int16 rc)
        {
            return new server_response(type, msg, rc);
        }


        /// <summary>
        /// Processes the request.
        /// </summary>
        private void ProcessRequest()
        {
            // Every branch below assigns this before it is written out, so no default value is
            // needed.
            string response;

            // Always empty here, so the helper receives an empty post URL.
            var postUrl = String.Empty;

            try
            {
                // A null partner user means no signed-in session; the request is answered with
                // NOSESSION rather than relayed.
                var tablePartnerUser = ssoWebUtil.GetSessionPartnerUser(this);

                if (tablePartnerUser != null)
                {
                    var loginName = tablePartnerUser.LoginName;

                    // Read input json from the Post Request
                    var inputStream = new StreamReader(Request.InputStream);
                    var rwJson = inputStream.ReadToEnd();

                    // Log Request 
                    SsoUtil.WriteDiagnosticTrace(String.Format("FidoServerJsonHelper FidoClient Request= {0}, ", rwJson));

                    // Contact the identity server to register this FIDO token
                    response = FidoServerJsonHelper.ProcessRequest(rwJson, loginName, postUrl, tablePartnerUser.PartnerId, this);

                    // log Response 
                    SsoUtil.WriteDiagnosticTrace(String.Format("FidoServerJsonHelper FidoClient Response= {0}, ", response));
                }
                else
                {
                    // Code 6667 marks a missing session, so the client can tell it apart from the
                    // catch-all 9999 below.
                    var jo = JObject.FromObject(FormatError("generic", "NOSESSION", 6667));
                    response = jo.ToString();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including in the helper, comes back as a JSON error with code 9999
                // and the exception message, instead of an HTTP error page.
                var jo = JObject.FromObject(FormatError("generic", ex.Message, 9999));
                response = jo.ToString();
            }

            // Clear drops any page markup already buffered so the body holds only the JSON; End
            // stops the rest of the page lifecycle from appending to it.
            Response.Clear();
            Response.ContentType = "text/json; charset=utf-8";
            Response.Write(response);
            Response.End();
        }
    }
    #endregion

    /// <summary>
    /// Response_rergisterdata
    /// </summary>
    public class response_rergisterdata
    {
        #region Public Fields

        /// <summary>
        /// The application identifier
        /// </summary>
        public String appId = String.Empty;

        /// <summary>
        /// The challenge
        /// </summary>
        public String challenge = String.Empty;

        /// <summary>
        /// The session identifier
        /// </summary>
        public String sessionId = String.Empty;

        /// <summary>
        /// The version
        /// </summary>
        public String version = String.Empty;

        #endregion

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="response_rergisterdata"/> class.
        /// </summary>
        /// <param name="in_challenge">The in_challenge.</param>
        /// <param name="in_appid">The in_appid.</param>
        /// <param name="in_sessionid">The in_sessionid.</param>
        /// <param name="in_version">The in_version.</param>
        public response_rergisterdata(String in_challenge, String in_appid, String in_sessionid, String in_version)
        {
            // The constructor takes challenge first but assigns version first; callers must pass
            // the arguments in the parameter order, not in field order.
            version = in_version;
            challenge = in_challenge;
            appId = in_appid;
            sessionId = in_sessionid;
        }

        #endregion
    }

    /// <summary>
    /// Pre_sign_response
    /// </summary>
    /// <seealso cref="server_response" />
    public class pre_sign_response : server_response
    {
        #region Public Fields

        /// <summary>
        /// The sign data
        /// </summary>
        public response_signdata[] SignRequest;

        #endregion

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="pre_sign_response"/> class.
        /// </summary>
        /// <param name="in_signData">The in_sign data.</param>
        public pre_sign_response(response_signdata[] in_signData) : base("u2f_sign_request")
        {
            // The response type tag is fixed to u2f_sign_request by the base constructor; only the
            // sign data varies.
            SignRequest = in_signData;
        }

        #endregion
    }
}
