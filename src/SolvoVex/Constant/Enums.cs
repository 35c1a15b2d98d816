namespace SolvoVex.Constant;

/// <summary>
/// Authentication Directories
/// </summary>
public enum AuthenticationDirectory: int
{
    /// <summary> Default Authentication directory for the tenant  </summary>  
    SyleLioID = 0,
    /// <summary> On-Prem AD authentication </summary>  
    ActiveDirectory = 1,
    /// <summary> Azure AD authentication  </summary>  
    AzureActiveDirectory = 2,
    /// <summary> LDAP authentication </summary>  
    Ldap = 3,
}

/// <summary>
/// Authentication Methods
/// </summary>
public enum AuthenticationMethod: int
{
    /// <summary> No Authentication </summary> 
    None =0,
    /// <summary> Authentication Using Push notifications </summary> 
    Push = 1,
    /// <summary> Authentication Using SMS-OTP  </summary> 
    SmsOtp = 2,
    /// <summary> Authentication Using Temp-OTP  </summary> 
    TempOtp = 3,
    /// <summary> Authentication Using OTP - HOTP/TOTP/OCRA/1Q  </summary> 
    Otp = 4,
    /// <summary> Authentication Using SSL Virtual Private Network Clients, Authentication Bypass MFA </summary> 
    BypassMFA = 5,
    /// <summary> Authentication Using FIDO U2F token </summary> 
    U2F = 6,
    /// <summary> Authentication Using FIDO UAF token </summary> 
    UAF = 7,
    /// <summary> Authentication Using FIDO2 2FA token </summary> 
    FIDO2_2FA = 8,
    /// <summary> Authentication Using Username &amp; Password </summary> 
    Credentials = 9,
    /// <summary> Authentication Using FIDO2 Passwordless token </summary> 
    PasswordlessFido = 10,
    /// <summary> Authentication Using Push Notifications </summary> 
    PasswordlessPush =11
}

/// <summary>
/// These strings are compared against status text, so the exact spelling and case must be kept,
/// including the lowercase "plus".
/// </summary>
public static class AuthenticatorStatus
{
	public const string NOT_FIDO_CERTIFIED = "NOT_FIDO_CERTIFIED";
	public const string FIDO_CERTIFIED = "FIDO_CERTIFIED";
	public const string USER_VERIFICATION_BYPASS = "USER_VERIFICATION_BYPASS";
	public const string ATTESTATION_KEY_COMPROMISE = "ATTESTATION_KEY_COMPROMISE";
	public const string USER_KEY_REMOTE_COMPROMISE = "USER_KEY_REMOTE_COMPROMISE";
	public const string USER_KEY_PHYSICAL_COMPROMISE = "USER_KEY_PHYSICAL_COMPROMISE";
	public const string UPDATE_AVAILABLE = "UPDATE_AVAILABLE";
	public const string REVOKED = "REVOKED";
	public const string SELF_ASSERTION_SUBMITTED = "SELF_ASSERTION_SUBMITTED";
	public const string FIDO_CERTIFIED_L1 = "FIDO_CERTIFIED_L1";
	public const string FIDO_CERTIFIED_L1PLUS = "FIDO_CERTIFIED_L1plus";
	public const string FIDO_CERTIFIED_L2 = "FIDO_CERTIFIED_L2";
	public const string FIDO_CERTIFIED_L2PLUS = "FIDO_CERTIFIED_L2plus";
	public const string FIDO_CERTIFIED_L3 = "FIDO_CERTIFIED_L3";
	public const string FIDO_CERTIFIED_L3PLUS = "FIDO_CERTIFIED_L3plus";
}

/// <summary>
/// Device Active status
/// </summary>
public enum DeviceActivationStatus: int
{
    /// <summary> Token is newly provisioned not yet activated </summary>
    New =0,
    /// <summary> Token is configured by invoker only SD-MFA controlled process has completed </summary> 
    Provisioned =1,
    /// <summary> token activated </summary> 
    Activated = 2
}

