namespace SolvoVex.Constant;

/// <summary>Names of push delivery methods as the push messages and answers show them.</summary>
public static class SendPushMessageDeliveryMethodExtension
{
    public static string ConvertToString(PushDeliveryMethod deliveryMethod)
    {
        return deliveryMethod.ToString();
    }
}

/// <summary>The status update word sent to the user's other devices ("timedout", "rejected").</summary>
public static class PushStatusUpdateExtension
{
    public static string ConvertToString(PushStatusUpdate statusUpdate)
    {
        return statusUpdate.ToString().ToLowerInvariant();
    }
}
