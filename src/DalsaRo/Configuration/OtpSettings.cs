namespace DalsaRo.Configuration;

/// <summary>
/// The "AppSettings:OTP" section.
/// </summary>
public class OtpSettings
{
    /// <summary>Base URL of the site whose Listener.aspx answers voice calls.</summary>
    public string ServerUrl { get; set; }

    /// <summary>Overrides ServerUrl for voice calls when set.</summary>
    public string CallListenerUrl { get; set; }

    /// <summary>NTP server asked for the time when soft-token drift is corrected; empty uses the local clock.</summary>
    public string NtpTimeServer { get; set; }

    public bool UseDriftCorrectionForSoftTokens { get; set; }

    /// <summary>A token past its maximum uses is only warned about, not refused.</summary>
    public bool ExceedTokenUsesWarningOnly { get; set; }

    /// <summary>Base URL of the SMS / voice gateway's REST API; empty uses Twilio's own.</summary>
    public string TwilioApiUrl { get; set; }

    public bool IsValid()
    {
        return !string.IsNullOrWhiteSpace(CallListenerUrl ?? ServerUrl);
    }
}