/// <summary>
/// Authenticators Devices
/// </summary>
public enum DeviceType: int
{
    /// <summary> Invalid Token Type</summary> 
    None =-1,
    /// <summary> Hardware OATH Token </summary> 
    Fob=0,
    /// <summary> OATH Desktop Token used with Windows Clients like Google Autheticator </summary> 
    Desktop=1,
    /// <summary> Shared OATH App Token implementing OATH specification
    /// include Google Authenticator and SyleLioID Enterprise Authenticator </summary> 
    ElectronicCard =4,
    /// <summary> Not Supported </summary> 
    SmartCard=5,
    /// <summary> Not Supported </summary> 
    MatrixCard=6,
    /// <summary> To be deprecated for individual app </summary> 
    CellPhoneSMS=7,
    /// <summary> OATH Personal Mobile Token used with Clients like Google Authenticator </summary> 
    GoogleAuthenticator=8,
    /// <summary> OATH Mobile Token implementing OATH specification issued by customer </summary> 
    SyleLioAuthenticatorMobile=9,
    /// <summary> Cell phone OTP received via Voice call </summary> 
    CellPhoneVoice=10,
    /// <summary>  Cell phone push confirmation with voice call tempOTP  </summary> 
    CellPhoneVoiceNoOTP=11,
    /// <summary>  Mobile based FIDO Authenticator  </summary> 
    Fido =12,
    /// <summary> Hardware Nymi bracelet </summary> 
    NymiBand=13,
    /// <summary> NFC Wrist Band Device </summary> 
    Treo =14,
    /// <summary> Hardware TOTP token (a Fob) </summary> 
    PelreZa_TOTP_Hardware_FOB = Fob,
    /// <summary> TOTP soft token of the product's mobile app </summary> 
    PelreZa_TOTP_Software_Token = SyleLioAuthenticatorMobile,
    /// <summary> The product's mobile app token </summary> 
    Mobile = SyleLioAuthenticatorMobile
}

/// <summary>
/// These enums are stored and sent as numbers, so do not renumber existing members.
/// </summary>
public enum EmailFormat : int
{
    /// <summary> Plain Text Email.</summary> 
    Text = 0,
    /// <summary> HTML Email. </summary> 
    Html = 1
}

public enum EventSpoolerOptions : int
{
    None =0,
    Local =1,
    Remote =2

}

/// <summary>
/// The values are spaced out and not sequential, and None is -1 for an invalid state.
/// </summary>
public enum FidoTokenState
{
    /// <summary> Invalid Token Type</summary> 
    None = -1,
    EnrollmentInProgress = 100,
    AuthenticationInProgress = 200
}

/// <summary>
/// The numbers from 14 to 22 match the TokenOathType values with the same meaning, so the two enums
/// must stay in step.
/// </summary>
public enum OtpType : int
{
    /// <summary> Oath Type HOTP</summary> 
    Event = 0,
    /// <summary> Oath Type TOTP</summary> 
    Time = 1,
    /// <summary> TOTP with PIN</summary> 
    TimeAndPasssword = 2,
    /// <summary> OATH OCRA </summary> 
    OCRA = 3,
    /// <summary>  OCRA with PIN </summary> 
    OCRAAndPIN = 4,
    /// <summary>  OCRA HighSense </summary> 
    OCRAHiSense = 5,
    /// <summary>  OCRA HighSense with PIN </summary> 
    OCRAHiSenseAndPIN = 6,
    /// <summary>  OCRA Matrix Card </summary> 
    Matrix = 7,
    /// <summary> U2F  </summary>     *** To-Be-Deprecated ****
    FIDOU2F = 8,
    /// <summary> FIDO UAF </summary> *** To-Be-Deprecated ****
    FIDOUAF = 9,
    /// <summary>  DCVC - HOTP </summary> 
    DynamicCvcEvent = 10,
    /// <summary>  DCVC - TOTP </summary> 
    DynamicCvcTime = 11,
    /// <summary>  DCVC - TOTP &amp; PIN </summary> 
    DynamicCvcTimeAndPasssword = 12,
    /// <summary>  FIDO2_20 </summary> 
    FIDO_20 = 13,
    //256 / 512 specification
    Event256 = 14,
    /// <summary>
    /// Each SHA-256 or SHA-512 member sits at a fixed offset from its SHA-1 base.
    /// </summary>
    Time256 = 15,
    DynamicCvcEvent256 = 16,
    DynamicCvcTime256 = 17,
    Event512 = 18,
    Time512 = 19,
    DynamicCvcEvent512 = 20,
    DynamicCvcTime512 = 21,
    OffLine = 22,
    /// <summary> OTP sent once by e-mail </summary> 
    EmailOneWay = 30,
    /// <summary> OTP sent once by text message </summary> 
    TextMessageOneWay = 31,
    Ocra = OCRA,
    OcraPin = OCRAAndPIN,
    MatrixOTP = Matrix,
    /// <summary> Names the mobile app provisioning uses </summary> 
    EventChallenge = OCRA,
    EventChallengePin = OCRAAndPIN,
    EventPin = OffLine,
    TimeBased = Time,
    TimeBasedPin = TimeAndPasssword,
    TimeBasedFixed = DynamicCvcTime,
    /// <summary> A passwordless FIDO2 token (TokenFidoType.Fido2Passwordless) </summary> 
    FidoMso = (int)TokenFidoType.Fido2Passwordless,
}

