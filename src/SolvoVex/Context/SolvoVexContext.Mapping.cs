/*
 * Configures how EF Core maps the SolvoVex entities onto MfaDb tables. OnModelCreating gives each
 * entity here an explicit table name. Property by property, it also gives the column name wherever
 * the column isn't spelled like the property: mostly names with spaces such as "Partner Id", some
 * that differ only in case such as "PIN", and a few snake_case ones. Any property not listed keeps
 * the EF Core convention of a column with its own name. The mapping here only renames tables and
 * columns. Audit sends an audit row through this same context instance to
 * CymeDor.Utility.Log.Audit.
 */
using System;
using Microsoft.EntityFrameworkCore;
using SolvoVex.Entity;

namespace SolvoVex.Context;

/// <summary>
/// The mapping half: every entity to its MfaDb table (database/MfaDb.sql), properties to the
/// original column names ("Partner Id" ...) where they differ from the property names.
/// </summary>
public partial class SolvoVexContext
{
    /// <summary>The MariaDB version the Pomelo provider writes SQL for.</summary>
    public static readonly ServerVersion MariaDbVersion = new MariaDbServerVersion(new Version(10, 11));

    /// <summary>
    /// Writes an audit row (see CymeDor.Utility.Log.Audit).
    /// </summary>
    public void Audit(PartnerUserAudit audit)
    {
        // Passes this context itself, so the logger works with the caller's own instance instead
        // of a new context.
        CymeDor.Utility.Log.Audit(this, audit);
    }

    /// <summary>
    /// EF Core runs this when the model for the context type is first built and then caches the
    /// result, so it does not run for each instance. Nothing here is checked against the database:
    /// a misspelt column name shows up only as a SQL error when a query or save uses that property.
    /// The order of the blocks and of the lines inside them has no effect.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Every ApiEndpoint column shares its property name, so only the table is named. A
        // property added to the entity needs either a column with exactly its name or a
        // HasColumnName line here.
        modelBuilder.Entity<ApiEndpoint>(entity =>
        {
            entity.ToTable("ApiEndpoint");
        });

        // Table only, as for ApiEndpoint. Without ToTable, EF Core would name the table after the
        // DbSet property for the entity, or after the class if there is none. A plural DbSet name
        // would then miss this table.
        modelBuilder.Entity<ApiPermission>(entity =>
        {
            entity.ToTable("ApiPermission");
        });

        // Table only. Each AuthenticationMethod property reads the column of the same name.
        modelBuilder.Entity<AuthenticationMethod>(entity =>
        {
            entity.ToTable("AuthenticationMethod");
        });

        // This table uses lower-case snake_case columns, unlike the spaced names of most tables
        // here, so each renamed property is spelled out. For example, NextUpdate reads next_update
        // and SerialNumber reads serial_number.
        modelBuilder.Entity<AuthenticatorMetadataToc>(entity =>
        {
            entity.ToTable("AuthenticatorMetadataToc");
            // Id differs from its column ID only in case. MariaDB compares column names without
            // regard to case, so this line mainly keeps the generated SQL spelled as the schema
            // is.
            entity.Property(e => e.Id).HasColumnName("ID");
            entity.Property(e => e.SerialNumber).HasColumnName("serial_number");
            entity.Property(e => e.NextUpdate).HasColumnName("next_update");
        });

