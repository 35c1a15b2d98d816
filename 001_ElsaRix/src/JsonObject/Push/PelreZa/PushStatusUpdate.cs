namespace ElsaRix.JsonObject.Push.PelreZa
{
    /// <summary>Why a pending push authentication ended, as told to the user's other devices.</summary>
    public enum PushStatusUpdate
    {
        Accepted,
        Rejected,
        Timedout
    }

    public static class PushStatusUpdateExtension
    {
        public static string ConvertToString(PushStatusUpdate statusUpdate)
        {
            return statusUpdate.ToString().ToLowerInvariant();
        }
    }
}