/// <summary>
/// These are stored as numbers, so append new methods rather than inserting them.
/// </summary>
public enum PushDeliveryMethod: int
{
    PushSmsQuestion = 0,
    PushAppFidoU2F = 1,
    PushAppQuestion = 2,
    PushOtp = 3,
    PushVoice = 4
}

/// <summary>
/// This numbering differs from AuthnResponse, where Accepted is 1, so convert between the two by
/// name and not by value.
/// </summary>
public enum PushStatusUpdate
{  
    Accepted =0,
    Rejected =1,
    Timedout=2
}

public enum PushType:int
{
    /// <summary> Apple Push Notification Service </summary> 
    APNS =0,
    /// <summary> Firebase Cloud Messaging. Firebase Cloud Messaging formerly known as Google Cloud Messaging</summary> 
    FCM =1
}

/// <summary>
/// Value 1 is left unused and must not be reassigned to another provider.
/// </summary>
public enum SmsProvider : int
{
    /// <summary> No provider selected, used with Email Text message.</summary>
    None = -1,
    /// <summary> CellTrust </summary>
    CellTrust = 0,
    /// <summary> Twilio </summary>
    Twilio = 2
}

/// <summary>
/// These values line up with the FIDO members of OtpType, 8, 9 and 13.
/// </summary>
public enum TokenFidoType: int
{
    //Obsolete --> none of the latest browsers support this anymore
    [Obsolete("This is no longer supported by most browsers. Use Fido2SecondFactor instead.")]
    U2f = 8,
    /// <summary>
    /// Uaf keeps the same value, 9, as OtpType.FIDOUAF.
    /// </summary>
    Uaf = 9,

	[Obsolete("Created and never used. Also was not specific as to the type of FIDO2 token.")]
	Fido_20 = 13,
    [Obsolete("Created and never used. Also was not specific as to the type of FIDO2 token.")]
	Fido2 = 23,

	/// <summary>
	/// FIDO2 passwordless authentication with user verification (biometric or PIN). For example, iPhone authentication.
	/// </summary>
	Fido2Passwordless = 24,
	/// <summary>
	/// This is an alias for Fido2Passwordless with the same value, 24, so converting value 24 to a
	/// string yields only one of the two names.
	/// </summary>
	Fido2UserVerification = 24,
	/// <summary>
	/// Used in pre-cursor to passwordless where 'do not require user verification' is allowed for authentication.
	/// for example, authenticator USB with fingerprint reader and button
	/// </summary>
	Fido2SecondFactor = 25,
	/// <summary>
	/// A FIDO2.0 token using push notifications.
	/// </summary>
	Fido2Push = 201
}

/// <summary>
/// Token Authentication Algorithm
/// </summary>
public enum TokenOathAlgorithm : int
{
    /// <summary>
    /// These are stored as numbers, so do not reorder them.
    /// </summary>
    Sha1 = 0,
    Sha256 = 1,
    Sha512 = 2
}

