/*
 * Defines a callback type that receives an error message as a string and returns nothing.
 */
namespace ElsaRix.Logger
{
    public delegate void OnLogError(string errorMessage);
}
