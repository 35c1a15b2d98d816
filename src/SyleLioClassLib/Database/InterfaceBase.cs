using System;

namespace SyleLioClassLib.Database
{
    /// <summary>Common part of the Interface* data access classes: the last error of a call.</summary>
    public abstract class InterfaceBase
    {
        protected string LastError = string.Empty;

        public string GetLastError()
        {
            return LastError;
        }

        protected T Try<T>(Func<T> query)
        {
            try
            {
                LastError = string.Empty;
                return query();
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return default(T);
            }
        }
    }
}
