/*
 * Represents a stored authentication token (device) with its secrets, OTP counters and usage
 * flags, and provides the queries, creation helpers and state updates built on that record. New
 * devices are built from tenant defaults by CreateDefaultDeviceForTenant, which gets the next
 * per-tenant serial number and pads it into a printed serial number. FIDO lookups insert and save
 * a new enabled device when none matches, so a read can write to the database. Secrets are stored
 * as hex strings and decrypted through a key management object, either passed in or built from the
 * tenant's settings loaded on first use into Tenant. The Update and Reset methods attach this
 * instance to the context, change fields, mark the whole entity modified and usually save at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Org.BouncyCastle.Utilities.Encoders;
using CymeDor.Utility;
using DalsaRo.Configuration;
using DalsaRo.Crypto;
using ElsaRix.JSON.Type;
using SolvoVex.Constant;
using SolvoVex.Context;

namespace SolvoVex.Entity {
  public partial class Device {
    /// <summary>
    /// A value of -1 means the string column has not been parsed yet; the getter below parses once
    /// and caches the result.
    /// </summary>
    private long _startingCounterValue = -1;   // lazy init flag
    private long _nextCounterValue = -1;       // lazy init flag
    /// <summary>
    /// As with the counters, a failed TryParse writes 0, which is then cached because it is no
    /// longer negative.
    /// </summary>
    private long _maxUsesValue = -1;           // lazy init flag
    /// <summary>
    /// Printed serial numbers are left-padded to this many digits, so serial 42 becomes "00000042".
    /// </summary>
    private static readonly int psnPaddingLength = 8;
    private MobileUsage? _mobileUsage = null;

    /// <summary>
    /// Stored in MaxUses as its decimal string by CreateDefaultDeviceForTenant.
    /// </summary>
    public static readonly long MAX_USES_DEFAULT = 9999999999;

    /// <summary>
    /// Creating the navigation collections here means a new Device never exposes null collections
    /// before it is saved.
    /// </summary>
    public Device() {
      DeviceFidoapp = new HashSet<DeviceFidoapp>();
      MobilePushNotification = new HashSet<MobilePushNotification>();
    }

    public int Id { get; set; }
    public int? PartnerId { get; set; }
    public int? JobId { get; set; }
    public int? BatchId { get; set; }
    public int SerialNumber { get; set; }
    public string DeviceVersion { get; set; }
    public string RfidTag { get; set; }
    public int? RfidProtocol { get; set; }
    public string ManufacturingDate { get; set; }
    public int OtpLength { get; set; }
    public int SerialNumberDerivationMethod { get; set; }
    public string MaxUses { get; set; }
    public string SecretKey { get; set; }
    public string StartingCounter { get; set; }
    public int SecretKeyDerivationMethod { get; set; }
    public int OtpType { get; set; }
    public string PrintedSerialNumber { get; set; }
    public int? AssignedPartnerUserId { get; set; }
    public string NextCounter { get; set; }
    public DateTime? LastOtpValidation { get; set; }
    public short? FailedOtpRequests { get; set; }
    public short? OtpWindowSize { get; set; }
    public string Pin { get; set; }
    public string UniqueIdentifier { get; set; }
    public DateTime? SecretKeyExpiration { get; set; }
    public string SecretKeyChallengeServer { get; set; }
    public string SecretKeyChallengeClient { get; set; }
    public short DeviceType { get; set; }
    public string Manufacturer { get; set; }
    public string PhysicalDeviceId { get; set; }
    public DateTime? ProvisionDate { get; set; }
    public short? Status { get; set; }
    public short? TimeDrift { get; set; }
    public string MatrixCardValue { get; set; }
    public string MatrixChallenge { get; set; }
    public short? MatrixRows { get; set; }
    public short? MatrixColumns { get; set; }
    public string MatrixOptions { get; set; }
    public string MatrixRowHeader { get; set; }
    public string TempOtp { get; set; }
    public string SendOtp { get; set; }
    public DateTime? TempOtpExpirationDate { get; set; }
    public DateTime? SendOtpExpirationDate { get; set; }
    public DateTime? PushProvisionDate { get; set; }
    public string Usage { get; set; }
    public string PushProvisionToken { get; set; }
    public string MobileTokenIssuerName { get; set; }
    public string TokenAlias { get; set; }
    public int MobileUsageFlags { get; set; }

    [NotMapped]
    [JsonIgnore]
    public bool IsDisabled {
      // A null Status counts as not disabled; any set value other than Enabled counts as disabled.
      get => this.Status.HasValue && this.Status != DeviceEnabledStatus.Enabled;
    }

    [NotMapped]
    [JsonIgnore]
    public bool IsSendOtpExpired {
      // Comparing a null expiration date with DateTime.Now yields false, so a device without a
      // send OTP expiration reads as not expired.
      get => this.SendOtpExpirationDate < DateTime.Now;
    }

    [NotMapped]
    [JsonIgnore]
    public bool IsTempOtpExpired {
      // As with IsSendOtpExpired, a null TempOtpExpirationDate reads as not expired.
      get => this.TempOtpExpirationDate < DateTime.Now;
    }

    [NotMapped]
    [JsonIgnore]
    public bool IsSecretKeyExpired {
      // A null SecretKeyExpiration also reads as not expired because the lifted comparison is
      // false.
      get => this.SecretKeyExpiration < DateTime.Now;
    }

    [NotMapped]
    [JsonIgnore]
    public bool CanProvisionOta {
      // Only device types 1 and 9 return true; every other type returns false.
      get => this.DeviceType == 1 || this.DeviceType == 9;
    }

    [NotMapped]
    public string Algorithm {
      // Maps OtpType ranges to a hash name: 14 to 17 give "sha256", 18 to 21 give "sha512", and
      // every other value, including 1, gives "sha1". The property carries no JsonIgnore, so it is
      // included in JSON output.
      get {
        if (this.OtpType >= 14 && this.OtpType <= 17) {
          return "sha256";
        
        } else if (this.OtpType >= 18 && this.OtpType <= 21) {
          return "sha512";
        } else {
          return "sha1";
        }

      }
    }

    [NotMapped]
    [JsonIgnore]
    public long StartingCounterValue {
      // Parses StartingCounter on first read and caches it; later changes to the string are not
      // picked up, and a stored negative number is reparsed on every read.
      get {
        if (_startingCounterValue < 0) {
          long.TryParse(this.StartingCounter, out _startingCounterValue);
        }
        return _startingCounterValue;
      }
    }

    [NotMapped]
    [JsonIgnore]
    public long NextCounterValue {
      // The cached value is not refreshed when UpdateNextCounter rewrites NextCounter on this
      // instance, so read NextCounter directly after such an update.
      get {
        if (_nextCounterValue < 0) {
          long.TryParse(this.NextCounter, out _nextCounterValue);
        }
        return _nextCounterValue;
      }
    }

    [NotMapped]
    [JsonIgnore]
    public long MaxUsesValue {
      // An empty or non-numeric MaxUses yields 0 and that 0 stays cached.
      get {
        if (_maxUsesValue < 0) {
          long.TryParse(this.MaxUses, out _maxUsesValue);
        }
        return _maxUsesValue;
      }
    }

    [NotMapped]
    [JsonIgnore]
    public MobileUsage MobileUsage {
      // Built from MobileUsageFlags on first access and cached, so changing MobileUsageFlags
      // afterwards does not change this object.
      get => _mobileUsage ??= new MobileUsage(MobileUsageFlags);
    }

    [NotMapped]
    public List<string> MobileUsageFlagsList {
      // Serialized to JSON, unlike MobileUsage itself, so clients see the flag list rather than
      // the object.
      get => this.MobileUsage.FlagsList();
    }

    [NotMapped]
    [JsonIgnore]
    public Partner Tenant { get; set; }

    /// <summary>
    /// Wraps the decrypted key bytes from the overload below in an EncodedData.
    /// </summary>
    public EncodedData GetDecryptedSecretKeyEncodedBinaryData(DalsaRo.Crypto.KeyManagement keyMangement) {
      var bytes = GetDecryptedSecretKeyBytes(keyMangement);
      return new EncodedData(bytes);
    }

    public byte[] GetDecryptedSecretKeyBytes(DalsaRo.Crypto.KeyManagement keyMangement) {
      // The hex column is decoded to bytes first, then decrypted with the given key management and
      // an expected length of 20.
      return keyMangement.DecryptBytes(EncodedData.FromHexString(SecretKey).Bytes, 20); // HMAC SHA1 key size should be 20
    }

    /// <summary>
    /// Uses the tenant's own key management instead of a passed one; may return null, see
    /// DecryptBytes.
    /// </summary>
    public byte[] GetDecryptedSecretKeyBytes(SolvoVexContext db, IAppSettings settings) {
      return DecryptBytes(db, settings, EncodedData.FromHexString(this.SecretKey).Bytes);
    }

    public byte[] GetDecryptedSecretKeyChallengeClientBytes(SolvoVexContext db, IAppSettings settings) {
      return DecryptBytes(db, settings, EncodedData.FromHexString(this.SecretKeyChallengeClient).Bytes);
    }

    public byte[] GetDecryptedSecretKeyChallengeServerBytes(SolvoVexContext db, IAppSettings settings) {
      return DecryptBytes(db, settings, EncodedData.FromHexString(this.SecretKeyChallengeServer).Bytes);
    }

    /// <summary>
    /// Validates db and settings first, throwing ArgumentNullException, then returns null instead
    /// of throwing when the device has no PartnerId, the partner cannot be found, or the partner
    /// has no Settings.
    /// </summary>
    private byte[] DecryptBytes(SolvoVexContext db, IAppSettings settings, byte[] bytes) {
      if (db == null) {
        throw new ArgumentNullException("db");
      }
      if (settings == null) {
        throw new ArgumentNullException("settings");
      }

      if (this.PartnerId is null) return null;
      // Tenant is loaded only once per instance and kept, so later decryptions skip the lookup.
      if (this.Tenant == null) {
        this.Tenant = Partner.GetById(db, (int) this.PartnerId);
        if (this.Tenant == null) return null;
      }
      if (this.Tenant.Settings == null) return null;
      DalsaRo.Crypto.KeyManagement km = this.Tenant.Settings.KeyMangement(settings);
      return km.DecryptBytes(bytes, 20);
    }

    /// <summary>
    /// Starts from the tenant defaults, then assigns the user, type 12, the FIDO OtpType and
    /// Enabled status; the device is returned unsaved. user.Tenant must be set.
    /// </summary>
    public static Device CreateFidoDeviceForUser(SolvoVexContext db, KeyManagement kms, PartnerUser user, TokenFidoType fidoType) {
      Device device = CreateDefaultDeviceForTenant(db, kms, user.Tenant);
      device.AssignedPartnerUserId = user.Id;
      device.DeviceType = 12;
      device.OtpType = (int) fidoType;
      device.Status = DeviceEnabledStatus.Enabled;
      return device;
    }

    /// <summary>
    /// Create empty device for specified tenant. Tenant is not updated.
    /// The created device still needs some attributes to be set otherwise device is not for any one particular use.
    /// </summary>
    public static Device CreateDefaultDeviceForTenant(SolvoVexContext db, KeyManagement kms, Partner tenant) {
      // Serial numbers are computed before the device exists, so the printed serial number and
      // serial number always agree for the new record.
      int serialNumber         = GetNextSerialNumberForPartner(db, tenant);
      var master_seed          = tenant.MasterSeed.Replace(" ", "");

      // The device is only built in memory; callers must add it to the context and save, as
      // GetFidoDeviceForUser does. Each secret is a fresh random 20-byte value in hex, counters
      // start at "0", status is New and the key expires ten years from now.
      Device device = new Device {
        PartnerId                   = tenant.Id,
        AssignedPartnerUserId       = null,
        JobId                       = null,
        BatchId                     = null,
        SerialNumber                = serialNumber,
        SerialNumberDerivationMethod  = 0,
        PrintedSerialNumber         = GeneratePrintedSerialNumber(tenant.PrintedSerialNumberPrefix, serialNumber),
        DeviceVersion               = "1.0",
        Manufacturer                = "PelreZa Authentication",
        ManufacturingDate           = DateTime.Now.ToShortDateString(),
        MaxUses                     = MAX_USES_DEFAULT.ToString(),
        Status                      = DeviceEnabledStatus.New,
        DeviceType                  = 1,
        MobileTokenIssuerName       = String.Empty,
        TokenAlias                  = String.Empty,
        Usage                       = null,
        MobileUsageFlags            = 0,
        OtpType                     = 1,
        OtpLength                   = 6,
        OtpWindowSize               = 30,
        StartingCounter             = "0",
        NextCounter                 = "0",
        TimeDrift                   = 5,
        LastOtpValidation           = null,
        FailedOtpRequests           = null,
        TempOtp                     = null,
        SendOtp                     = null,
        TempOtpExpirationDate       = null,
        SendOtpExpirationDate       = null,
        SecretKey                   = EncodedData.CreateRandom(20).HexString,
        SecretKeyChallengeClient    = EncodedData.CreateRandom(20).HexString,
        SecretKeyChallengeServer    = EncodedData.CreateRandom(20).HexString,
        SecretKeyDerivationMethod   = 0,
        SecretKeyExpiration         = DateTime.Now.AddYears( 10),
        Pin                         = String.Empty,
        PushProvisionToken          = String.Empty,
        UniqueIdentifier            = DalsaRo.Crypto.Password.GenerateUniqueIdentifier(),
        RfidTag                     = null,
        RfidProtocol                = null,
        PhysicalDeviceId            = null,
        ProvisionDate               = DateTime.Now,
        PushProvisionDate           = null,
        MatrixCardValue             = null,
        MatrixChallenge             = null,
        MatrixRows                  = null,
        MatrixColumns               = null,
        MatrixOptions               = null,
        MatrixRowHeader             = null
      };
      return device;
    }

    public static Device GetById(SolvoVexContext db, int id) {
      // Returns null when no device has this id.
      return db.Device.FirstOrDefault(device => device.Id == id);
    }

    /// <summary>
    /// With neither a user nor a printed serial number an empty list is returned without querying;
    /// when both are given, both filters apply together.
    /// </summary>
    public static List<Device> GetListByUser(SolvoVexContext db, PartnerUser user, string psn = null) {
      if (user == null && string.IsNullOrWhiteSpace(psn)) {
        return Enumerable.Empty<Device>().ToList();
      }

      var deviceQuery = db.Device.AsQueryable();
      if (user != null) {
        deviceQuery = deviceQuery.Where(device => device.AssignedPartnerUserId == user.Id);
      }

      if (!string.IsNullOrWhiteSpace(psn)) {
        deviceQuery = deviceQuery.Where(device => device.PrintedSerialNumber == psn);
      }
      return deviceQuery.ToList();
    }

    public static Device GetByPrintedSerialNumber(SolvoVexContext db, string printedSerialNumber) {
      
      return db.Device.FirstOrDefault(device => device.PrintedSerialNumber == printedSerialNumber);
    }

    /// <summary>
    /// The tenant filter is applied only when at least one device has this printed serial number
    /// and a tenant is given; the Any check costs an extra database round trip.
    /// </summary>
    public static List<Device> GetListByTenantAndPrintedSerialNumber(SolvoVexContext db, Partner tenant, string printedSerialNumber) {
      var deviceQuery = db.Device.Where(device => device.PrintedSerialNumber == printedSerialNumber);
      if (deviceQuery.Any() && tenant != null){
        deviceQuery = deviceQuery.Where(device => device.PartnerId == tenant.Id); 
      }

      return deviceQuery.ToList();
    }

    /// <summary>
    /// A non-blank printed serial number takes precedence and ignores partnerUserId entirely; only
    /// a blank one falls back to listing the user's devices.
    /// </summary>
    public static List<Device> FindDeviceByPrintedSerialNumber(SolvoVexContext db, int partnerUserId, string printedSerialNumber) {

      if (!String.IsNullOrWhiteSpace(printedSerialNumber)) {
        return db.Device.Where(d => d.PrintedSerialNumber == printedSerialNumber).ToList();
      }

      return db.Device.Where(d => d.AssignedPartnerUserId == partnerUserId).ToList();
    }

    /// <summary>
    /// A negative partnerUserId skips the user filter, so the first device with the identifier is
    /// returned. Any exception during the query yields null instead of propagating.
    /// </summary>
    public static Device GetByUniqueIdentifier(SolvoVexContext db, int partnerUserId, string uniqueIdentifier) {
      try {
        var deviceQuery = db.Device.Where(device => device.UniqueIdentifier == uniqueIdentifier);
        if (deviceQuery.Any() && partnerUserId >= 0) {
          deviceQuery = deviceQuery.Where(device => device.AssignedPartnerUserId == partnerUserId);
        }
        return deviceQuery.FirstOrDefault();
      } catch (Exception) {

        return null;
      }
    }
    [Obsolete("This is no longer supported by most browsers. Use GetTokenFidoTypeForUser with TokenFidoType.Fido2SecondFactor instead.")]
    public static Device GetFidoU2fDeviceForUser(SolvoVexContext db, PartnerUser user, IAppSettings appSettings) {
      return GetFidoDeviceForUser(db, user, appSettings, TokenFidoType.U2f);
    }

    public static Device GetFidoUafDeviceForUser(SolvoVexContext db, PartnerUser user, IAppSettings appSettings) {
      return GetFidoDeviceForUser(db, user, appSettings, TokenFidoType.Uaf);
    }

    public static Device GetTokenFidoTypeForUser(SolvoVexContext db, TokenFidoType fidoType, PartnerUser user, IAppSettings appSettings) {
      return GetFidoDeviceForUser(db, user, appSettings, fidoType);
    }

    /// <summary>
    /// Looks for the user's enabled type 12 device with the requested FIDO OtpType in the user's
    /// partner. When none exists it creates, adds and saves one, so this call can insert a row;
    /// user.Tenant and its Settings must be non-null for that path.
    /// </summary>
    public static Device GetFidoDeviceForUser(SolvoVexContext db, PartnerUser user, IAppSettings appSettings, TokenFidoType fidoType) {

      var fidoDevice = db.Device.Where( device => device.PartnerId == user.PartnerId && device.AssignedPartnerUserId == user.Id && device.DeviceType == 12 && device.OtpType == (int) fidoType && device.Status == DeviceEnabledStatus.Enabled
                                    ).FirstOrDefault();
      if (fidoDevice == null) {
        fidoDevice = CreateFidoDeviceForUser(db, user.Tenant.Settings.KeyMangement(appSettings), user, fidoType);
        db.Add(fidoDevice);
        db.SaveChanges();
      }
      return fidoDevice;
    }

    /// <summary>
    /// Unlike GetFidoDeviceForUser, the key management comes from the caller rather than the tenant
    /// settings.
    /// </summary>
    public static List<Device> GetFidoDeviceListForUser(SolvoVexContext db, KeyManagement kms, PartnerUser user) {


      // This matches legacy U2F tokens (OtpType 8) and the Fido2SecondFactor tokens that are
      // created and saved when none matches; a new one is returned as a single-item list.
      var fidoDeviceList = db.Device.Where(device => device.PartnerId == user.PartnerId && device.AssignedPartnerUserId == user.Id && device.DeviceType == 12 && (device.OtpType == 8 || device.OtpType == (int)TokenFidoType.Fido2SecondFactor) && device.Status == DeviceEnabledStatus.Enabled
                                    ).ToList();
      if (fidoDeviceList.Any()) {
        return fidoDeviceList;
      } else {
        Device fidoDevice = CreateFidoDeviceForUser(db, kms, user, TokenFidoType.Fido2SecondFactor);
        db.Add(fidoDevice);
        db.SaveChanges();
        return new List<Device>() {fidoDevice};
      }
    }

    /// <summary>
    /// Returns one more than the highest serial number of the partner's devices, or 1 when the
    /// partner has none; serials 1 to 41 give 42 even if gaps exist.
    /// </summary>
    public static int GetNextSerialNumberForPartner(SolvoVexContext db, Partner partner) {

      var devices = db.Device.Where(device => device.PartnerId == partner.Id);
      if (devices.Any()) {
        return devices.Max(device => device.SerialNumber) + 1;

      } else {
        return 1;
      }
    }


    /// <summary>
    /// Padding never truncates: serial 42 with prefix "AB" gives "AB00000042", while 123456789
    /// keeps all nine digits. A null or empty prefix leaves just the padded number.
    /// </summary>
    public static string GeneratePrintedSerialNumber(string prefix, int serialNumber) {
      string result = serialNumber.ToString();
      if (psnPaddingLength > 1) {
        result = result.PadLeft(psnPaddingLength, '0');
      }
      return String.IsNullOrEmpty(prefix) ? result : prefix + result;
    }

    public void SetManufacturingDate(string manufacturingDate) {
      // DateTime.Parse throws on text it cannot read; the stored value is the short date string of
      // the current culture.
      this.ManufacturingDate = DateTime.Parse(manufacturingDate).ToShortDateString();
    }

    /// <summary>
    /// Filters to HOTP devices and returns the codes of the first one that yields a non-empty
    /// result; an empty list or no HOTP device gives an empty string.
    /// </summary>
    public static string GenerateOfflineHotpCodes(List<Device> deviceList, KeyManagement km, int numberOfflineCodes = -1) {
      var hotpDevecesList = deviceList.Where(device => OtpTypeUtil.IsValueHotpType(device.OtpType)).ToList();
      foreach (var hotpDevece in hotpDevecesList) {
        var offlineCodes = hotpDevece.GenerateOfflineHotpCodes(km, numberOfflineCodes);
        if (!String.IsNullOrEmpty(offlineCodes)) {
          return offlineCodes;
        }
      }
      return String.Empty;
    }

    /// <summary>
    /// A count of 0 or a non-HOTP OtpType returns an empty string; -1 means use OtpWindowSize,
    /// which must then be non-null or the cast throws.
    /// </summary>
    public string GenerateOfflineHotpCodes(KeyManagement km, int numberOfflineCodes = -1) {
      if (numberOfflineCodes == 0 || !OtpTypeUtil.IsValueHotpType(this.OtpType)) {
        return String.Empty;
      }
      if (numberOfflineCodes == -1) {
        numberOfflineCodes = (int) this.OtpWindowSize;
      }

      // SecretKey is hex-decoded as stored and the key management is handed to the Hotp call along
      // with it.
      byte[] sharedSecret    = Hex.Decode(this.SecretKey);
      long   counter         = Convert.ToInt64(this.NextCounter);
      var    offlineCodesSB  = new StringBuilder();

      // Codes cover consecutive counters from NextCounter onward, always with SHA1 and OtpLength
      // digits: NextCounter "100" with a count of 3 gives the codes for 100, 101 and 102 joined as
      // "a,b,c". NextCounter itself is not advanced.
      for (int i = 0; i < numberOfflineCodes; i++) {
        if (i > 0) {
          offlineCodesSB.Append(",");
        }
        offlineCodesSB.Append(OathAuthenticationApi.Hotp(km, sharedSecret, counter, false, this.OtpLength, OathAuthenticationApi.OTPShaEnum.Sha1));
        counter++;
      }

      return offlineCodesSB.ToString();
    }

    /// <summary>
    /// A null or blank printed serial number reports false without querying.
    /// </summary>
    public static bool PrintedSerialNumberExists(SolvoVexContext db, string printedSerialNumber) {
      if (!string.IsNullOrWhiteSpace(printedSerialNumber)) {
        return db.Device.Where(device => device.PrintedSerialNumber == printedSerialNumber).Any();
      }
      return false;
    }

    /// <summary>
    /// Returns 0 when the device has no provision date, 1 when provisioned but never validated, and
    /// 2 once an OTP validation has been recorded.
    /// </summary>
    public static int GetActivationStatus(Device device) {
      int result = 0;
      if (device.ProvisionDate.HasValue) {
        if (device.LastOtpValidation == null) {
          result = 1;

        } else {
          result = 2;
        }
      }
      return result;
    }

    public static void UpdateVirtualDeviceCounterByPrintedSerialNumber(SolvoVexContext db, string psn, bool saveChanges = true) {
      
    }

    /// <summary>
    /// Applies to all of the user's type 9 devices whose MobileUsageFlags has bit 512 set, not only
    /// this instance, inside one transaction.
    /// </summary>
    public void IncrementFailedOtpRequestForUserMobilePushTokens(SolvoVexContext db, PartnerUser user) {
      using (var transaction = db.Database.BeginTransaction()) {
        var mobileDevices = db.Device.Where(token => token.AssignedPartnerUserId == user.Id
                                      && token.DeviceType == 9
                                      && (token.MobileUsageFlags & 512) != 0);

        try {
          foreach (var mobileDevice in mobileDevices) {
            // A null counter is set to 0 rather than 1, so the first failure after a null starts
            // the count; 4 becomes 5 on the next call.
            if (mobileDevice.FailedOtpRequests != null) {
              mobileDevice.FailedOtpRequests = (short) (mobileDevice.FailedOtpRequests + 1);
            } else {
              mobileDevice.FailedOtpRequests = 0;
            }

            // Settings are loaded lazily on the first device and reused for the rest of the loop.
            if (user.Tenant.Settings == null) {
              user.Tenant.LoadSettings(db);
            }

            // Max User Failed User Login Attempts settings need to be used for mobile token validation as well.
            if (mobileDevice.FailedOtpRequests >= user.Tenant.Settings.MaxUserFailedLogins) {
              mobileDevice.Status = 1;
              string message = Resource.GetMessage("ASAPI_PARTNER_USER_DEVICE_EXCEEDED_MAX_FAILED_OTP_REQUESTS", mobileDevice.PrintedSerialNumber, mobileDevice.FailedOtpRequests);
              Log.Audit(db, new PartnerUserAudit(user) {
                Type = 3,
                Action = 0,
                Severity = 3,
                ResultCode = 9015,
                Result = message
              });
            }

            db.Device.Update(mobileDevice);
          }
          // All devices are saved together and committed once, so either every counter changes or
          // none does.
          db.SaveChanges();
          transaction.Commit();
        } catch (Exception ex) {
          // Any failure, including one while reading the devices, rolls back and is audited; the
          // exception is not rethrown, so callers cannot tell it failed.
          transaction.Rollback();
          string message = Resource.GetMessage("GEN_DATABASE_ERROR_WITH_MESSAGE", ex.Message);

          Log.Audit(db, new PartnerUserAudit(user) {
            Type = 3,
            Action = 0,
            Severity = 4,
            ResultCode = 9015,
            Result = message
          });
        }
      }
    }

    public void UpdateSuccessfulTotp(SolvoVexContext db) {
      // Attach throws if the context already tracks another instance with the same key; marking
      // the entry Modified writes every column, not only the changed ones.
      db.Device.Attach(this);
      this.LastOtpValidation = DateTime.Now;
      this.FailedOtpRequests = 0;
      db.Entry(this).State = EntityState.Modified;
      db.SaveChanges();
    }

    /// <summary>
    /// FIDO devices are skipped. Passing saveChanges false leaves the changes pending so a caller
    /// can save them with other work.
    /// </summary>
    public static void UpdateSuccessfulOtpAttemptsAllDevices(SolvoVexContext db, List<Device> devices, bool saveChanges = true) {
      foreach (var device in devices) {
        if (!OtpTypeUtil.IsValueFidoType(device.OtpType)) {
          db.Device.Attach(device);
          device.FailedOtpRequests = 0;
          db.Entry(device).State = EntityState.Modified;
        }
      }
      if (saveChanges) {
        db.SaveChanges();
      }
    }

    /// <summary>
    /// Records a successful validation and the new counter together; with saveChanges false the
    /// caller must save. The cached NextCounterValue is not updated.
    /// </summary>
    public void UpdateNextCounter(SolvoVexContext db, long nextCounter, bool saveChanges = true) {
      db.Device.Attach(this);
      this.LastOtpValidation = DateTime.Now;
      this.NextCounter = nextCounter.ToString();
      this.FailedOtpRequests = 0;
      db.Entry(this).State = EntityState.Modified;
      if (saveChanges) {
        db.SaveChanges();
      }
    }

    /// <summary>
    /// Clears the send OTP and its expiry without touching the failure counter or last validation
    /// time.
    /// </summary>
    public void ResetSendOtp(SolvoVexContext db) {
      db.Device.Attach(this);
      this.SendOtp = null;
      this.SendOtpExpirationDate = null;
      db.Entry(this).State = EntityState.Modified;
      db.SaveChanges();
    }

    public void UpdateSendOtpFailedRequest(SolvoVexContext db) {
      db.Device.Attach(this);
      this.SendOtp = null;
      this.SendOtpExpirationDate = null;
      // If FailedOtpRequests is null, adding 1 leaves it null because the arithmetic is lifted
      // over nullable values.
      this.FailedOtpRequests = (short?) (this.FailedOtpRequests + 1);
      db.Entry(this).State = EntityState.Modified;
      db.SaveChanges();
    }

    /// <summary>
    /// Clearing the one-time value on success means the same send OTP cannot be accepted twice.
    /// </summary>
    public void UpdateSendOtpSuccess(SolvoVexContext db) {
      db.Device.Attach(this);
      this.SendOtp = null;
      this.SendOtpExpirationDate = null;
      this.LastOtpValidation = DateTime.Now;
      this.FailedOtpRequests = 0;
      db.Entry(this).State = EntityState.Modified;
      db.SaveChanges();
    }

    /// <summary>
    /// Same pattern as ResetSendOtp, applied to the temporary OTP fields.
    /// </summary>
    public void ResetTempOtp(SolvoVexContext db) {
      db.Device.Attach(this);
      this.TempOtp = null;
      this.TempOtpExpirationDate = null;
      db.Entry(this).State = EntityState.Modified;
      db.SaveChanges();
    }

    /// <summary>
    /// Clears the temporary OTP, records the validation time and resets the failure counter in one
    /// save.
    /// </summary>
    public void UpdateTempOtpSuccess(SolvoVexContext db) {
      db.Device.Attach(this);
      this.TempOtp = null;
      this.TempOtpExpirationDate = null;
      this.LastOtpValidation = DateTime.Now;
      this.FailedOtpRequests = 0;
      db.Entry(this).State = EntityState.Modified;
      db.SaveChanges();
    }

    /// <summary>
    /// Navigation collections loaded by Entity Framework; the constructor ensures they start empty
    /// rather than null.
    /// </summary>
    public virtual ICollection<DeviceFidoapp> DeviceFidoapp { get; set; }
    public virtual ICollection<MobilePushNotification> MobilePushNotification { get; set; }
  }
}
