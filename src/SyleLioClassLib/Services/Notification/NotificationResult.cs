namespace SyleLioClassLib.Services.Notification
{
    /// <summary>The outcome of a send of NotificationService.</summary>
    public class NotificationResult
    {
        public bool Success { get; set; }

        /// <summary>Why the send failed; empty on success.</summary>
        public string ErrorMessage { get; set; }

        public static NotificationResult Succeeded()
        {
            return new NotificationResult { Success = true, ErrorMessage = string.Empty };
        }

        public static NotificationResult Failed(string errorMessage)
        {
            return new NotificationResult { Success = false, ErrorMessage = errorMessage ?? string.Empty };
        }
    }
}
