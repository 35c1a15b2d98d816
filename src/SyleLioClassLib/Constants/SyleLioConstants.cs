namespace SyleLioClassLib.Constants
{
    /// <summary>Values the sign-in pages and their page methods share with their client script.</summary>
    public static class SyleLioConstants
    {
        /// <summary>What the page's script does once a push is approved (the "action" of the status reply).</summary>
        public enum SyleLioAuthActions
        {
            DefaultAuthAction = 0,
            RedirectToUrl = 1,
            PostSamlResponseToIdp = 2
        }

        /// <summary>Push delivery methods the mobile sign-in page sends (the numbers of SendPushMessage): an SMS question.</summary>
        public const short kSURPASSID_DELIVERY_SMS_OPTIONAL = 0;
        /// <summary>A push to the phone's app.</summary>
        public const short kSURPASSID_DELIVERY_PUSH_APP_OPTIONAL = 2;
        /// <summary>A voice call that reads the request and asks for a key to confirm it.</summary>
        public const short kSURPASSID_DELIVERY_PUSH_CONFIRM_WITH_CHALLENGE_MESSAGE = 4;
    }
}
