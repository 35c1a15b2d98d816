/*
 * Exposes token administration as JSON POST endpoints under api/admin/token. Each action binds the
 * request body, passes it with the AuthenticatedUser inherited from the base controller to the
 * injected IAdminTokenService, and relays whatever that service returns. The controller keeps no
 * state of its own beyond the service reference. Assign/unassign and enable/disable are pairs of
 * routes that share one service method, told apart only by a boolean argument.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CymeDor.Attributes;
using CymeDor.Models.Administration;
using CymeDor.Services;
using DalsaRo.Configuration;
using SolvoVex.Context;

namespace CymeDor.Controllers
{
    /// <summary>
    /// The class-level route is joined with each action's Route, so TokenCreate answers POST
    /// api/admin/token/create, and the authorize and Consumes attributes cover every action below.
    /// </summary>
    [Route("api/admin/token")]
    [MfaServerAuthorize(Roles = ("tenant admin, super admin"))]
    [Consumes("application/json")]
    public class AdminTokenController : SyleLioBaseController
    {
        /// <summary>
        /// Set once by dependency injection in the constructor and only read by the actions.
        /// </summary>
        private readonly IAdminTokenService _adminService;

        /// <summary>
        /// The accessor, database context and settings go straight to the base controller; only the
        /// token service is kept here.
        /// </summary>
        public AdminTokenController(IHttpContextAccessor accessor, SolvoVexContext dbContext, IAppSettings config, IAdminTokenService adminService) : base(accessor, dbContext, config)
        {
            _adminService = adminService;
        }

        [HttpPost]
        [Route("create")]
        public IActionResult TokenCreate([FromBody] TokenCreateRequest request)
        {
            var resp = _adminService.TokenCreate(request, AuthenticatedUser);
            // The HTTP status comes from the service's own response, so a failure reported there
            // reaches the client with that status and the same object as the body.
            return StatusCode((int)resp.HttpStatusCode, resp);
        }

        [HttpPost]
        [Route("find")]
        public IActionResult TokenFind([FromBody] TokenFindRequest request)
        {
            var resp = _adminService.TokenFind(request, AuthenticatedUser);
            return StatusCode((int)resp.HttpStatusCode, resp);
        }

        [HttpPost]
        [Route("assign")]
        public IActionResult TokenAssign([FromBody] TokenAssignUnassignRequest request)
        {
            // true selects assignment; the unassign route below sends the same request type with
            // false.
            var resp = _adminService.TokenAssignUnassign(request, AuthenticatedUser, true);
            return StatusCode((int)resp.HttpStatusCode, resp);
        }

        [HttpPost]
        [Route("unassign")]
        public IActionResult TokenUnassign([FromBody] TokenAssignUnassignRequest request)
        {
            var resp = _adminService.TokenAssignUnassign(request, AuthenticatedUser, false);
            return StatusCode((int)resp.HttpStatusCode, resp);
        }

        [HttpPost]
        [Route("enable")]
        public IActionResult TokenEnable([FromBody] TokenEnableDisableRequest request)
        {
            // true enables the token; TokenDisable passes false to the same method.
            var resp = _adminService.TokenEnableDisable(request, AuthenticatedUser, true);
            return StatusCode((int)resp.HttpStatusCode, resp);
        }

        [HttpPost]
        [Route("disable")]
        public IActionResult TokenDisable([FromBody] TokenEnableDisableRequest request)
        {
            var resp = _adminService.TokenEnableDisable(request, AuthenticatedUser, false);
            return StatusCode((int)resp.HttpStatusCode, resp);
        }

        [HttpPost]
        [Route("delete")]
        public IActionResult TokenDelete([FromBody] TokenDeleteRequest request)
        {
            var resp = _adminService.TokenDelete(request, AuthenticatedUser);
            return StatusCode((int)resp.HttpStatusCode, resp);
        }
    }
}
