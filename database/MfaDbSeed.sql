-- MfaDbSeed: what a fresh install needs before anyone can sign in; loaded by tools/db.sh after MfaDb.sql.
--
-- * The system tenant: Partner 1 with its PartnerSettings and PartnerSSOSettings. Its AuthServer login
--   ([Auth Server Login Name] 'system', the API login the portal's own calls and tenant enrolment use) gets a
--   random password, and the tenant a random [Master Seed] (token creation needs one), both made at load time.
--   The settings are the code's defaults (003 PartnerSettings.GetDefault), with [Password Expiration Days] set.
-- * One super admin, login "admin" in tenant 1, initial password "ChangeMe1" (what the first admin types).
--   Password format (the one 003's PartnerUser.Authenticate / AdminUserService and 008's ChangePassword agree
--   on): [PartnerUser].[Login Password] holds the password text as the tenant's key-management provider writes
--   it. The system tenant's EncyptionType is 0 (None), so the text is stored as typed, without a format prefix
--   (003 reads an unprefixed value as PlainText). No separate hash/salt column is used ([Salt]/[IV] stay NULL).
--   It must be changed at first login: the tenant has [Password Expiration Days] and the admin's
--   [Password Expiration Date] is NULL, so 008 default.aspx (and 009's SSO login) send the user to
--   changepassword.aspx before anything else.
-- * Reference data the code reads as given: AuthenticationMethod (003 SolvoVex.Constant.AuthenticationMethod),
--   ApiPermission (SyleLioClassLib's ApiPermissionsEnum), DashboardItem and DashboardChartType (the portal's
--   dashboard). ApiEndpoint stays empty: no code maps 003 endpoints to permissions (PartnerApi.IsApiKeyValidForEndpoint
--   has no callers).
-- * The system notification templates (NotificationTemplate with PartnerId NULL): the e-mail, SMS and voice texts
--   every tenant uses until it saves its own (clientcustomize.aspx, clienteditnotificationtemplate.aspx).
-- No API key (PartnerApi row) is seeded: a tenant admin adds one in the portal (ClientDetailKeys.aspx).

SET NAMES utf8mb4;

INSERT INTO `Partner` (`Id`, `Partner Name`, `Master Seed`, `Last Updated`, `Last Updated By First Name`,
    `Last Updated By Last Name`, `Auth Server Login Name`, `Auth Server Login Password`,
    `Printed Serial Number Prefix`, `Domain Name`)
VALUES (1, 'System', SHA1(CONCAT(UUID(), RAND())), NOW(6), 'System', 'Administrator',
    'system', SHA2(CONCAT(UUID(), RAND(), NOW(6)), 256), 'SYS', 'system');

INSERT INTO `PartnerSettings` (`Partner Id`, `Max User Failed Logins`, `Max Users`, `Max Devices`, `Expiration Date`,
    `TimeZone`, `SMSOTPLifeTimeSeconds`, `EmailOTPLifeTimeSeconds`, `TempOTPLifeTimeSeconds`, `EncyptionType`,
    `EventSpoolerOption`, `EventSpoolerError`, `EventSpoolerActionRequired`, `EventSpoolerInfo`,
    `EventSpoolerWarning`, `EventSpoolerSuccess`, `DirectoryAuthType`, `Password Expiration Days`)
VALUES (1, 10, 20, 20, DATE_ADD(NOW(6), INTERVAL 3 MONTH),
    'Eastern Standard Time', 300, 300, 300, 0,
    0, '0', '0', '0',
    '0', '0', 0, 90);

INSERT INTO `PartnerSSOSettings` (`Partner Id`, `Allow Single Factor`, `Allow SSO`, `Allow Change Password`,
    `C2F Auth Engine`, `C1F Auth Engine`)
VALUES (1, 0, 1, 1, 0, 0);

INSERT INTO `PartnerUser` (`Id`, `Partner Id`, `Login Name`, `Login Password`, `First Name`, `Last Name`,
    `Admin Privilege`, `Super Admin Privilege`, `Created Date`, `Password Expiration Date`, `Bypass MFA`, `VIP`)
VALUES (1, 1, 'admin', 'ChangeMe1', 'System', 'Administrator',
    'S', 'Y', NOW(6), NULL, 0, 0);

-- the SSO name the admin signs in with at the SSO site, as 003's AdminUserService gives every new user
INSERT INTO `PartnerUserSSOActivation` (`Partner Id`, `Partner User Id`, `SSO Name`, `Unique Id`)
VALUES (1, 1, 'admin', CONCAT_WS('-', CONCAT(UPPER(LEFT(MD5(UUID()), 4)), FLOOR(RAND() * 10)),
    CONCAT(UPPER(LEFT(MD5(UUID()), 4)), FLOOR(RAND() * 10)), CONCAT(UPPER(LEFT(MD5(UUID()), 4)), FLOOR(RAND() * 10))));

INSERT INTO `AuthenticationMethod` (`Id`, `Name`) VALUES
    (0, 'None'), (1, 'Push'), (2, 'SMS OTP'), (3, 'Temporary OTP'), (4, 'OTP'), (5, 'Bypass MFA'),
    (6, 'FIDO U2F'), (7, 'FIDO UAF'), (8, 'FIDO2 second factor'), (9, 'Username and password'),
    (10, 'Passwordless FIDO2'), (11, 'Passwordless push');

INSERT INTO `DashboardChartType` (`Id`, `Name`) VALUES
    (1, 'Grid'), (2, 'Bar'), (3, 'Pie'), (4, 'Bar and pie'), (5, 'Stacked column');

INSERT INTO `DashboardItem` (`Id`, `Name`, `Description`) VALUES
    (1, 'Authentications', 'Authentications by result over the last days'),
    (2, 'System alerts', 'Warnings and errors from the audit log'),
    (3, 'Tokens', 'Tokens by type and status'),
    (4, 'Users', 'Users by status'),
    (5, 'Authentications by day', 'Authentications per day over a date range'),
    (6, 'Authentications by week', 'Authentications per week over a date range'),
    (7, 'Authentications by month', 'Authentications per month over a date range'),
    (8, 'Authentications by API key and IP', 'Authentications per API key and client address');

-- the API permissions an API key can be granted: Id = the flag of SyleLioClassLib.Enums.ApiPermissionsEnum that
-- [PartnerApi].[Access Rights] lists (';'-separated)
INSERT INTO `ApiPermission` (`Id`, `Name`) VALUES
    (1, 'Authenticate'), (2, 'GetUserStatus'), (4, 'CreateUser'), (8, 'UpdateUser'), (16, 'ActivateDevice'),
    (32, 'SendReSyncDevice'), (64, 'AssignDevice'), (128, 'DeleteDevice'), (256, 'FindDevice'),
    (512, 'DeviceStatusOTPUpdate'), (1024, 'ModifyUserTokens'), (2048, 'PartnerQRDeviceProvision'),
    (4096, 'SendOneTimePassword'), (8192, 'SendOneTimePasswordSms'), (16384, 'EmailOnly'),
    (32768, 'CallOnly'), (65536, 'SendOneTimePasswordPush'), (131072, 'TransactionProcessing'),
    (262144, 'AuthorizeResponse'), (524288, 'OTP_PIN'), (1048576, 'ChangeUserPasswordApi'),
    (2097152, 'SESSION_TOKEN'), (4194304, 'DirectorySync'), (8388608, 'EventLogSynchronization'),
    (16777216, 'AdminSettings'), (33554432, 'SecurityProviderApi'), (67108864, 'UserDataApi'),
    (134217728, 'FidoDataApi'), (268435456, 'ValidateAppU2F'), (536870912, 'EnrollAppFido2'),
    (1073741824, 'RestApiUsage');

-- the system notification templates; TemplateCode = a name of SyleLioClassLib.Enums.NotificationTemplateEnum,
-- NotificationType = NotificationTransportEnum (0 SMS, 1 e-mail, 2 voice), ContentFormat 0 text / 1 HTML;
-- placeholders are written {{name}} (SyleLioClassLib's NotificationPlaceholders lists them)
INSERT INTO `NotificationTemplate` (`PartnerId`, `TemplateCode`, `TemplateName`, `NotificationType`, `Subject`, `Body`,
    `FromName`, `FromAddress`, `ContentFormat`, `Priority`, `IsActive`, `IsDefault`, `IsSystemTemplate`, `Version`, `CreatedDate`) VALUES
    (NULL, 'OtpDelivery', 'Send OTP Email', 1, 'Your one-time passcode',
     'Hello {{user.firstName}},\n\nyour one-time passcode is {{otp}}. It is valid for {{otpExpiration}} minutes.\n\n{{tenant.name}}',
     'SyleLio ID', 'mfa@localhost', 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'UserEnrollment', 'User Enrollment Email', 1, 'Your {{tenant.name}} account',
     'Hello {{user.firstName}},\n\nan account was made for you: user name {{user.loginName}}.\nSign in at {{loginUrl}}.\n\n{{tenant.name}}',
     'SyleLio ID', 'mfa@localhost', 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'PasswordReset', 'Password Reset Email', 1, 'Reset your password',
     'Hello {{user.firstName}},\n\nopen this link to choose a new password: {{resetUrl}}\n\n{{tenant.name}}',
     'SyleLio ID', 'mfa@localhost', 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'DeviceActivation', 'Device Activation Email', 1, 'Activate your token',
     'Hello {{user.firstName}},\n\nactivate your token {{token.serialNumber}} at {{activateTokenLink}} with the code {{tokenKey}}.\n\n{{tenant.name}}',
     'SyleLio ID', 'mfa@localhost', 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'PasswordChanged', 'Password Changed Email', 1, 'Your password was changed',
     'Hello {{user.firstName}},\n\nthe password of {{user.loginName}} was changed on {{currentDate}} at {{currentTime}}.\nIf you did not change it, contact your administrator.\n\n{{tenant.name}}',
     'SyleLio ID', 'mfa@localhost', 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'AccountLocked', 'Account Locked Email', 1, 'Your account is locked',
     'Hello {{user.firstName}},\n\nyour account {{user.loginName}} was locked on {{lockDate}} after {{failedAttempts}} failed sign-ins.\nContact {{supportEmail}} to unlock it.\n\n{{tenant.name}}',
     'SyleLio ID', 'mfa@localhost', 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'AccountUnlocked', 'Account Unlocked Email', 1, 'Your account is unlocked',
     'Hello {{user.firstName}},\n\nyour account {{user.loginName}} is unlocked. You can sign in again at {{loginUrl}}.\n\n{{tenant.name}}',
     'SyleLio ID', 'mfa@localhost', 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'LoginInformation', 'Login Information Email', 1, 'Your sign-in information',
     'Hello {{user.firstName}},\n\nuser name: {{user.loginName}}\nsign in at {{loginUrl}}\n\n{{tenant.name}}',
     'SyleLio ID', 'mfa@localhost', 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'TenantWelcomeLetter', 'Tenant Welcome Letter', 1, 'Welcome to SyleLio ID, {{tenant.name}}',
     'Hello {{user.fullName}},\n\nyour tenant {{tenant.name}} (domain {{tenant.domain}}) is ready.\nAdministrator: {{user.loginName}}\nPassword: {{password}}\nSign in at {{loginUrl}}\nActivate your device: {{activateDeviceUrl}}',
     'SyleLio ID', 'mfa@localhost', 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'AdminUserResetPasswordNotice', 'Sign-in Request Email', 1, 'Sign in to {{tenant.name}}',
     'Hello {{user.firstName}},\n\nan administrator asks you to sign in as {{user.loginName}} at {{loginUrl}} and set your password.\n\n{{tenant.name}}',
     'SyleLio ID', 'mfa@localhost', 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'TempPwd', 'Password Email', 1, 'Your {{tenant.name}} password',
     'Hello {{user.firstName}},\n\nyou asked for your password: {{password}}\n\n{{tenant.name}}',
     'SyleLio ID', 'mfa@localhost', 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'OtpDeliveryViaSms', 'Send OTP via SMS', 0, NULL, 'Your {{tenant.name}} passcode is {{otp}}', NULL, NULL, 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'YesNoPush', 'Push Yes/No Question SMS', 0, NULL, '{{appName}}: approve the sign-in of {{user.loginName}}? Reply Y or N', NULL, NULL, 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'DeviceActivationSms', 'Device Activation SMS', 0, NULL, 'Activate your {{tenant.name}} token: {{activateMobileTokenLink}}', NULL, NULL, 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'OtpDeliveryViaIvr', 'IVR OTP Delivery', 2, NULL, 'Hello {{user.firstName}}. Your passcode is {{otp}}. Goodbye!', NULL, NULL, 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'IvrAuthenticationSuccess', 'IVR Authentication Success', 2, NULL, 'Thank you {{user.firstName}}. Your request has been approved. Goodbye!', NULL, NULL, 0, 0, 1, 1, 1, 1, NOW(6)),
    (NULL, 'IvrAuthenticationFailure', 'IVR Authentication Failure', 2, NULL, 'Your request has been denied. If you did not start it, call {{supportPhone}}. Goodbye!', NULL, NULL, 0, 0, 1, 1, 1, 1, NOW(6));
