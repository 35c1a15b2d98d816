-- MfaDb: the MFA database on MariaDB (10.11), loaded by tools/db.sh into an empty database MfaDb.
--
-- How the names were derived (they are the original SQL Server names, which the code's SQL shows,
-- e.g. [PartnerUser], [Partner Id], [Partner User Id], [Assigned Partner User Id], [Created On], [Max Users]):
--  * Tables: as MfaDbEf6 and 003's SolvoVexContext name them (Partner, PartnerSettings, PartnerUser, Device,
--    PartnerSSOApps, ...). Tables neither has take the name of the SyleLioClassLib class that reads them without
--    its "Table" prefix (TableOidcClient -> OidcClient, TableEamConfig -> EamConfig); OidcRevokedAccessTokens is
--    the name 009's OidcToken.aspx.cs gives.
--  * Columns of 006's entities: EF6 wrote a space of the column name as '_', so Partner_Id is `Partner Id`,
--    Last_Accessed__Date / Review__Date are `Last Accessed Date` / `Review Date`, C_Extra1 is `_Extra1`;
--    names without '_' are kept as written (EncyptionType, SendOTPSMSMessage, IV, PartnerUserId, PartnerId).
--  * Newer columns (003's SolvoVex entities: Device.MobileUsageFlags, PartnerUser.PushChallenge,
--    MobilePushNotification.DeviceFidoAppId / SigningPublicKey / SignChallenge, PartnerUserAudit.PrintedSerialNumber)
--    and the columns only the code reads and writes (SyleLioClassLib Table* members: PartnerSettings' portal
--    settings, PartnerUser.OnboardingTourCompleted / FailedUsernamePasswordLoginAttempts / CellPhoneVerified,
--    PartnerSSOApps' single-logout columns, the OIDC / EAM / notification tables) take the member name as written.
-- Types: int -> INT (Id: AUTO_INCREMENT primary key), short -> SMALLINT, byte -> TINYINT UNSIGNED,
-- bool -> TINYINT(1), DateTime -> DATETIME(6), string -> VARCHAR(255) for names and keys, LONGTEXT otherwise.
-- A NOT NULL date defaults to the current time and a NOT NULL number that is no id to 0, so INSERTs may omit them.
-- Relations: the foreign keys 006's navigation properties imply (PartnerUser children, DeviceFIDOApp -> Device),
-- with ON DELETE CASCADE, since the code deletes a user after clearing only its e-mails, OTPs, SSO activations
-- and device assignments.
-- Names are written in backquotes here; the code's T-SQL writes them in [brackets] and runs with sql_mode MSSQL.

SET NAMES utf8mb4;

CREATE TABLE `Partner` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Name` VARCHAR(255) NULL,
  `Master Seed` LONGTEXT NULL,
  `Last Updated` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Last Updated By First Name` VARCHAR(255) NULL,
  `Last Updated By Last Name` VARCHAR(255) NULL,
  `Auth Server Login Name` VARCHAR(255) NULL,
  `Auth Server Login Password` VARCHAR(255) NULL,
  `Printed Serial Number Prefix` VARCHAR(255) NULL,
  `SMS Gateway Provider` SMALLINT NULL,
  `SMTP Server` VARCHAR(255) NULL,
  `SMTP Server Username` VARCHAR(255) NULL,
  `SMTP Server Password` LONGTEXT NULL,
  `Email Subject` LONGTEXT NULL,
  `Email From Name` VARCHAR(255) NULL,
  `Email From Address` VARCHAR(255) NULL,
  `Email Body` LONGTEXT NULL,
  `Email Type` SMALLINT NULL,
  `Licensed Options` LONGTEXT NULL,
  `SMS Sid` VARCHAR(255) NULL,
  `SMS Gateway User Name` VARCHAR(255) NULL,
  `SMS Gateway Password` LONGTEXT NULL,
  `SMS Gateway Provider Specific1` LONGTEXT NULL,
  `SMS Gateway Provider Specific2` LONGTEXT NULL,
  `Server IP List` LONGTEXT NULL,
  `Radius Client IP List` LONGTEXT NULL,
  `Radius Secret` LONGTEXT NULL,
  `Radius Client Port` VARCHAR(255) NULL,
  `Radius Client Proxy` LONGTEXT NULL,
  `Radius Client Proxy Secret` LONGTEXT NULL,
  `Domain Name` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`),
  KEY `IX_Partner_Auth Server Login Name` (`Auth Server Login Name`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- 006 PartnerSetting, plus the settings the portal's TablePartnerSettings carries (member names)

CREATE TABLE `PartnerSettings` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Max User Failed Logins` SMALLINT NULL,
  `Max Users` INT NULL,
  `Max Devices` INT NULL,
  `Expiration Date` DATETIME(6) NULL,
  `SendActivationEmailFromName` VARCHAR(255) NULL,
  `SendActivationEmailFromAddress` VARCHAR(255) NULL,
  `SendActivationEmailSubject` LONGTEXT NULL,
  `SendActivationEmailBody` LONGTEXT NULL,
  `SendeMailFormat` SMALLINT NULL,
  `SendOTPEmailFromName` VARCHAR(255) NULL,
  `SendOTPEmailFromAddress` VARCHAR(255) NULL,
  `SendOTPEmailSubject` LONGTEXT NULL,
  `SendOTPEmailBody` LONGTEXT NULL,
  `SendForgotPasswordEmailFromName` VARCHAR(255) NULL,
  `SendForgotPasswordEmailFromAddress` VARCHAR(255) NULL,
  `SendForgotPasswordEmailSubject` LONGTEXT NULL,
  `SendForgotPasswordEmailBody` LONGTEXT NULL,
  `Activation Code` VARCHAR(255) NULL,
  `SendOTPSMSMessage` LONGTEXT NULL,
  `SendTransactionSMSMessage` LONGTEXT NULL,
  `SendTransactionStatusSMSMessage` LONGTEXT NULL,
  `TimeZone` VARCHAR(255) NULL,
  `TimeZoneOffset` SMALLINT NULL,
  `SMSOTPLifeTimeSeconds` INT NULL,
  `EmailOTPLifeTimeSeconds` INT NULL,
  `TempOTPLifeTimeSeconds` INT NULL,
  `EncyptionType` SMALLINT NULL,
  `EventSpoolerOption` SMALLINT NULL,
  `EventSpoolerEndPoint` LONGTEXT NULL,
  `EventSpoolerError` LONGTEXT NULL,
  `EventSpoolerActionRequired` LONGTEXT NULL,
  `EventSpoolerInfo` LONGTEXT NULL,
  `EventSpoolerWarning` LONGTEXT NULL,
  `EventSpoolerSuccess` LONGTEXT NULL,
  `EncyptionEndPoint` LONGTEXT NULL,
  `DirectoryAuthEndPoint` LONGTEXT NULL,
  `IV` VARCHAR(255) NULL,
  `Salt` VARCHAR(255) NULL,
  `DirectoryAuthType` SMALLINT NULL,
  `LastEventLogSyncId` INT NULL,
  `LastEventLogSyncDate` DATETIME(6) NULL,
  `SendSMSActivation` LONGTEXT NULL,
  `Password Expiration Days` SMALLINT NULL,
  `API Security` LONGTEXT NULL,
  `Send IVR Message` LONGTEXT NULL,
  `Send IVR Success` LONGTEXT NULL,
  `Send IVR Failure` LONGTEXT NULL,
  `AllowAdminsToActivateFido2Tokens` TINYINT(1) NOT NULL DEFAULT 0,
  `AllowLoginEmailName` TINYINT(1) NOT NULL DEFAULT 0,
  `AllowLoginSsoName` TINYINT(1) NOT NULL DEFAULT 0,
  `AllowVpnPinAllowAlpha` TINYINT(1) NOT NULL DEFAULT 0,
  `AllowVpnPinReset` TINYINT(1) NOT NULL DEFAULT 0,
  `AllowVpnPinResetPinLength` TINYINT UNSIGNED NOT NULL DEFAULT 4,
  `AlwaysAllowMobileTokenResets` TINYINT(1) NOT NULL DEFAULT 0,
  `CountPushTimeoutsAsRejected` TINYINT(1) NOT NULL DEFAULT 0,
  `DefaultTokenExpirationIncrementDays` SMALLINT NOT NULL DEFAULT 365,
  `DefaultTotpTokenDriftUnits` TINYINT UNSIGNED NOT NULL DEFAULT 2,
  `ExceedTokenUsesWarningOnly` TINYINT(1) NOT NULL DEFAULT 0,
  `Fido2AllowTemporaryOTP` TINYINT(1) NOT NULL DEFAULT 0,
  `Fido2DefaultSendOtpLength` TINYINT UNSIGNED NOT NULL DEFAULT 6,
  `FidoPasswordlessEnabled` TINYINT(1) NOT NULL DEFAULT 0,
  `FidoSecondFactorEnabled` TINYINT(1) NOT NULL DEFAULT 0,
  `IvrCancelKey` VARCHAR(255) NULL,
  `IvrTimeOut` TINYINT UNSIGNED NOT NULL DEFAULT 30,
  `LogEventOtpUsageInOtpTable` TINYINT(1) NOT NULL DEFAULT 0,
  `LogSuccessfulApiCheck` TINYINT(1) NOT NULL DEFAULT 0,
  `MaxAuditRecordCount` SMALLINT NOT NULL DEFAULT 1000,
  `MaxAuthenticationHistoryRecordCount` SMALLINT NOT NULL DEFAULT 1000,
  `MaxFailedUsernamePasswordLoginAttempts` INT NOT NULL DEFAULT 5,
  `MobileProvisioningIssuer` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`),
  UNIQUE KEY `UX_PartnerSettings_Partner Id` (`Partner Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerSSOSettings` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NULL,
  `Allow Single Factor` SMALLINT NULL,
  `Allow SSO` SMALLINT NULL,
  `Logo URL` LONGTEXT NULL,
  `Allow Change Password` SMALLINT NULL,
  `SSO PW` LONGTEXT NULL,
  `SSO Cert` LONGTEXT NULL,
  `SSO Cert Public` LONGTEXT NULL,
  `SSO Secondary Cert Public` LONGTEXT NULL,
  `C2F Auth Engine` INT NULL,
  `C1F Auth Engine` INT NULL,
  `C2F Endpoint` LONGTEXT NULL,
  `C1F Endpoint` LONGTEXT NULL,
  PRIMARY KEY (`Id`),
  KEY `IX_PartnerSSOSettings_Partner Id` (`Partner Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerApi` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Created Date` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Created By Partner User Id` INT NOT NULL,
  `Last Accessed Date` DATETIME(6) NULL,
  `Last Accessed IP` VARCHAR(255) NULL,
  `Description` LONGTEXT NULL,
  `Access Login` VARCHAR(255) NULL,
  `Access Key` VARCHAR(255) NULL,
  `Access Rights` LONGTEXT NULL,
  PRIMARY KEY (`Id`),
  KEY `IX_PartnerApi_Access Login` (`Access Login`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- reference data: one row per API permission; Id is the number PartnerApi.[Access Rights] lists (";"-separated)

CREATE TABLE `ApiPermission` (
  `Id` INT NOT NULL,
  `Name` VARCHAR(255) NULL,
  `Description` LONGTEXT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- reference data: the 003 API endpoint an API key needs a permission for

CREATE TABLE `ApiEndpoint` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Endpoint` VARCHAR(255) NULL,
  `ApiPermissionId` INT NOT NULL,
  PRIMARY KEY (`Id`),
  KEY `IX_ApiEndpoint_Endpoint` (`Endpoint`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerUser` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Login Name` VARCHAR(255) NULL,
  `Login Password` LONGTEXT NULL,
  `Disabled Date` DATETIME(6) NULL,
  `First Name` VARCHAR(255) NULL,
  `Last Name` VARCHAR(255) NULL,
  `Email` VARCHAR(255) NULL,
  `Cell Phone` VARCHAR(255) NULL,
  `Admin Privilege` VARCHAR(255) NULL,
  `Super Admin Privilege` VARCHAR(255) NULL,
  `Last Login Date` DATETIME(6) NULL,
  `Created Date` DATETIME(6) NULL,
  `Group Id` INT NULL,
  `TimeZone` VARCHAR(255) NULL,
  `TimeZoneOffset` INT NULL,
  `SMSEmail` VARCHAR(255) NULL,
  `Use SMS Email` SMALLINT NULL,
  `IV` VARCHAR(255) NULL,
  `Salt` VARCHAR(255) NULL,
  `Password Expiration Date` DATETIME(6) NULL,
  `Password Recovery Token` LONGTEXT NULL,
  `Password Recovery Token Expiration Date` DATETIME(6) NULL,
  `Push Token` LONGTEXT NULL,
  `Push Token Type` VARCHAR(255) NULL,
  `Bypass MFA` SMALLINT NOT NULL DEFAULT 0,
  `VIP` SMALLINT NOT NULL DEFAULT 0,
  `PushChallenge` LONGTEXT NULL,
  `CellPhoneVerified` VARCHAR(255) NULL,
  `FailedUsernamePasswordLoginAttempts` INT NOT NULL DEFAULT 0,
  `OnboardingTourCompleted` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`Id`),
  KEY `IX_PartnerUser_Partner Id_Login Name` (`Partner Id`, `Login Name`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerUserEmail` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `PartnerUserId` INT NOT NULL,
  `EmailAddress` VARCHAR(255) NULL,
  `IsPrimary` TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Id`),
  KEY `IX_PartnerUserEmail_PartnerUserId` (`PartnerUserId`),
  CONSTRAINT `FK_PartnerUserEmail_PartnerUser` FOREIGN KEY (`PartnerUserId`) REFERENCES `PartnerUser` (`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerUserLicenseAcknowledgment` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `PartnerUserId` INT NOT NULL,
  `AcknowledgeDate` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `ExpiresDate` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  PRIMARY KEY (`Id`),
  KEY `IX_PartnerUserLicenseAcknowledgment_PartnerUserId` (`PartnerUserId`),
  CONSTRAINT `FK_PartnerUserLicenseAcknowledgment_PartnerUser` FOREIGN KEY (`PartnerUserId`) REFERENCES `PartnerUser` (`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- reference data: the authentication methods PartnerUserAuthenticationHistory names

CREATE TABLE `AuthenticationMethod` (
  `Id` INT NOT NULL,
  `Name` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerUserAuthenticationHistory` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `PartnerUserId` INT NOT NULL,
  `AuthenticationMethodId` INT NOT NULL,
  `Date` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Result` LONGTEXT NULL,
  `ResultCode` INT NOT NULL DEFAULT 0,
  `Severity` INT NOT NULL DEFAULT 0,
  `PrintedSerialNumber` VARCHAR(255) NULL,
  `RequestData` LONGTEXT NULL,
  `IPv4` VARCHAR(255) NULL,
  `IPv6` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`),
  KEY `IX_PartnerUserAuthenticationHistory_PartnerUserId` (`PartnerUserId`),
  CONSTRAINT `FK_PartnerUserAuthenticationHistory_PartnerUser` FOREIGN KEY (`PartnerUserId`) REFERENCES `PartnerUser` (`Id`) ON DELETE CASCADE,
  CONSTRAINT `FK_PartnerUserAuthenticationHistory_AuthenticationMethod` FOREIGN KEY (`AuthenticationMethodId`) REFERENCES `AuthenticationMethod` (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `Job` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Purchase Order` VARCHAR(255) NULL,
  `Units` INT NULL,
  `Delivery Date` DATETIME(6) NULL,
  `Actual Delivery Date` DATETIME(6) NULL,
  `Actual Units Shipped` DATETIME(6) NULL,
  `Job Name` VARCHAR(255) NULL,
  `Description` LONGTEXT NULL,
  `Options` LONGTEXT NULL,
  `Created On` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Last Updated` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Last Updated By First Name` VARCHAR(255) NULL,
  `Last Updated By Last Name` VARCHAR(255) NULL,
  `Status` INT NULL,
  `Type` INT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `Batch` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Job Id` INT NULL,
  `Batch Total` SMALLINT NULL,
  `Start Date` DATETIME(6) NULL,
  `Finish Date` DATETIME(6) NULL,
  `Created On` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Last Updated` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Last Updated By First Name` VARCHAR(255) NULL,
  `Last Updated Last Name` VARCHAR(255) NULL,
  `Description` LONGTEXT NULL,
  `Comments` LONGTEXT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `Device` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NULL,
  `Job Id` INT NULL,
  `Batch Id` INT NULL,
  `Serial Number` INT NOT NULL DEFAULT 0,
  `Device Version` VARCHAR(255) NULL,
  `RFID Tag` VARCHAR(255) NULL,
  `RFID Protocol` INT NULL,
  `Manufacturing Date` VARCHAR(255) NULL,
  `OTP Length` INT NOT NULL DEFAULT 0,
  `Serial Number Derivation Method` INT NOT NULL DEFAULT 0,
  `Max Uses` VARCHAR(255) NULL,
  `Secret Key` LONGTEXT NULL,
  `Starting Counter` VARCHAR(255) NULL,
  `Secret Key Derivation Method` INT NOT NULL DEFAULT 0,
  `OTP Type` INT NOT NULL DEFAULT 0,
  `Printed Serial Number` VARCHAR(255) NULL,
  `Assigned Partner User Id` INT NULL,
  `Next Counter` VARCHAR(255) NULL,
  `Last OTP Validation` DATETIME(6) NULL,
  `Failed OTP Requests` SMALLINT NULL,
  `OTP Window Size` SMALLINT NULL,
  `PIN` LONGTEXT NULL,
  `Unique Identifier` VARCHAR(255) NULL,
  `Secret Key Expiration` DATETIME(6) NULL,
  `Secret Key Challenge Server` LONGTEXT NULL,
  `Secret Key Challenge Client` LONGTEXT NULL,
  `Device Type` SMALLINT NOT NULL DEFAULT 0,
  `Manufacturer` VARCHAR(255) NULL,
  `Physical Device Id` LONGTEXT NULL,
  `Provision Date` DATETIME(6) NULL,
  `Status` SMALLINT NULL,
  `Time Drift` SMALLINT NULL,
  `MatrixCardValue` LONGTEXT NULL,
  `MatrixChallenge` LONGTEXT NULL,
  `MatrixRows` SMALLINT NULL,
  `MatrixColumns` SMALLINT NULL,
  `MatrixOptions` LONGTEXT NULL,
  `MatrixRowHeader` LONGTEXT NULL,
  `TempOTP` LONGTEXT NULL,
  `SendOTP` LONGTEXT NULL,
  `TempOTP Expiration Date` DATETIME(6) NULL,
  `SendOTP Expiration Date` DATETIME(6) NULL,
  `Push Provision Date` DATETIME(6) NULL,
  `Usage` VARCHAR(255) NULL,
  `Push Provision Token` LONGTEXT NULL,
  `Mobile Token Issuer Name` VARCHAR(255) NULL,
  `Token Alias` VARCHAR(255) NULL,
  `MobileUsageFlags` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`Id`),
  KEY `IX_Device_Partner Id` (`Partner Id`),
  KEY `IX_Device_Printed Serial Number` (`Printed Serial Number`),
  KEY `IX_Device_Assigned Partner User Id` (`Assigned Partner User Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- 006 DeviceAbt: same columns as the older Device

CREATE TABLE `DeviceAbt` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NULL,
  `Job Id` INT NULL,
  `Batch Id` INT NULL,
  `Serial Number` INT NOT NULL DEFAULT 0,
  `Device Version` VARCHAR(255) NULL,
  `RFID Tag` VARCHAR(255) NULL,
  `RFID Protocol` INT NULL,
  `Manufacturing Date` VARCHAR(255) NULL,
  `OTP Length` INT NOT NULL DEFAULT 0,
  `Serial Number Derivation Method` INT NOT NULL DEFAULT 0,
  `Max Uses` VARCHAR(255) NULL,
  `Secret Key` LONGTEXT NULL,
  `Starting Counter` VARCHAR(255) NULL,
  `Secret Key Derivation Method` INT NOT NULL DEFAULT 0,
  `OTP Type` INT NOT NULL DEFAULT 0,
  `Printed Serial Number` VARCHAR(255) NULL,
  `Assigned Partner User Id` INT NULL,
  `Next Counter` VARCHAR(255) NULL,
  `Last OTP Validation` DATETIME(6) NULL,
  `Failed OTP Requests` SMALLINT NULL,
  `OTP Window Size` SMALLINT NULL,
  `PIN` LONGTEXT NULL,
  `Unique Identifier` VARCHAR(255) NULL,
  `Secret Key Expiration` DATETIME(6) NULL,
  `Secret Key Challenge Server` LONGTEXT NULL,
  `Secret Key Challenge Client` LONGTEXT NULL,
  `Device Type` SMALLINT NOT NULL DEFAULT 0,
  `Manufacturer` VARCHAR(255) NULL,
  `Physical Device Id` LONGTEXT NULL,
  `Provision Date` DATETIME(6) NULL,
  `Status` SMALLINT NULL,
  `Time Drift` SMALLINT NULL,
  `MatrixCardValue` LONGTEXT NULL,
  `MatrixChallenge` LONGTEXT NULL,
  `MatrixRows` SMALLINT NULL,
  `MatrixColumns` SMALLINT NULL,
  `MatrixOptions` LONGTEXT NULL,
  `MatrixRowHeader` LONGTEXT NULL,
  `TempOTP` LONGTEXT NULL,
  `SendOTP` LONGTEXT NULL,
  `TempOTP Expiration Date` DATETIME(6) NULL,
  `SendOTP Expiration Date` DATETIME(6) NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `DeviceFIDOApp` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Partner User Id` INT NULL,
  `Device Id` INT NULL,
  `KeyHandleB64` LONGTEXT NULL,
  `AppIdHashB64` LONGTEXT NULL,
  `AppIdECC256PublicCertB64` LONGTEXT NULL,
  `AttestationDERCert` LONGTEXT NULL,
  `AppId Friendly Name` VARCHAR(255) NULL,
  `Version` VARCHAR(255) NULL,
  `SessionIdB64` LONGTEXT NULL,
  `State` INT NOT NULL DEFAULT 0,
  `ChallengeHashB64` LONGTEXT NULL,
  `Last Update Date` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Last Counter` INT NOT NULL DEFAULT 0,
  `User Defined Name` VARCHAR(255) NULL,
  `Supported Transports` VARCHAR(255) NULL,
  `AAID` VARCHAR(255) NULL,
  `AAGUID` VARCHAR(255) NULL,
  `tcDisplayPNGCharacteristics` LONGTEXT NULL,
  `deregistered` INT NULL,
  PRIMARY KEY (`Id`),
  KEY `IX_DeviceFIDOApp_Partner User Id` (`Partner User Id`),
  CONSTRAINT `FK_DeviceFIDOApp_Device` FOREIGN KEY (`Device Id`) REFERENCES `Device` (`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `FIDOFacetList` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `AppId` LONGTEXT NULL,
  `Facet App` LONGTEXT NULL,
  `Fido Type` SMALLINT NOT NULL DEFAULT 0,
  `Partner Id` INT NOT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `FIDOPolicyJson` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `partner_id` INT NULL,
  `json` LONGTEXT NULL,
  `policy_type` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `FIDOUAFExtensions` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NULL,
  `Manufacturer Id` INT NULL,
  `AAID` VARCHAR(255) NULL,
  `AppId` LONGTEXT NULL,
  `ExtensionData` LONGTEXT NULL,
  `Fail If Unknown` SMALLINT NOT NULL DEFAULT 0,
  `Extension Id` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `FIDOUAFServerData` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `server_data` LONGTEXT NULL,
  `server_challenge` LONGTEXT NULL,
  `app_id` LONGTEXT NULL,
  `user_verification` VARCHAR(255) NULL,
  `expiry` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `created` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `AuthenticatorMetadataToc` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `serial_number` INT NULL,
  `next_update` DATETIME(6) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `MobilePushNotification` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Push Type` INT NOT NULL DEFAULT 0,
  `Partner User` VARCHAR(255) NULL,
  `Relying Partner Endpoint` LONGTEXT NULL,
  `Device` LONGTEXT NULL,
  `Token` LONGTEXT NULL,
  `Create Date` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Last Used Date` DATETIME(6) NULL,
  `Device Id` INT NULL,
  `Partner User Id` INT NULL,
  `ApnsTopic` VARCHAR(255) NULL,
  `DeviceFidoAppId` INT NULL,
  `SigningPublicKey` LONGTEXT NULL,
  `SignChallenge` LONGTEXT NULL,
  PRIMARY KEY (`Id`),
  KEY `IX_MobilePushNotification_Partner User Id` (`Partner User Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerGroups` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Group Name` VARCHAR(255) NULL,
  `Group Parent Id` INT NULL,
  `Description` LONGTEXT NULL,
  `AD Group Name` VARCHAR(255) NULL,
  `AD Group Filter` LONGTEXT NULL,
  `Privileges` LONGTEXT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerGroupsUser` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Group Id` INT NOT NULL,
  `Partner User Id` INT NOT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `SSOApps` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `SSO App Name` VARCHAR(255) NULL,
  `SSO IdP Issuer` LONGTEXT NULL,
  `Partner Id` INT NULL,
  `SSO Default Subject Type` SMALLINT NULL,
  `SSO Default Subject Source` SMALLINT NULL,
  `SSO Default SP Login URL` LONGTEXT NULL,
  `SSO Default SP Logout URL` LONGTEXT NULL,
  `SSO Default Attribute List Value Pairs` LONGTEXT NULL,
  `SSO Default SP Issuer` LONGTEXT NULL,
  `SSO App Image URL` LONGTEXT NULL,
  `Stock App Id` INT NULL,
  `SSO Default Audience URI` LONGTEXT NULL,
  `SSO Default Assertion Consumer Service URL` LONGTEXT NULL,
  `SSO Default Relay State` LONGTEXT NULL,
  `SSO Default Allowable Initiation` SMALLINT NULL,
  `SSO Default Assertion Time Span HH MM SS` VARCHAR(255) NULL,
  `SSO App Type` SMALLINT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- the single-logout columns (SSOSPLogoutBinding, SSOSignLogoutResponses, SSORequireSignedLogoutRequests) are 009's

CREATE TABLE `PartnerSSOApps` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `PartnerId` INT NOT NULL,
  `SSO App Id` INT NOT NULL,
  `SSO App Name` VARCHAR(255) NULL,
  `SSO Subject Type` SMALLINT NULL,
  `SSO Subject Source` SMALLINT NULL,
  `SSO SP Login URL` LONGTEXT NULL,
  `SSO SP Logout URL` LONGTEXT NULL,
  `SSO Attribute List Value Pairs` LONGTEXT NULL,
  `SSO IdP Issuer` LONGTEXT NULL,
  `SSO SP Issuer` LONGTEXT NULL,
  `SSO App Image URL` LONGTEXT NULL,
  `SSO Audience URI` LONGTEXT NULL,
  `SSO Assertion Consumer Service URL` LONGTEXT NULL,
  `SSO Relay State` LONGTEXT NULL,
  `SSO Assertion Time Span HH MM SS` VARCHAR(255) NULL,
  `Stock App Id` INT NULL,
  `SSO Allowable Initiation` SMALLINT NULL,
  `SSO App Type` SMALLINT NULL,
  `SSOSPLogoutBinding` VARCHAR(255) NULL,
  `SSOSignLogoutResponses` TINYINT(1) NULL,
  `SSORequireSignedLogoutRequests` TINYINT(1) NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerSSOAppsClaims` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `App Id` INT NOT NULL,
  `App Claim Name` VARCHAR(255) NULL,
  `App Claim Definition` LONGTEXT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerSSOAppsPolicies` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `App Policy Name` VARCHAR(255) NULL,
  `Partner User Identity Type` SMALLINT NULL,
  `Monday Start Time` VARCHAR(255) NULL,
  `Monday End Time` VARCHAR(255) NULL,
  `Tuesday Start Time` VARCHAR(255) NULL,
  `Tuesday End Time` VARCHAR(255) NULL,
  `Wednesday Start Time` VARCHAR(255) NULL,
  `Wednesday End Time` VARCHAR(255) NULL,
  `Thursday Start Time` VARCHAR(255) NULL,
  `Thursday End Time` VARCHAR(255) NULL,
  `Friday Start Time` VARCHAR(255) NULL,
  `Friday End Time` VARCHAR(255) NULL,
  `Saturday Start Time` VARCHAR(255) NULL,
  `Saturday End Time` VARCHAR(255) NULL,
  `Sunday Start Time` VARCHAR(255) NULL,
  `Sunday End Time` VARCHAR(255) NULL,
  `IP White List Prefix` LONGTEXT NULL,
  `Allow Single Factor` VARCHAR(255) NULL,
  `Monday Access Type` SMALLINT NULL,
  `Tuesday Access Type` SMALLINT NULL,
  `Wednesday Access Type` SMALLINT NULL,
  `Thursday Access Type` SMALLINT NULL,
  `Friday Access Type` SMALLINT NULL,
  `Saturday Access Type` SMALLINT NULL,
  `Sunday Access Type` SMALLINT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerSSOAppsPoliciesApps` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NULL,
  `SSO App Id` INT NULL,
  `SSO Apps Policies Id` INT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerSSORoles` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Description` LONGTEXT NULL,
  `Name` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerSSORolesUsers` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Role Id` INT NOT NULL,
  `Partner User Id` INT NOT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerUserAudit` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Action` INT NOT NULL DEFAULT 0,
  `Result` LONGTEXT NULL,
  `ResultCode` INT NOT NULL DEFAULT 0,
  `Severity` SMALLINT NOT NULL DEFAULT 0,
  `Date` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Type` SMALLINT NOT NULL DEFAULT 0,
  `Partner User Id` INT NULL,
  `Partner Id` INT NULL,
  `Archive` SMALLINT NULL,
  `Date Resolved` DATETIME(6) NULL,
  `Resolved Partner User Id` INT NULL,
  `RemoteSyncDate` DATETIME(6) NULL,
  `IPv4` VARCHAR(255) NULL,
  `IPv6` VARCHAR(255) NULL,
  `ApiKeyName` VARCHAR(255) NULL,
  `RequestData` LONGTEXT NULL,
  `PrintedSerialNumber` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`),
  KEY `IX_PartnerUserAudit_Partner Id_Date` (`Partner Id`, `Date`),
  KEY `IX_PartnerUserAudit_Partner User Id` (`Partner User Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerUserOTP` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner User Id` INT NOT NULL,
  `OTP` VARCHAR(255) NULL,
  `Used Date` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Counter` VARCHAR(255) NULL,
  `Printed Serial Number` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`),
  KEY `IX_PartnerUserOTP_Partner User Id` (`Partner User Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerUserSSO` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Partner User Id` INT NULL,
  `App Policy Id` INT NULL,
  `Partner Group Id` INT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerUserSSOActivation` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Partner User Id` INT NOT NULL,
  `Recovery` LONGTEXT NULL,
  `Password` LONGTEXT NULL,
  `Provision Date` DATETIME(6) NULL,
  `Provision Client IP Address` VARCHAR(255) NULL,
  `Unique Id` VARCHAR(255) NULL,
  `Secure SSO Option` INT NULL,
  `SSO Name` VARCHAR(255) NULL,
  `SSO Mobile Session Token` LONGTEXT NULL,
  `Session Token Type` SMALLINT NULL,
  `Session Token Expiration` DATETIME(6) NULL,
  PRIMARY KEY (`Id`),
  KEY `IX_PartnerUserSSOActivation_Partner User Id` (`Partner User Id`),
  KEY `IX_PartnerUserSSOActivation_SSO Name` (`SSO Name`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerUserSSOClaims` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Partner User Id` INT NOT NULL,
  `App Id` INT NOT NULL,
  `Claims` LONGTEXT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerUserTransaction` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner Id` INT NOT NULL,
  `Partner User Id` INT NULL,
  `Transaction Date` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Approval Code` VARCHAR(255) NULL,
  `Review Date` DATETIME(6) NULL,
  `Approved` VARCHAR(255) NULL,
  `Transaction Reference Code` VARCHAR(255) NULL,
  `Message` LONGTEXT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerUserWebForm` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Partner User Id` INT NOT NULL,
  `Partner SSO Apps Id` INT NOT NULL,
  `Login Name` VARCHAR(255) NULL,
  `Login Password` LONGTEXT NULL,
  `_Extra1` LONGTEXT NULL,
  `Last Login Date` DATETIME(6) NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `Users` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `First Name` VARCHAR(255) NULL,
  `Last Name` VARCHAR(255) NULL,
  `Security Options` LONGTEXT NULL,
  `Last Updated` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Last Updated By First Name` VARCHAR(255) NULL,
  `Last Updated By Last Name` VARCHAR(255) NULL,
  `Created On` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `User Name` VARCHAR(255) NULL,
  `Password` LONGTEXT NULL,
  `EMail` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- reference data: the portal's dashboard items

CREATE TABLE `DashboardItem` (
  `Id` INT NOT NULL,
  `Name` VARCHAR(255) NULL,
  `Description` LONGTEXT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- reference data: the chart types a dashboard item can be shown as

CREATE TABLE `DashboardChartType` (
  `Id` INT NOT NULL,
  `Name` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `PartnerUserDashboard` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `PartnerUserId` INT NOT NULL,
  `DashboardItemId` INT NOT NULL,
  `DashboardChartTypeId` INT NULL,
  PRIMARY KEY (`Id`),
  KEY `IX_PartnerUserDashboard_PartnerUserId` (`PartnerUserId`),
  CONSTRAINT `FK_PartnerUserDashboard_PartnerUser` FOREIGN KEY (`PartnerUserId`) REFERENCES `PartnerUser` (`Id`) ON DELETE CASCADE,
  CONSTRAINT `FK_PartnerUserDashboard_DashboardItem` FOREIGN KEY (`DashboardItemId`) REFERENCES `DashboardItem` (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `__EFMigrationsHistory` (
  `MigrationId` VARCHAR(255) NOT NULL,
  `ProductVersion` VARCHAR(255) NOT NULL,
  PRIMARY KEY (`MigrationId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- OpenID Connect relying parties of a tenant (008 ClientCustomizeSsoOidcAppDetail, 009 Oidc/*); the secret is kept as hash + salt

CREATE TABLE `OidcClient` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `PartnerId` INT NOT NULL,
  `ClientId` VARCHAR(255) NULL,
  `ClientName` VARCHAR(255) NULL,
  `ClientSecretHash` LONGTEXT NULL,
  `ClientSecretSalt` LONGTEXT NULL,
  `RedirectUris` LONGTEXT NULL,
  `PostLogoutRedirectUris` LONGTEXT NULL,
  `AllowedGrantTypes` LONGTEXT NULL,
  `AllowedScopes` LONGTEXT NULL,
  `RequirePkce` TINYINT(1) NOT NULL DEFAULT 1,
  `RequireConsent` TINYINT(1) NOT NULL DEFAULT 0,
  `Enabled` TINYINT(1) NOT NULL DEFAULT 1,
  `FapiMode` TINYINT(1) NOT NULL DEFAULT 0,
  `OverrideRequestAcr` TINYINT(1) NOT NULL DEFAULT 0,
  `AcrSingleFactor` VARCHAR(255) NULL,
  `AcrMultiFactor` VARCHAR(255) NULL,
  `AccessTokenLifetimeSecs` INT NULL,
  `IdTokenLifetimeSecs` INT NULL,
  `RefreshTokenLifetimeSecs` INT NULL,
  `AbsoluteSessionLifetimeSecs` INT NULL,
  `IpWhitelist` LONGTEXT NULL,
  `BackchannelLogoutUri` LONGTEXT NULL,
  `FrontchannelLogoutUri` LONGTEXT NULL,
  `RequestObjectJwksUri` LONGTEXT NULL,
  `CreatedAt` DATETIME(6) NULL,
  `UpdatedAt` DATETIME(6) NULL,
  PRIMARY KEY (`Id`),
  UNIQUE KEY `UX_OidcClient_PartnerId_ClientId` (`PartnerId`, `ClientId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `OidcAuthorizationCode` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `PartnerId` INT NOT NULL,
  `CodeHash` VARCHAR(255) NULL,
  `ClientId` VARCHAR(255) NULL,
  `RedirectUri` LONGTEXT NULL,
  `Scope` LONGTEXT NULL,
  `State` LONGTEXT NULL,
  `Nonce` LONGTEXT NULL,
  `CodeChallenge` VARCHAR(255) NULL,
  `CodeChallengeMethod` VARCHAR(255) NULL,
  `Subject` VARCHAR(255) NULL,
  `AuthTime` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Acr` VARCHAR(255) NULL,
  `Amr` VARCHAR(255) NULL,
  `SessionId` VARCHAR(255) NULL,
  `RequestedClaims` LONGTEXT NULL,
  `CreatedAt` DATETIME(6) NULL,
  `ExpiresAt` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `ConsumedAt` DATETIME(6) NULL,
  `AccessTokenJti` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`),
  UNIQUE KEY `UX_OidcAuthorizationCode_CodeHash` (`CodeHash`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE `OidcRefreshToken` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `PartnerId` INT NOT NULL,
  `ClientId` VARCHAR(255) NULL,
  `Subject` VARCHAR(255) NULL,
  `Scope` LONGTEXT NULL,
  `TokenHash` VARCHAR(255) NULL,
  `CreatedAt` DATETIME(6) NULL,
  `ExpiresAt` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `ChainStartedAt` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `RotatedAt` DATETIME(6) NULL,
  `RotatedFromId` INT NULL,
  `RevokedAt` DATETIME(6) NULL,
  PRIMARY KEY (`Id`),
  UNIQUE KEY `UX_OidcRefreshToken_TokenHash` (`TokenHash`),
  KEY `IX_OidcRefreshToken_PartnerId_Subject` (`PartnerId`, `Subject`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- deny-list of access tokens by jti (009 OidcToken.aspx.cs names this table)

CREATE TABLE `OidcRevokedAccessTokens` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `PartnerId` INT NOT NULL,
  `ClientId` VARCHAR(255) NULL,
  `Subject` VARCHAR(255) NULL,
  `Jti` VARCHAR(255) NULL,
  `ExpiresAt` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `Reason` VARCHAR(255) NULL,
  `RevokedAt` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  PRIMARY KEY (`Id`),
  UNIQUE KEY `UX_OidcRevokedAccessTokens_Jti` (`Jti`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- a user's consent to a client's scopes (GrantedScopes space-delimited); active = not revoked and not expired

CREATE TABLE `OidcConsentGrant` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `PartnerId` INT NOT NULL,
  `ClientId` VARCHAR(255) NULL,
  `Subject` VARCHAR(255) NULL,
  `GrantedScopes` LONGTEXT NULL,
  `CreatedAt` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `ExpiresAt` DATETIME(6) NULL,
  `RevokedAt` DATETIME(6) NULL,
  PRIMARY KEY (`Id`),
  KEY `IX_OidcConsentGrant_PartnerId_ClientId_Subject` (`PartnerId`, `ClientId`, `Subject`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Microsoft Entra external authentication method settings of a tenant (008 ClientCustomizeSsoEamConfig)

CREATE TABLE `EamConfig` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `PartnerId` INT NOT NULL,
  `Enabled` TINYINT(1) NOT NULL DEFAULT 0,
  `ClientId` VARCHAR(255) NULL,
  `EntraOpenIdConfigurationUrl` LONGTEXT NULL,
  `RedirectUris` LONGTEXT NULL,
  `Acr` VARCHAR(255) NULL,
  `CreatedAt` DATETIME(6) NULL,
  `UpdatedAt` DATETIME(6) NULL,
  PRIMARY KEY (`Id`),
  UNIQUE KEY `UX_EamConfig_PartnerId` (`PartnerId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- e-mail / SMS / voice texts; PartnerId NULL = system default of a TemplateCode and NotificationType

CREATE TABLE `NotificationTemplate` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `PartnerId` INT NULL,
  `TemplateCode` VARCHAR(255) NULL,
  `TemplateName` VARCHAR(255) NULL,
  `NotificationType` INT NOT NULL DEFAULT 0,
  `Subject` LONGTEXT NULL,
  `Body` LONGTEXT NULL,
  `FromName` VARCHAR(255) NULL,
  `FromAddress` VARCHAR(255) NULL,
  `ContentFormat` INT NULL,
  `Priority` INT NULL,
  `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
  `IsDefault` TINYINT(1) NOT NULL DEFAULT 0,
  `IsSystemTemplate` TINYINT(1) NOT NULL DEFAULT 0,
  `Version` INT NOT NULL DEFAULT 1,
  `CreatedByUserId` INT NULL,
  `CreatedDate` DATETIME(6) NULL,
  `ModifiedByUserId` INT NULL,
  `ModifiedDate` DATETIME(6) NULL,
  PRIMARY KEY (`Id`),
  KEY `IX_NotificationTemplate_PartnerId_TemplateCode` (`PartnerId`, `TemplateCode`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- GETDATE() for the T-SQL the code sends (e.g. CAST(GETDATE() AS DATE)): the server's local time, as on SQL Server.
CREATE FUNCTION `GETDATE`() RETURNS DATETIME(6) NOT DETERMINISTIC NO SQL RETURN NOW(6);
