namespace PushNotification.FIDO
{
    /// <summary>A FIDO request (U2F or UAF) carried to the phone inside a push.</summary>
    public interface IFidoRequest
    {
    }

    /// <summary>What an FCM send answers: the sent message (with its name) or an error.</summary>
    public interface IFcmResponse
    {
    }
}
