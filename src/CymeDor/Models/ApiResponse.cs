/*
 * ApiResponse wraps an optional payload and a ResponseStatus (code and message) into one JSON
 * body, and separately carries an HTTP status. HttpStatusCode and HasError are internal and have
 * no JsonProperty, so default Newtonsoft serialization leaves them out of the body. Each static
 * factory fixes one HTTP status and builds the status object. OkSuccess and Created use
 * ResponseStatusCode.Success and accept data; the error factories default to GeneralError, and
 * among them only BadRequestWithData attaches data. ActionResult then sends the whole object
 * through a controller with the chosen status.
 */
using Newtonsoft.Json;
using CymeDor.Constants;
using JsonNet = Newtonsoft.Json.JsonConvert;
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace CymeDor.Models
{
    public class ApiResponse
    {
        /// <summary>
        /// Left out of the JSON when null, so error responses built without data have no "data"
        /// key.
        /// </summary>
        [JsonProperty("data", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public object Data { get; set; }

        /// <summary>
        /// Internal usage for error checking
        /// </summary>
        public ResponseStatus Status { get; set; }

        /// <summary>
        /// Defaults to 200 OK, so an instance built with a plain initializer still produces a
        /// success status from ActionResult.
        /// </summary>
        internal HttpStatusCode HttpStatusCode { get; set; } = HttpStatusCode.OK;

        /// <summary>
        /// Internal usage for error checking
        /// </summary>
        internal bool HasError
        {
            get
            {
                // Requires Status to be set, since it is read without a null check; each factory
                // below sets it.
                return Status.Code != ResponseStatusCode.Success;
            }
        }


        /// <summary>
        /// Casts the enum to its number (for example, PreconditionRequired gives 428) and passes
        /// this object as the body, so Status and Data reach the client alongside that status.
        /// </summary>
        public IActionResult ActionResult(ControllerBase controller)
        {
            return controller.StatusCode((int)this.HttpStatusCode, this);
        }

        /// <summary>
        /// Generates an Ok response class
        /// </summary>
        /// <returns></returns>
        public static ApiResponse OkSuccess(string message, object data = null)
        {
            // HTTP 200 with the Success code; data is optional and is dropped from the JSON when
            // null.
            return new ApiResponse()
            {

                HttpStatusCode = HttpStatusCode.OK,
                Data = data,
                Status = new ResponseStatus()
                {
                    Code = ResponseStatusCode.Success,
                    Message = message,
                }
            };
        }

        /// <summary>
        /// Same shape as OkSuccess but HTTP 201.
        /// </summary>
        public static ApiResponse Created(string message, object data = null)
        {
            return new ApiResponse()
            {
                HttpStatusCode = HttpStatusCode.Created,
                Data = data,
                Status = new ResponseStatus()
                {
                    Code = ResponseStatusCode.Success,
                    Message = message,
                }
            };
        }
        /// <summary>
        /// The error factories share one shape: the given message, a code defaulting to
        /// GeneralError, and no Data. This one returns 500.
        /// </summary>
        public static ApiResponse InternalServerError(string message, ResponseStatusCode statusCode = ResponseStatusCode.GeneralError)
        {
            return new ApiResponse()
            {
                HttpStatusCode = HttpStatusCode.InternalServerError,
                Status = new ResponseStatus()
                {
                    Code = statusCode,
                    Message = message,
                }
            };
        }

        public static ApiResponse BadRequest(string message, ResponseStatusCode statusCode = ResponseStatusCode.GeneralError)
        {
            return new ApiResponse()
            {
                HttpStatusCode = HttpStatusCode.BadRequest,
                Status = new ResponseStatus()
                {
                    Code = statusCode,
                    Message = message,
                }
            };
        }

        /// <summary>
        /// Returns 428, which is distinct from PreconditionFailed below, which returns 412.
        /// </summary>
        public static ApiResponse PreconditionRequired(string message, ResponseStatusCode statusCode = ResponseStatusCode.GeneralError)
        {
            return new ApiResponse()
            {
                HttpStatusCode = HttpStatusCode.PreconditionRequired,
                Status = new ResponseStatus()
                {
                    Code = statusCode,
                    Message = message,
                }
            };
        }
        public static ApiResponse PreconditionFailed(string message, ResponseStatusCode statusCode = ResponseStatusCode.GeneralError)
        {
            return new ApiResponse()
            {
                HttpStatusCode = HttpStatusCode.PreconditionFailed,
                Status = new ResponseStatus()
                {
                    Code = statusCode,
                    Message = message,
                }
            };
        }



        /// <summary>
        /// The only error factory that carries a payload, so details can travel with a 400.
        /// </summary>
        public static ApiResponse BadRequestWithData(string message, object data, ResponseStatusCode statusCode = ResponseStatusCode.GeneralError)
        {
            return new ApiResponse()
            {
                HttpStatusCode = HttpStatusCode.BadRequest,
                Data = data,
                Status = new ResponseStatus()
                {
                    Code = statusCode,
                    Message = message,
                }
            };
        }

        /// <summary>
        /// Returns 404 with no data.
        /// </summary>
        public static ApiResponse NotFound(string message, ResponseStatusCode statusCode = ResponseStatusCode.GeneralError)
        {
            return new ApiResponse()
            {
                HttpStatusCode = HttpStatusCode.NotFound,
                Status = new ResponseStatus()
                {
                    Code = statusCode,
                    Message = message,
                }
            };
        }

        /// <summary>
        /// Returns 401 with no data.
        /// </summary>
        public static ApiResponse Unauthorized(string message, ResponseStatusCode statusCode = ResponseStatusCode.GeneralError)
        {
            return new ApiResponse()
            {
                HttpStatusCode = HttpStatusCode.Unauthorized,
                Status = new ResponseStatus()
                {
                    Code = statusCode,
                    Message = message,
                }
            };
        }
    }

    /// <summary>
    /// Serialized as "code" and "message"; the message is omitted when null.
    /// </summary>
    public class ResponseStatus
    {
        [JsonProperty("code")]
        public ResponseStatusCode Code { get; set; }

        [JsonProperty("message", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Message { get; set; }
    }
}
