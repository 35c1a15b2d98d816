namespace CymeDor.Models.DeviceMetadata
{
    /// <summary>What the FIDO metadata statement of a UAF authenticator (by AAID) tells about it.</summary>
    public class AuthenticatorCharacteristics
    {
        public string AssertionScheme { get; set; }
        public ushort AuthenticationAlgorithm { get; set; }
        public ushort PublicKeyAlgorithmAndEncoding { get; set; }
        public ushort AuthenticatorVersion { get; set; }

        /// <summary>Base64 DER attestation root certificates.</summary>
        public string[] AttestationRootCertificates { get; set; } = new string[0];
    }
}