/// <summary>
/// OATH Token Types
/// </summary>
public enum TokenOathType : int
{
    /// <summary> HOTP - Event Based  </summary> 
    Hotp = 0,
    /// <summary>
    /// The numbers follow OtpType, so they are not sequential, and new members must keep that
    /// match.
    /// </summary>
    Hotp256 = 14,
    Hotp512 = 18,
    /// <summary> Dynamic CVC - HOTP </summary> 
    HotpDcvc = 10,
    HotpDcvc256 = 16,
    HotpDcvc512 = 20,
    /// <summary> HOTP - Disconnected Mode  </summary> 
    HotpOffline = 22,
    /// <summary> TOTP - Time Based  </summary> 
    Totp = 1,
    /// <summary> TOTP - PIN Protected  </summary> 
    TotpPin = 2,
    Totp256 = 15,
    Totp512 = 19,
    /// <summary> Dynamic CVC - TOTP </summary> 
    TotpDcvc = 11,
    TotpDcvcPin = 12,
    TotpDcvc256 = 17,
    TotpDcvc512 = 21,
    /// <summary> OCRA - Server Provisioned Token</summary> 
    Ocra = 3,
    /// <summary> OCRA - PIN Protected </summary> 
    OcraAndPin = 4,
    /// <summary> OCRA - Self Provisioned </summary> 
    OcraHiSense = 5,
    /// <summary> OCRA Protected with PIN </summary> 
    OcraHiSenseAndPin = 6,
    /// <summary>
    /// Matrix keeps the same value, 7, as OtpType.Matrix.
    /// </summary>
    Matrix = 7
}

public enum TokenProvisionAuthentication : int
{
    /// <summary> Unauthenticated - Random pair provisioned </summary> 
    None  =0,
    /// <summary> Authenticated required, end user authenticated - unique token generated </summary>
    Required =1
}

/// <summary>
/// All and New are negative and used only for list filtering, while stored statuses start at 0.
/// </summary>
public enum TokenStatus : int
{
    /// <summary> Show all token types in list </summary> 
    All=-2,
    /// <summary> Show only new tokens </summary> 
    New=-1,
    /// <summary> Token is Enabled and active </summary> 
    Enabled=0,
    /// <summary> Token is Disabled, issued does not contribute to license toal </summary> 
    Disabled =1,
    /// <summary> Mobile App OtpType 12 NIST compliant requirement, with PIN OTP response </summary> 
    TestMode =2
}

/// <summary>
/// These values match DeviceType, apart from the renamed members, so the two must keep the same
/// numbers.
/// </summary>
public enum TokenType: int
{
    /// <summary> Invalid cell phone - no provider </summary> 
    None =-1,
    /// <summary> Hardware OATH Token </summary> 
    OathFob=0,
    /// <summary> OATH Desktop Token used with Windows Clients like Google Autheticator </summary> 
    OathSpDesktop=1,
    /// <summary>  unsupported </summary> 
    ElectronicCard =4,
    /// <summary> unsupported </summary> 
    SmartCard=5,
    /// <summary> unsupported </summary> 
    MatrixCard=6,
    /// <summary> Mobile based FIDO Authenticator </summary> 
    Fido =12,
    /// <summary> Hardware Nymi bracelet </summary> 
    NymiBand=13,
    /// <summary> Text Hardware NFC  </summary> 
    Treo =14,
    /// <summary> Shared OATH App Token implementing OATH specification
    /// include Google Authenticator and SyleLioID Enterprise Authenticator </summary> 
    OathGenericMobileApp=8,
    /// <summary> OATH Mobile Token implementing OATH specification issued by customer </summary> 
    OathSpMobileApp=9,
    /// <summary> To be deprecated for individual app </summary> 
    CellPhoneSMS=7,
    /// <summary> Cell phone OTP received via Voice call </summary> 
    CellPhoneVoice=10,
    /// <summary>  Cell phone push confirmation with voice call tempOTP  </summary> 
    CellPhoneVoiceNoOTP =11,
}

/// <summary>
/// The true argument makes any use of this class a compile error.
/// </summary>
[Obsolete("If this class is needed, it should be changed to an enumeration. The data also seems to refer to a different type of token.", true)]
public static class TokenTypeLegacy
{
    public const string HTTP_COOKIE = "HTTP_COOKIE";
    public const string OAUTH = "OAUTH";
    public const string OAUTH2 = "OAUTH2";
    public const string SAML1_1 = "SAML1_1";
    public const string SAML2 = "SAML2";
    public const string JWT = "JWT";
    public const string OPENID_CONNECT = "OPENID_CONNECT";
    public const string SYLELIOID_SESSION_TOKEN = "SYLELIOID_SESSION_TOKEN";
}