        // Each Batch property is its column name with the spaces removed, for example StartDate
        // for "Start Date" and BatchTotal for "Batch Total". The unlisted properties read columns
        // spelled like themselves.
        modelBuilder.Entity<Batch>(entity =>
        {
            entity.ToTable("Batch");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.JobId).HasColumnName("Job Id");
            entity.Property(e => e.BatchTotal).HasColumnName("Batch Total");
            entity.Property(e => e.StartDate).HasColumnName("Start Date");
            entity.Property(e => e.FinishDate).HasColumnName("Finish Date");
            entity.Property(e => e.CreatedOn).HasColumnName("Created On");
            entity.Property(e => e.LastUpdated).HasColumnName("Last Updated");
            entity.Property(e => e.LastUpdatedByFirstName).HasColumnName("Last Updated By First Name");
            entity.Property(e => e.LastUpdatedLastName).HasColumnName("Last Updated Last Name");
        });

        // Table only. All DashboardItem columns match their property names.
        modelBuilder.Entity<DashboardItem>(entity =>
        {
            entity.ToTable("DashboardItem");
        });

        // Device renames the most columns of any table here. Each property is the column name with
        // the spaces dropped and acronyms in Pascal case: "Last OTP Validation" becomes
        // LastOtpValidation and "RFID Tag" becomes RfidTag. Following that rule, "OTP Window Size"
        // gives OtpWindowSize.
        modelBuilder.Entity<Device>(entity =>
        {
            entity.ToTable("Device");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.JobId).HasColumnName("Job Id");
            entity.Property(e => e.BatchId).HasColumnName("Batch Id");
            entity.Property(e => e.SerialNumber).HasColumnName("Serial Number");
            entity.Property(e => e.DeviceVersion).HasColumnName("Device Version");
            entity.Property(e => e.RfidTag).HasColumnName("RFID Tag");
            entity.Property(e => e.RfidProtocol).HasColumnName("RFID Protocol");
            entity.Property(e => e.ManufacturingDate).HasColumnName("Manufacturing Date");
            entity.Property(e => e.OtpLength).HasColumnName("OTP Length");
            entity.Property(e => e.SerialNumberDerivationMethod).HasColumnName("Serial Number Derivation Method");
            entity.Property(e => e.MaxUses).HasColumnName("Max Uses");
            entity.Property(e => e.SecretKey).HasColumnName("Secret Key");
            entity.Property(e => e.StartingCounter).HasColumnName("Starting Counter");
            entity.Property(e => e.SecretKeyDerivationMethod).HasColumnName("Secret Key Derivation Method");
            entity.Property(e => e.OtpType).HasColumnName("OTP Type");
            entity.Property(e => e.PrintedSerialNumber).HasColumnName("Printed Serial Number");
            entity.Property(e => e.AssignedPartnerUserId).HasColumnName("Assigned Partner User Id");
            entity.Property(e => e.NextCounter).HasColumnName("Next Counter");
            entity.Property(e => e.LastOtpValidation).HasColumnName("Last OTP Validation");
            entity.Property(e => e.FailedOtpRequests).HasColumnName("Failed OTP Requests");
            entity.Property(e => e.OtpWindowSize).HasColumnName("OTP Window Size");
            // The column PIN differs from Pin only in case, like TempOtp and SendOtp further down.
            entity.Property(e => e.Pin).HasColumnName("PIN");
            entity.Property(e => e.UniqueIdentifier).HasColumnName("Unique Identifier");
            entity.Property(e => e.SecretKeyExpiration).HasColumnName("Secret Key Expiration");
            entity.Property(e => e.SecretKeyChallengeServer).HasColumnName("Secret Key Challenge Server");
            entity.Property(e => e.SecretKeyChallengeClient).HasColumnName("Secret Key Challenge Client");
            entity.Property(e => e.DeviceType).HasColumnName("Device Type");
            entity.Property(e => e.PhysicalDeviceId).HasColumnName("Physical Device Id");
            entity.Property(e => e.ProvisionDate).HasColumnName("Provision Date");
            entity.Property(e => e.TimeDrift).HasColumnName("Time Drift");
            entity.Property(e => e.TempOtp).HasColumnName("TempOTP");
            entity.Property(e => e.SendOtp).HasColumnName("SendOTP");
            entity.Property(e => e.TempOtpExpirationDate).HasColumnName("TempOTP Expiration Date");
            entity.Property(e => e.SendOtpExpirationDate).HasColumnName("SendOTP Expiration Date");
            // The four push and alias columns from here on appear only in this block. DeviceAbt's
            // block otherwise repeats Device's column list line for line.
            entity.Property(e => e.PushProvisionDate).HasColumnName("Push Provision Date");
            entity.Property(e => e.PushProvisionToken).HasColumnName("Push Provision Token");
            entity.Property(e => e.MobileTokenIssuerName).HasColumnName("Mobile Token Issuer Name");
            entity.Property(e => e.TokenAlias).HasColumnName("Token Alias");
        });

        // DeviceAbt maps to its own table with the same column names as Device for the properties
        // they share. A column renamed in the schema must be changed in each block whose table
        // carries that column.
        modelBuilder.Entity<DeviceAbt>(entity =>
        {
            entity.ToTable("DeviceAbt");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.JobId).HasColumnName("Job Id");
            entity.Property(e => e.BatchId).HasColumnName("Batch Id");
            entity.Property(e => e.SerialNumber).HasColumnName("Serial Number");
            entity.Property(e => e.DeviceVersion).HasColumnName("Device Version");
            entity.Property(e => e.RfidTag).HasColumnName("RFID Tag");
            entity.Property(e => e.RfidProtocol).HasColumnName("RFID Protocol");
            entity.Property(e => e.ManufacturingDate).HasColumnName("Manufacturing Date");
            entity.Property(e => e.OtpLength).HasColumnName("OTP Length");
            entity.Property(e => e.SerialNumberDerivationMethod).HasColumnName("Serial Number Derivation Method");
            entity.Property(e => e.MaxUses).HasColumnName("Max Uses");
            entity.Property(e => e.SecretKey).HasColumnName("Secret Key");
            entity.Property(e => e.StartingCounter).HasColumnName("Starting Counter");
            entity.Property(e => e.SecretKeyDerivationMethod).HasColumnName("Secret Key Derivation Method");
            entity.Property(e => e.OtpType).HasColumnName("OTP Type");
            entity.Property(e => e.PrintedSerialNumber).HasColumnName("Printed Serial Number");
            entity.Property(e => e.AssignedPartnerUserId).HasColumnName("Assigned Partner User Id");
            entity.Property(e => e.NextCounter).HasColumnName("Next Counter");
            entity.Property(e => e.LastOtpValidation).HasColumnName("Last OTP Validation");
            entity.Property(e => e.FailedOtpRequests).HasColumnName("Failed OTP Requests");
            entity.Property(e => e.OtpWindowSize).HasColumnName("OTP Window Size");
            entity.Property(e => e.Pin).HasColumnName("PIN");
            entity.Property(e => e.UniqueIdentifier).HasColumnName("Unique Identifier");
            entity.Property(e => e.SecretKeyExpiration).HasColumnName("Secret Key Expiration");
            entity.Property(e => e.SecretKeyChallengeServer).HasColumnName("Secret Key Challenge Server");
            entity.Property(e => e.SecretKeyChallengeClient).HasColumnName("Secret Key Challenge Client");
            entity.Property(e => e.DeviceType).HasColumnName("Device Type");
            entity.Property(e => e.PhysicalDeviceId).HasColumnName("Physical Device Id");
            entity.Property(e => e.ProvisionDate).HasColumnName("Provision Date");
            entity.Property(e => e.TimeDrift).HasColumnName("Time Drift");
            entity.Property(e => e.TempOtp).HasColumnName("TempOTP");
            entity.Property(e => e.SendOtp).HasColumnName("SendOTP");
            entity.Property(e => e.TempOtpExpirationDate).HasColumnName("TempOTP Expiration Date");
            entity.Property(e => e.SendOtpExpirationDate).HasColumnName("SendOTP Expiration Date");
        });

        // The class is DeviceFidoapp but the table is DeviceFIDOApp. MariaDB table names are
        // case-sensitive where lower_case_table_names is 0, as it is by default on Linux, so the
        // exact casing in ToTable matters there.
        modelBuilder.Entity<DeviceFidoapp>(entity =>
        {
            entity.ToTable("DeviceFIDOApp");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.PartnerUserId).HasColumnName("Partner User Id");
            entity.Property(e => e.DeviceId).HasColumnName("Device Id");
            entity.Property(e => e.AppIdEcc256publicCertB64).HasColumnName("AppIdECC256PublicCertB64");
            entity.Property(e => e.AttestationDercert).HasColumnName("AttestationDERCert");
            entity.Property(e => e.AppIdFriendlyName).HasColumnName("AppId Friendly Name");
            entity.Property(e => e.LastUpdateDate).HasColumnName("Last Update Date");
            entity.Property(e => e.LastCounter).HasColumnName("Last Counter");
            entity.Property(e => e.UserDefinedName).HasColumnName("User Defined Name");
            entity.Property(e => e.SupportedTransports).HasColumnName("Supported Transports");
            entity.Property(e => e.Aaid).HasColumnName("AAID");
            entity.Property(e => e.Aaguid).HasColumnName("AAGUID");
            // tcDisplayPNGCharacteristics and deregistered are camel case and lower case, unlike
            // the spaced columns in the rest of this table.
            entity.Property(e => e.TcDisplayPngcharacteristics).HasColumnName("tcDisplayPNGCharacteristics");
            entity.Property(e => e.Deregistered).HasColumnName("deregistered");
        });

        // FidoType reads "Fido Type" in that mixed case, while the table name spells FIDO in
        // capitals. All three renamed columns here contain spaces.
        modelBuilder.Entity<FidofacetList>(entity =>
        {
            entity.ToTable("FIDOFacetList");
            entity.Property(e => e.FacetApp).HasColumnName("Facet App");
            entity.Property(e => e.FidoType).HasColumnName("Fido Type");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
        });

        // snake_case like AuthenticatorMetadataToc: Json reads json and PolicyType reads
        // policy_type. A property added here must be mapped to its snake_case column in the same
        // way.
        modelBuilder.Entity<FidopolicyJson>(entity =>
        {
            entity.ToTable("FIDOPolicyJson");
            entity.Property(e => e.PartnerId).HasColumnName("partner_id");
            entity.Property(e => e.Json).HasColumnName("json");
            entity.Property(e => e.PolicyType).HasColumnName("policy_type");
        });

        // Aaid reads AAID, the same column spelling that DeviceFidoapp uses for its Aaid.
        // ManufacturerId and ExtensionId read spaced "... Id" columns.
        modelBuilder.Entity<Fidouafextensions>(entity =>
        {
            entity.ToTable("FIDOUAFExtensions");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.ManufacturerId).HasColumnName("Manufacturer Id");
            entity.Property(e => e.Aaid).HasColumnName("AAID");
            entity.Property(e => e.FailIfUnknown).HasColumnName("Fail If Unknown");
            entity.Property(e => e.ExtensionId).HasColumnName("Extension Id");
        });

        // All six mapped columns are snake_case, for example ServerChallenge reads
        // server_challenge. Any other property of this entity reads a column spelled like itself.
        modelBuilder.Entity<FidouafserverData>(entity =>
        {
            entity.ToTable("FIDOUAFServerData");
            entity.Property(e => e.ServerData).HasColumnName("server_data");
            entity.Property(e => e.ServerChallenge).HasColumnName("server_challenge");
            entity.Property(e => e.AppId).HasColumnName("app_id");
            entity.Property(e => e.UserVerification).HasColumnName("user_verification");
            entity.Property(e => e.Expiry).HasColumnName("expiry");
            entity.Property(e => e.Created).HasColumnName("created");
        });

        // Job carries the same three "Last Updated" columns as Partner. LastUpdatedByFirstName and
        // LastUpdatedByLastName read the "Last Updated By ..." names.
        modelBuilder.Entity<Job>(entity =>
        {
            entity.ToTable("Job");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.PurchaseOrder).HasColumnName("Purchase Order");
            entity.Property(e => e.DeliveryDate).HasColumnName("Delivery Date");
            entity.Property(e => e.ActualDeliveryDate).HasColumnName("Actual Delivery Date");
            entity.Property(e => e.ActualUnitsShipped).HasColumnName("Actual Units Shipped");
            entity.Property(e => e.JobName).HasColumnName("Job Name");
            entity.Property(e => e.CreatedOn).HasColumnName("Created On");
            entity.Property(e => e.LastUpdated).HasColumnName("Last Updated");
            entity.Property(e => e.LastUpdatedByFirstName).HasColumnName("Last Updated By First Name");
            entity.Property(e => e.LastUpdatedByLastName).HasColumnName("Last Updated By Last Name");
        });

        // Eight spaced columns. CreateDate and LastUsedDate read "Create Date" and "Last Used
        // Date".
        modelBuilder.Entity<MobilePushNotification>(entity =>
        {
            entity.ToTable("MobilePushNotification");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.PushType).HasColumnName("Push Type");
            // PartnerUser and PartnerUserId are two properties on two columns, "Partner User" and
            // "Partner User Id". Swapping them still compiles but reads the other column.
            entity.Property(e => e.PartnerUser).HasColumnName("Partner User");
            entity.Property(e => e.RelyingPartnerEndpoint).HasColumnName("Relying Partner Endpoint");
            entity.Property(e => e.CreateDate).HasColumnName("Create Date");
            entity.Property(e => e.LastUsedDate).HasColumnName("Last Used Date");
            entity.Property(e => e.DeviceId).HasColumnName("Device Id");
            entity.Property(e => e.PartnerUserId).HasColumnName("Partner User Id");
        });

        // Partner keeps its SMS gateway, SMTP and RADIUS settings in one column each.
        // SmsGatewayProviderSpecific1 and SmsGatewayProviderSpecific2 read columns whose names end
        // in the digit with no space before it.
        modelBuilder.Entity<Partner>(entity =>
        {
            entity.ToTable("Partner");
            entity.Property(e => e.PartnerName).HasColumnName("Partner Name");
            entity.Property(e => e.MasterSeed).HasColumnName("Master Seed");
            entity.Property(e => e.LastUpdated).HasColumnName("Last Updated");
            entity.Property(e => e.LastUpdatedByFirstName).HasColumnName("Last Updated By First Name");
            entity.Property(e => e.LastUpdatedByLastName).HasColumnName("Last Updated By Last Name");
            entity.Property(e => e.AuthServerLoginName).HasColumnName("Auth Server Login Name");
            entity.Property(e => e.AuthServerLoginPassword).HasColumnName("Auth Server Login Password");
            entity.Property(e => e.PrintedSerialNumberPrefix).HasColumnName("Printed Serial Number Prefix");
            entity.Property(e => e.SmsGatewayProvider).HasColumnName("SMS Gateway Provider");
            entity.Property(e => e.SmtpServer).HasColumnName("SMTP Server");
            entity.Property(e => e.SmtpServerUsername).HasColumnName("SMTP Server Username");
            entity.Property(e => e.SmtpServerPassword).HasColumnName("SMTP Server Password");
            entity.Property(e => e.LicensedOptions).HasColumnName("Licensed Options");
            entity.Property(e => e.SmsSid).HasColumnName("SMS Sid");
            entity.Property(e => e.SmsGatewayUserName).HasColumnName("SMS Gateway User Name");
            entity.Property(e => e.SmsGatewayPassword).HasColumnName("SMS Gateway Password");
            entity.Property(e => e.SmsGatewayProviderSpecific1).HasColumnName("SMS Gateway Provider Specific1");
            entity.Property(e => e.SmsGatewayProviderSpecific2).HasColumnName("SMS Gateway Provider Specific2");
            entity.Property(e => e.ServerIpList).HasColumnName("Server IP List");
            entity.Property(e => e.RadiusClientIpList).HasColumnName("Radius Client IP List");
            entity.Property(e => e.RadiusSecret).HasColumnName("Radius Secret");
            entity.Property(e => e.RadiusClientPort).HasColumnName("Radius Client Port");
            entity.Property(e => e.RadiusClientProxy).HasColumnName("Radius Client Proxy");
            entity.Property(e => e.RadiusClientProxySecret).HasColumnName("Radius Client Proxy Secret");
            entity.Property(e => e.DomainName).HasColumnName("Domain Name");
        });

        // LastAccessedIp reads "Last Accessed IP": the acronym is upper case in the column and
        // Pascal case in the property. The same holds for the other renamed columns that contain
        // acronyms.
        modelBuilder.Entity<PartnerApi>(entity =>
        {
            entity.ToTable("PartnerApi");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.CreatedDate).HasColumnName("Created Date");
            entity.Property(e => e.CreatedByPartnerUserId).HasColumnName("Created By Partner User Id");
            entity.Property(e => e.LastAccessedDate).HasColumnName("Last Accessed Date");
            entity.Property(e => e.LastAccessedIp).HasColumnName("Last Accessed IP");
            entity.Property(e => e.AccessLogin).HasColumnName("Access Login");
            entity.Property(e => e.AccessKey).HasColumnName("Access Key");
            entity.Property(e => e.AccessRights).HasColumnName("Access Rights");
        });

        // AdGroupName and AdGroupFilter read the "AD Group ..." columns. GroupParentId reads
        // "Group Parent Id".
        modelBuilder.Entity<PartnerGroups>(entity =>
        {
            entity.ToTable("PartnerGroups");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.GroupName).HasColumnName("Group Name");
            entity.Property(e => e.GroupParentId).HasColumnName("Group Parent Id");
            entity.Property(e => e.AdGroupName).HasColumnName("AD Group Name");
            entity.Property(e => e.AdGroupFilter).HasColumnName("AD Group Filter");
        });

        // GroupId, PartnerUserId and PartnerId read "Group Id", "Partner User Id" and "Partner
        // Id". Each is its property name split at the capitals.
        modelBuilder.Entity<PartnerGroupsUser>(entity =>
        {
            entity.ToTable("PartnerGroupsUser");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.GroupId).HasColumnName("Group Id");
            entity.Property(e => e.PartnerUserId).HasColumnName("Partner User Id");
        });

        // Most settings columns here are spaced, such as "Max User Failed Logins", but the three
        // lifetime columns below are not.
        modelBuilder.Entity<PartnerSettings>(entity =>
        {
            entity.ToTable("PartnerSettings");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.MaxUserFailedLogins).HasColumnName("Max User Failed Logins");
            entity.Property(e => e.MaxUsers).HasColumnName("Max Users");
            entity.Property(e => e.MaxDevices).HasColumnName("Max Devices");
            entity.Property(e => e.ExpirationDate).HasColumnName("Expiration Date");
            entity.Property(e => e.ActivationCode).HasColumnName("Activation Code");
            // The three lifetime columns have no spaces and differ from their properties only in
            // casing: SmsotplifeTimeSeconds reads SMSOTPLifeTimeSeconds. A property name therefore
            // can't be derived from its column just by dropping spaces.
            entity.Property(e => e.SmsotplifeTimeSeconds).HasColumnName("SMSOTPLifeTimeSeconds");
            entity.Property(e => e.EmailOtplifeTimeSeconds).HasColumnName("EmailOTPLifeTimeSeconds");
            entity.Property(e => e.TempOtplifeTimeSeconds).HasColumnName("TempOTPLifeTimeSeconds");
            entity.Property(e => e.Iv).HasColumnName("IV");
            entity.Property(e => e.PasswordExpirationDays).HasColumnName("Password Expiration Days");
            entity.Property(e => e.ApiSecurity).HasColumnName("API Security");
        });

        // Each Sso property reads an "SSO ..." column; SsoAssertionTimeSpanHhMmSs reads "SSO
        // Assertion Time Span HH MM SS". Ssoapps further down has a parallel set with "Default" in
        // each name.
        modelBuilder.Entity<PartnerSsoapps>(entity =>
        {
            entity.ToTable("PartnerSSOApps");
            entity.Property(e => e.SsoAppId).HasColumnName("SSO App Id");
            entity.Property(e => e.SsoAppName).HasColumnName("SSO App Name");
            entity.Property(e => e.SsoSubjectType).HasColumnName("SSO Subject Type");
            entity.Property(e => e.SsoSubjectSource).HasColumnName("SSO Subject Source");
            entity.Property(e => e.SsoSpLoginUrl).HasColumnName("SSO SP Login URL");
            entity.Property(e => e.SsoSpLogoutUrl).HasColumnName("SSO SP Logout URL");
            entity.Property(e => e.SsoAttributeListValuePairs).HasColumnName("SSO Attribute List Value Pairs");
            entity.Property(e => e.SsoIdPIssuer).HasColumnName("SSO IdP Issuer");
            entity.Property(e => e.SsoSpIssuer).HasColumnName("SSO SP Issuer");
            entity.Property(e => e.SsoAppImageUrl).HasColumnName("SSO App Image URL");
            entity.Property(e => e.SsoAudienceUri).HasColumnName("SSO Audience URI");
            entity.Property(e => e.SsoAssertionConsumerServiceUrl).HasColumnName("SSO Assertion Consumer Service URL");
            entity.Property(e => e.SsoRelayState).HasColumnName("SSO Relay State");
            entity.Property(e => e.SsoAssertionTimeSpanHhMmSs).HasColumnName("SSO Assertion Time Span HH MM SS");
            entity.Property(e => e.StockAppId).HasColumnName("Stock App Id");
            entity.Property(e => e.SsoAllowableInitiation).HasColumnName("SSO Allowable Initiation");
            entity.Property(e => e.SsoAppType).HasColumnName("SSO App Type");
        });

        // AppClaimName and AppClaimDefinition read "App Claim Name" and "App Claim Definition".
        // AppId reads "App Id".
        modelBuilder.Entity<PartnerSsoappsClaims>(entity =>
        {
            entity.ToTable("PartnerSSOAppsClaims");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.AppId).HasColumnName("App Id");
            entity.Property(e => e.AppClaimName).HasColumnName("App Claim Name");
            entity.Property(e => e.AppClaimDefinition).HasColumnName("App Claim Definition");
        });

        // Each of the seven weekdays has a Start Time, End Time and Access Type column. Here the
        // access-type lines come after the IP and single-factor lines, which is harmless because
        // the order of these lines doesn't matter.
        modelBuilder.Entity<PartnerSsoappsPolicies>(entity =>
        {
            entity.ToTable("PartnerSSOAppsPolicies");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.AppPolicyName).HasColumnName("App Policy Name");
            entity.Property(e => e.PartnerUserIdentityType).HasColumnName("Partner User Identity Type");
            entity.Property(e => e.MondayStartTime).HasColumnName("Monday Start Time");
            entity.Property(e => e.MondayEndTime).HasColumnName("Monday End Time");
            entity.Property(e => e.TuesdayStartTime).HasColumnName("Tuesday Start Time");
            entity.Property(e => e.TuesdayEndTime).HasColumnName("Tuesday End Time");
            entity.Property(e => e.WednesdayStartTime).HasColumnName("Wednesday Start Time");
            entity.Property(e => e.WednesdayEndTime).HasColumnName("Wednesday End Time");
            entity.Property(e => e.ThursdayStartTime).HasColumnName("Thursday Start Time");
            entity.Property(e => e.ThursdayEndTime).HasColumnName("Thursday End Time");
            entity.Property(e => e.FridayStartTime).HasColumnName("Friday Start Time");
            entity.Property(e => e.FridayEndTime).HasColumnName("Friday End Time");
            entity.Property(e => e.SaturdayStartTime).HasColumnName("Saturday Start Time");
            entity.Property(e => e.SaturdayEndTime).HasColumnName("Saturday End Time");
            entity.Property(e => e.SundayStartTime).HasColumnName("Sunday Start Time");
            entity.Property(e => e.SundayEndTime).HasColumnName("Sunday End Time");
            entity.Property(e => e.IpWhiteListPrefix).HasColumnName("IP White List Prefix");
            entity.Property(e => e.AllowSingleFactor).HasColumnName("Allow Single Factor");
            entity.Property(e => e.MondayAccessType).HasColumnName("Monday Access Type");
            entity.Property(e => e.TuesdayAccessType).HasColumnName("Tuesday Access Type");
            entity.Property(e => e.WednesdayAccessType).HasColumnName("Wednesday Access Type");
            entity.Property(e => e.ThursdayAccessType).HasColumnName("Thursday Access Type");
            entity.Property(e => e.FridayAccessType).HasColumnName("Friday Access Type");
            entity.Property(e => e.SaturdayAccessType).HasColumnName("Saturday Access Type");
            entity.Property(e => e.SundayAccessType).HasColumnName("Sunday Access Type");
        });

        // Three id columns, each with spaces: "Partner Id", "SSO App Id" and "SSO Apps Policies
        // Id".
        modelBuilder.Entity<PartnerSsoappsPoliciesApps>(entity =>
        {
            entity.ToTable("PartnerSSOAppsPoliciesApps");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.SsoAppId).HasColumnName("SSO App Id");
            entity.Property(e => e.SsoAppsPoliciesId).HasColumnName("SSO Apps Policies Id");
        });

        // Only PartnerId is renamed. The other role columns are spelled like their properties.
        modelBuilder.Entity<PartnerSsoroles>(entity =>
        {
            entity.ToTable("PartnerSSORoles");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
        });

        // RoleId and PartnerUserId read "Role Id" and "Partner User Id".
        modelBuilder.Entity<PartnerSsorolesUsers>(entity =>
        {
            entity.ToTable("PartnerSSORolesUsers");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.RoleId).HasColumnName("Role Id");
            entity.Property(e => e.PartnerUserId).HasColumnName("Partner User Id");
        });

        // The C2f and C1f properties read "C2F ..." and "C1F ..." columns, where Pascal case
        // lowers the letter after the digit. SsoPw reads "SSO PW".
        modelBuilder.Entity<PartnerSsosettings>(entity =>
        {
            entity.ToTable("PartnerSSOSettings");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.AllowSingleFactor).HasColumnName("Allow Single Factor");
            entity.Property(e => e.AllowSso).HasColumnName("Allow SSO");
            entity.Property(e => e.LogoUrl).HasColumnName("Logo URL");
            entity.Property(e => e.AllowChangePassword).HasColumnName("Allow Change Password");
            entity.Property(e => e.SsoPw).HasColumnName("SSO PW");
            entity.Property(e => e.SsoCert).HasColumnName("SSO Cert");
            entity.Property(e => e.SsoCertPublic).HasColumnName("SSO Cert Public");
            entity.Property(e => e.C2fAuthEngine).HasColumnName("C2F Auth Engine");
            entity.Property(e => e.C1fAuthEngine).HasColumnName("C1F Auth Engine");
            entity.Property(e => e.C2fEndpoint).HasColumnName("C2F Endpoint");
            entity.Property(e => e.C1fEndpoint).HasColumnName("C1F Endpoint");
        });

        // PartnerUser has both Smsemail, which reads "SMSEmail" and differs only in case, and
        // UseSmsEmail, which reads the spaced "Use SMS Email".
        modelBuilder.Entity<PartnerUser>(entity =>
        {
            entity.ToTable("PartnerUser");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.LoginName).HasColumnName("Login Name");
            entity.Property(e => e.LoginPassword).HasColumnName("Login Password");
            entity.Property(e => e.DisabledDate).HasColumnName("Disabled Date");
            entity.Property(e => e.FirstName).HasColumnName("First Name");
            entity.Property(e => e.LastName).HasColumnName("Last Name");
            entity.Property(e => e.CellPhone).HasColumnName("Cell Phone");
            entity.Property(e => e.AdminPrivilege).HasColumnName("Admin Privilege");
            entity.Property(e => e.SuperAdminPrivilege).HasColumnName("Super Admin Privilege");
            entity.Property(e => e.LastLoginDate).HasColumnName("Last Login Date");
            entity.Property(e => e.CreatedDate).HasColumnName("Created Date");
            entity.Property(e => e.GroupId).HasColumnName("Group Id");
            entity.Property(e => e.Smsemail).HasColumnName("SMSEmail");
            entity.Property(e => e.UseSmsEmail).HasColumnName("Use SMS Email");
            entity.Property(e => e.Iv).HasColumnName("IV");
            entity.Property(e => e.PasswordExpirationDate).HasColumnName("Password Expiration Date");
            entity.Property(e => e.PasswordRecoveryToken).HasColumnName("Password Recovery Token");
            entity.Property(e => e.PasswordRecoveryTokenExpirationDate).HasColumnName("Password Recovery Token Expiration Date");
            entity.Property(e => e.PushToken).HasColumnName("Push Token");
            // SendPushMessageDeliveryMethodUtil.ConvertToString takes a PushTokenType text. A
            // numeric string naming a defined PushDeliveryMethod becomes that method's name; any
            // other text comes back unchanged.
            entity.Property(e => e.PushTokenType).HasColumnName("Push Token Type");
            entity.Property(e => e.BypassMfa).HasColumnName("Bypass MFA");
            entity.Property(e => e.Vip).HasColumnName("VIP");
        });

        // Audit above takes a row of this entity. Ipv4 and Ipv6 read IPv4 and IPv6, which differ
        // only in case.
        modelBuilder.Entity<PartnerUserAudit>(entity =>
        {
            entity.ToTable("PartnerUserAudit");
            entity.Property(e => e.PartnerUserId).HasColumnName("Partner User Id");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.DateResolved).HasColumnName("Date Resolved");
            entity.Property(e => e.ResolvedPartnerUserId).HasColumnName("Resolved Partner User Id");
            entity.Property(e => e.Ipv4).HasColumnName("IPv4");
            entity.Property(e => e.Ipv6).HasColumnName("IPv6");
        });

        // Table only, as are the two entities after it; all their columns match their property
        // names.
        modelBuilder.Entity<PartnerUserDashboard>(entity =>
        {
            entity.ToTable("PartnerUserDashboard");
        });

        modelBuilder.Entity<PartnerUserEmail>(entity =>
        {
            entity.ToTable("PartnerUserEmail");
        });

        modelBuilder.Entity<PartnerUserLicenseAcknowledgment>(entity =>
        {
            entity.ToTable("PartnerUserLicenseAcknowledgment");
        });

        // The table is PartnerUserOTP and the class is PartnerUserOtp, a case difference as with
        // DeviceFidoapp. Otp reads OTP.
        modelBuilder.Entity<PartnerUserOtp>(entity =>
        {
            entity.ToTable("PartnerUserOTP");
            entity.Property(e => e.PartnerUserId).HasColumnName("Partner User Id");
            entity.Property(e => e.Otp).HasColumnName("OTP");
            entity.Property(e => e.UsedDate).HasColumnName("Used Date");
            entity.Property(e => e.PrintedSerialNumber).HasColumnName("Printed Serial Number");
        });

        // AppPolicyId and PartnerGroupId read "App Policy Id" and "Partner Group Id".
        modelBuilder.Entity<PartnerUserSso>(entity =>
        {
            entity.ToTable("PartnerUserSSO");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.PartnerUserId).HasColumnName("Partner User Id");
            entity.Property(e => e.AppPolicyId).HasColumnName("App Policy Id");
            entity.Property(e => e.PartnerGroupId).HasColumnName("Partner Group Id");
        });

        // UniqueId reads "Unique Id" here, while Device's UniqueIdentifier reads "Unique
        // Identifier", so the two are different names.
        modelBuilder.Entity<PartnerUserSsoactivation>(entity =>
        {
            entity.ToTable("PartnerUserSSOActivation");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.PartnerUserId).HasColumnName("Partner User Id");
            entity.Property(e => e.ProvisionDate).HasColumnName("Provision Date");
            entity.Property(e => e.ProvisionClientIpAddress).HasColumnName("Provision Client IP Address");
            entity.Property(e => e.UniqueId).HasColumnName("Unique Id");
            entity.Property(e => e.SecureSsoOption).HasColumnName("Secure SSO Option");
            entity.Property(e => e.SsoName).HasColumnName("SSO Name");
            entity.Property(e => e.SsoMobileSessionToken).HasColumnName("SSO Mobile Session Token");
            entity.Property(e => e.SessionTokenType).HasColumnName("Session Token Type");
            entity.Property(e => e.SessionTokenExpiration).HasColumnName("Session Token Expiration");
        });

        // Three spaced id columns: "Partner Id", "Partner User Id" and "App Id".
        modelBuilder.Entity<PartnerUserSsoclaims>(entity =>
        {
            entity.ToTable("PartnerUserSSOClaims");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.PartnerUserId).HasColumnName("Partner User Id");
            entity.Property(e => e.AppId).HasColumnName("App Id");
        });

        // ApprovalCode and TransactionReferenceCode read "Approval Code" and "Transaction
        // Reference Code".
        modelBuilder.Entity<PartnerUserTransaction>(entity =>
        {
            entity.ToTable("PartnerUserTransaction");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.PartnerUserId).HasColumnName("Partner User Id");
            entity.Property(e => e.TransactionDate).HasColumnName("Transaction Date");
            entity.Property(e => e.ApprovalCode).HasColumnName("Approval Code");
            entity.Property(e => e.ReviewDate).HasColumnName("Review Date");
            entity.Property(e => e.TransactionReferenceCode).HasColumnName("Transaction Reference Code");
        });

        modelBuilder.Entity<PartnerUserWebForm>(entity =>
        {
            entity.ToTable("PartnerUserWebForm");
            entity.Property(e => e.PartnerUserId).HasColumnName("Partner User Id");
            entity.Property(e => e.PartnerSsoAppsId).HasColumnName("Partner SSO Apps Id");
            entity.Property(e => e.LoginName).HasColumnName("Login Name");
            entity.Property(e => e.LoginPassword).HasColumnName("Login Password");
            // CExtra1 reads the column _Extra1. The two names share no prefix, so a search for the
            // column name finds only this line.
            entity.Property(e => e.CExtra1).HasColumnName("_Extra1");
            entity.Property(e => e.LastLoginDate).HasColumnName("Last Login Date");
        });

        // Each SsoDefault property reads an "SSO Default ..." column that parallels a
        // PartnerSsoapps column. SsoAppName, SsoIdPIssuer and SsoAppImageUrl have no "Default" in
        // either name.
        modelBuilder.Entity<Ssoapps>(entity =>
        {
            entity.ToTable("SSOApps");
            entity.Property(e => e.SsoAppName).HasColumnName("SSO App Name");
            entity.Property(e => e.SsoIdPIssuer).HasColumnName("SSO IdP Issuer");
            entity.Property(e => e.PartnerId).HasColumnName("Partner Id");
            entity.Property(e => e.SsoDefaultSubjectType).HasColumnName("SSO Default Subject Type");
            entity.Property(e => e.SsoDefaultSubjectSource).HasColumnName("SSO Default Subject Source");
            entity.Property(e => e.SsoDefaultSpLoginUrl).HasColumnName("SSO Default SP Login URL");
            entity.Property(e => e.SsoDefaultSpLogoutUrl).HasColumnName("SSO Default SP Logout URL");
            entity.Property(e => e.SsoDefaultAttributeListValuePairs).HasColumnName("SSO Default Attribute List Value Pairs");
            entity.Property(e => e.SsoDefaultSpIssuer).HasColumnName("SSO Default SP Issuer");
            entity.Property(e => e.SsoAppImageUrl).HasColumnName("SSO App Image URL");
            entity.Property(e => e.StockAppId).HasColumnName("Stock App Id");
            entity.Property(e => e.SsoDefaultAudienceUri).HasColumnName("SSO Default Audience URI");
            entity.Property(e => e.SsoDefaultAssertionConsumerServiceUrl).HasColumnName("SSO Default Assertion Consumer Service URL");
            entity.Property(e => e.SsoDefaultRelayState).HasColumnName("SSO Default Relay State");
            entity.Property(e => e.SsoDefaultAllowableInitiation).HasColumnName("SSO Default Allowable Initiation");
            entity.Property(e => e.SsoDefaultAssertionTimeSpanHhMmSs).HasColumnName("SSO Default Assertion Time Span HH MM SS");
            entity.Property(e => e.SsoAppType).HasColumnName("SSO App Type");
        });

        modelBuilder.Entity<Users>(entity =>
        {
            entity.ToTable("Users");
            entity.Property(e => e.FirstName).HasColumnName("First Name");
            entity.Property(e => e.LastName).HasColumnName("Last Name");
            entity.Property(e => e.SecurityOptions).HasColumnName("Security Options");
            entity.Property(e => e.LastUpdated).HasColumnName("Last Updated");
            entity.Property(e => e.LastUpdatedByFirstName).HasColumnName("Last Updated By First Name");
            entity.Property(e => e.LastUpdatedByLastName).HasColumnName("Last Updated By Last Name");
            entity.Property(e => e.CreatedOn).HasColumnName("Created On");
            entity.Property(e => e.UserName).HasColumnName("User Name");
            // Email reads EMail, a difference only in case. The other renamed Users columns are
            // spaced names such as "User Name".
            entity.Property(e => e.Email).HasColumnName("EMail");
        });

    }
}
