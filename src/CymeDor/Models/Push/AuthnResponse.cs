using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using SolvoVex.Constant;

namespace CymeDor.Models.Push;

/// <summary>
/// Users ability to response to push by user action
/// </summary>
public enum AuthnResponse
{
    /// <summary>
    /// at push time not user interaction response expected
    /// </summary>
    Null = 0,

    /// <summary>
    /// Push initiated 
    /// </summary>
    Accepted=1,

    /// <summary>
    /// push was cancelled by the user 
    /// </summary>
    Rejected=2,

    /// <summary>
    /// Push is timed out wating for the respose 
    /// </summary>
   TimedOut=3 
}
