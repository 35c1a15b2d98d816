/*
 * Serves the U2F server steps under api/u2f: pre-enroll, enroll, pre-sign and sign. Each one
 * passes straight through to a static U2fProcessor method. Every call passes the database context,
 * the app settings and the base controller's ApiKeyTenant, so the tenant comes from the base class
 * and not from the request body. Whatever the processor returns is sent back with 200 OK, so any
 * failure must be expressed inside the returned object.
 */
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using CymeDor.FIDO.U2F;
using DalsaRo.Configuration;
using SolvoVex.Context;

namespace CymeDor.Controllers
{
    [Route("api/u2f")]
    [Consumes("application/json")]
    public class U2fServerController : SyleLioBaseController
    {
        public U2fServerController(
            IHttpContextAccessor accessor,
            SolvoVexContext dbContext, 
            IAppSettings config) : base(accessor, dbContext, config)
        {
        }

        [HttpPost]
        [Route("pre-enroll")]
        public IActionResult PreEnroll([FromBody] U2fServerRequest u2fServerRequest)
        {
            var response = U2fProcessor.ProcessPreEnroll(DbContext, AppSettings, ApiKeyTenant, u2fServerRequest);
            return Ok(response);
        }

        [HttpPost]
        [Route("enroll")]
        public IActionResult Enroll([FromBody] RegisterResponse registerResponse)
        {
            var response = U2fProcessor.ProcessEnroll(DbContext, AppSettings, ApiKeyTenant, registerResponse);
            return Ok(response);
        }

        [HttpPost]
        [Route("pre-sign")]
        public IActionResult PreSign([FromBody] U2fServerRequest u2fServerRequest)
        {
            var response = U2fProcessor.ProcessPreSign(DbContext, AppSettings, ApiKeyTenant, u2fServerRequest);
            return Ok(response);
        }

        [HttpPost]
        [Route("sign")]
        public IActionResult Sign([FromBody] SignResponse signResponse)
        {
            var response = U2fProcessor.ProcessSign(DbContext, AppSettings, ApiKeyTenant, signResponse);
            return Ok(response);
        }
    }
}
