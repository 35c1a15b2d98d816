namespace SyleLioClassLib.Enums
{
    /// <summary>
    /// Kinds of token as [Device].[Device Type] stores them (the numbers of 003's DeviceType).
    /// </summary>
    public enum DeviceTypesEnum : short
    {
        OathHard = 0,
        SurePassIdDesktopTOTP = 1,
        ElectronicCard = 4,
        SmartCard = 5,
        MatrixCard = 6,
        Messaging = 7,
        GoogleAuthenticator = 8,
        SurePassIdMobileApp = 9,
        Mobile = SurePassIdMobileApp,
        Voice = 10,
        Fido = 12,
        // a YubiKey's OATH application, kept apart from the other hardware tokens
        Yubikey = 16,
        // the SSO site's names: no token known, the matrix card, the product's phone app, a security key
        Unknown = -1,
        Matrix = MatrixCard,
        MatrixcodeCalculator = MatrixCard,
        MobileLocal = SurePassIdMobileApp,
        SmartPhone = SurePassIdMobileApp,
        TotpApp = SurePassIdMobileApp,
        FidoU2fHid = Fido,
        // the activation page's names: the product's app, an authenticator app, a FIDO2 key
        AuthenticatorMobileToken = SurePassIdMobileApp,
        AuthenticatorSoftToken = GoogleAuthenticator,
        Fido2SecurityKey = Fido
    }
}
