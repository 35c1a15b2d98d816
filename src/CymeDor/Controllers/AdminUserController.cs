/*
 * Exposes user administration as JSON POST endpoints under api/admin/user, restricted at class
 * level by the role-based MfaServerAuthorize attribute. Every action hands its bound request and
 * the inherited AuthenticatedUser to the injected IAdminUserService and answers with the HTTP
 * status carried in the service's response, using that response as the body. The find and list
 * routes share one service method and request type and differ only in a boolean flag.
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
    /// Because the authorize attribute sits on the class, every route here, including
    /// password-recovery-change-password, carries the same role requirement.
    /// </summary>
    [Route("api/admin/user")]
    [Consumes("application/json")]
    [MfaServerAuthorize(Roles = ("tenant admin, super admin"))]
    public class AdminUserController : SyleLioBaseController
    {
        /// <summary>
        /// Assigned once in the constructor; every action delegates to it.
        /// </summary>
        private readonly IAdminUserService _adminService;

        /// <summary>
        /// Only the user service is stored here; the other dependencies belong to the base
        /// controller.
        /// </summary>
        public AdminUserController(IHttpContextAccessor accessor, SolvoVexContext dbContext, IAppSettings config, IAdminUserService adminService) : base(accessor, dbContext, config)
        {
            _adminService = adminService;
        }

        [HttpPost]
        [Route("create")]
        public IActionResult UserCreate([FromBody] UserCreateRequest request)
        {
            var resp = _adminService.UserCreate(request, AuthenticatedUser);
            // The cast is needed because StatusCode takes an int, and the response object is
            // returned whole as the body.
            return StatusCode((int)resp.HttpStatusCode, resp);
        }

        [HttpPost]
        [Route("find")]
        public IActionResult UserFind([FromBody] UserFindRequest request)
        {
            // find passes false as the third argument while list passes true; the request type and
            // service method are otherwise identical.
            var resp = _adminService.UserFind(request, AuthenticatedUser, false);
            return StatusCode((int)resp.HttpStatusCode, resp);
        }

        [HttpPost]
        [Route("list")]
        public IActionResult UserList([FromBody] UserFindRequest request)
        {
            var resp = _adminService.UserFind(request, AuthenticatedUser, true);
            return StatusCode((int)resp.HttpStatusCode, resp);
        }

        [HttpPost]
        [Route("update")]
        public IActionResult UserUpdate([FromBody] UserUpdateRequest request)
        {
            var resp = _adminService.UserUpdate(request, AuthenticatedUser);
            return StatusCode((int)resp.HttpStatusCode, resp);
        }

        [HttpPost]
        [Route("change-password")]
        public IActionResult UserChangePassword([FromBody] UserChangePasswordRequest request)
        {
            var resp = _adminService.UserChangePassword(request, AuthenticatedUser);
            return StatusCode((int)resp.HttpStatusCode, resp);
        }

        [HttpPost]
        [Route("password-recovery-change-password")]
        public IActionResult UserPasswordRecoveryChangePassword([FromBody] UserPasswordRecoveryChangePasswordRequest request)
        {
            var resp = _adminService.UserPasswordRecoveryChangePassword(request, AuthenticatedUser);
            // Same relay pattern as the other actions: the service decides the status code and the
            // client receives its full response.
            return StatusCode((int)resp.HttpStatusCode, resp);
        }

        [HttpPost]
        [Route("delete")]
        public IActionResult UserDelete([FromBody] UserDeleteRequest request)
        {
            var resp = _adminService.UserDelete(request, AuthenticatedUser);
            return StatusCode((int)resp.HttpStatusCode, resp);
        }
    }
}
