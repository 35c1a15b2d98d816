/*
 * Holds the result passed back from FIDO service code: an error flag plus an optional message,
 * data and numeric status code, and an OfflineCredential slot that no constructor fills. Each
 * constructor sets HasError and a growing subset of the other fields, and unset fields keep their
 * defaults (null or 0).
 */
using Newtonsoft.Json;
using CymeDor.FIDO.FIDO2;
using ElsaRix.JSON;
using ElsaRix.JSON.Type;

namespace CymeDor.Models
{
    public class FidoServiceResponse
    {
        public string Message { get; set; }
        public bool HasError { get; set; }
        public object Data { get; set; }
        public long StatusCode { get; set; }

        public OfflineCredential OfflineCredential { get; set; }

        public FidoServiceResponse(bool hasError)
        {
            HasError = hasError; 
        }
        public FidoServiceResponse(bool hasError, string message)
        {
            HasError = hasError;
            Message = message;
        }
        public FidoServiceResponse(bool hasError, string message, object data)
        {
            HasError = hasError;
            Message = message;
            Data = data;
        }

        public FidoServiceResponse(bool hasError, string message, long statusCode)
        {
            HasError = hasError;
            Message = message;
            StatusCode = statusCode;
        }
    }
}
