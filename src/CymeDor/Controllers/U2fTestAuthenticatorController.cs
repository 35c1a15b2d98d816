/*
 * Plays the part of a U2F security key under test/u2f_authenticator. Enroll answers a register
 * request and sign answers a sign request through the static U2fTestAuthenticator. Both calls pass
 * the same fixed facet string, and enroll also passes a fixed device label. Neither endpoint
 * touches the database context or the tenant.
 */
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using CymeDor.FIDO.U2F;
using DalsaRo.Configuration;
using SolvoVex.Context;

namespace CymeDor.Controllers
{
    [Route("test/u2f_authenticator")]
    public class U2fTestAuthenticatorController : SyleLioBaseController
    {
        public U2fTestAuthenticatorController(
            IHttpContextAccessor accessor,
            SolvoVexContext dbContext, 
            IAppSettings config) : base(accessor, dbContext, config)
        {
        }

        [HttpPost]
        [Route("enroll")]
        public IActionResult Enroll([FromBody] U2fRequest u2fRequest)
        {
            return Ok(U2fTestAuthenticator.ProcessRegisterRequest(u2fRequest, "Test Security Key", "android:apk-key-hash:<APK_KEY_HASH>"));
        }

        [HttpPost]
        [Route("sign")]
        public IActionResult Sign([FromBody] U2fRequest u2fRequest)
        {
            return Ok(U2fTestAuthenticator.ProcessSignRequest(u2fRequest, "android:apk-key-hash:<APK_KEY_HASH>"));
        }
    }
}
