/*
 * Holds a tenant-scoped user account as an Entity Framework Core entity, with static lookups,
 * password checks, role mapping and push-token state. Most lookups filter by PartnerId, and each
 * found user gets a Tenant attached, because Authenticate needs that tenant's settings to decrypt
 * the stored password. A login runs GetByUsernameAndPassword, then GetByUsername, then
 * Authenticate. Authenticate parses the stored and the given values with GetPartnerUserPassword,
 * hashes the given one with HashLoginPasswordB64 and compares the Base64 strings. Roles are kept
 * as one-character AdminPrivilege codes, written by SetRole and read by GetRole and HasRole.
 */
using System;
using DalsaRo.Configuration;
using DalsaRo.Crypto;
using SolvoVex.Context;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using System.Data.SqlTypes;

namespace SolvoVex.Entity
{
    public class PartnerUser
    {
        /// <summary>
        /// GetUserList compares filterType to these values ignoring case. Any filterType other than
        /// the email one searches by LoginName.
        /// </summary>
        public static readonly string FilterTypeEmail = "email";
        public static readonly string FilterTypeUsername = "username";

        /// <summary>
        /// Each role name maps to one AdminPrivilege code in SetRole, GetRole and HasRole: "1" user
        /// manager, "2" helpdesk manager, "3" helpdesk support, "4" aao, "Y" tenant admin, "S"
        /// super admin. Anything else, including "N", reads as ROLE_NONE.
        /// </summary>
        public const string ROLE_USER_MANAGER = "user manager";
        public const string ROLE_HELPDESK_MANAGER = "helpdesk manager";
        public const string ROLE_TENANT_ADMIN = "tenant admin";
        public const string ROLE_SUPER_ADMIN = "super admin";
        public const string ROLE_HELPDESK_SUPPORT = "helpdesk support";
        public const string ROLE_AAO = "aao";
        public const string ROLE_NONE = "none";
        /// <summary>
        /// This is a single comma-joined string of two role names, so HasRole(string) never matches
        /// it as a whole.
        /// </summary>
        public const string ALL_ADMIN_ROLES = "tenant admin, super admin";

        /// <summary>
        /// Caches the result of DisplayName on first read.
        /// </summary>
        private string _displayName;
        /// <summary>
        /// Caches the expiry parsed from Smsemail on first read of PushExpirationDate.
        /// </summary>
        private DateTime? _pushExpirationDate;

        /// <summary>
        /// GetUserList picks a value from where the '%' wildcards sit in the filter.
        /// </summary>
        private enum QueryType
        {
            StartsWith = 0,
            EndsWith = 1,
            Contains = 2
        }

        /// <summary>
        /// Returns false only when the tenant has no settings. Every other failure throws
        /// AuthenticationException, so callers must handle both. The stored value is decrypted with
        /// the tenant's key manager. Both strings must parse to the same format, so a given value
        /// with no recognised prefix only matches a stored plaintext entry. The given text is then
        /// hashed with the stored entry's format and salt, and the two Base64 strings are compared
        /// ordinally.
        /// </summary>
        protected bool Authenticate(IAppSettings appSettings, string passwordToVerify)
        {
            if (this.Tenant.Settings == null)
            {
                return false;
            }

            var keyManager = this.Tenant.Settings.KeyMangement(appSettings);
            var decryptedLoginPassword = keyManager.DecryptVariableStringFromBase64(this.LoginPassword);

            PartnerUserPassword userPassword = GetPartnerUserPassword(decryptedLoginPassword);

            // An account in reset mode is refused before the given password is even parsed.
            if (userPassword.IsPasswordReset)
            {
                throw new AuthenticationException(this, "Password is in reset mode.");
            }

            PartnerUserPassword givenPw = GetPartnerUserPassword(passwordToVerify);

            if (userPassword.PasswordFormat != givenPw.PasswordFormat)
            {
                throw new AuthenticationException(this, "Password format mismatch.");
            }

            // HashLoginPasswordB64 uses the stored entry's salt, so a salted match reproduces the
            // same digest bytes.
            givenPw.PasswordText = HashLoginPasswordB64(userPassword, givenPw.PasswordText);

            if (!userPassword.PasswordText.Equals(givenPw.PasswordText))
            {
                throw new AuthenticationException(this, "Password does not match.");
            }

            return true;
        }

        /// <summary>
        /// Splits a stored or supplied password into its format and text by testing known prefixes
        /// in a fixed order, and the first match wins. Trim runs outside the try, so a null
        /// argument throws instead of falling back. Any exception inside the try falls through to
        /// the final PlainText result, carrying whatever value password held by then.
        /// </summary>
        public static PartnerUserPassword GetPartnerUserPassword(string password)
        {
            password = password.Trim();

            try
            {
                if (PartnerUserPassword.isPasswordFormat(password, PartnerUserPassword.PlainText))
                {
                    // The prefix is stripped for every format except Reset, which keeps the full
                    // string.
                    password = password.Remove(0, PartnerUserPassword.PlainText.Length);

                    return new PartnerUserPassword(password, PartnerUserPassword.PartnerUserPasswordFormat.PlainText);
                }
                else if (PartnerUserPassword.isPasswordFormat(password, PartnerUserPassword.Reset))
                {
                    return new PartnerUserPassword(password, PartnerUserPassword.PartnerUserPasswordFormat.Reset);
                }
                else if (PartnerUserPassword.isPasswordFormat(password, PartnerUserPassword.Ssha256))
                {
                    // The prefix is removed before GetSshaFields decodes Base64. If decoding
                    // throws, the catch below returns the stripped text as PlainText.
                    password = password.Remove(0, PartnerUserPassword.Ssha256.Length);

                    return GetSshaFields(password, PartnerUserPassword.PartnerUserPasswordFormat.Ssha256);

                }
                else if (PartnerUserPassword.isPasswordFormat(password, PartnerUserPassword.Ssha384))
                {
                    password = password.Remove(0, PartnerUserPassword.Ssha384.Length);

                    return GetSshaFields(password, PartnerUserPassword.PartnerUserPasswordFormat.Ssha384);

                }
                else if (PartnerUserPassword.isPasswordFormat(password, PartnerUserPassword.Ssha512))
                {
                    password = password.Remove(0, PartnerUserPassword.Ssha512.Length);

                    return GetSshaFields(password, PartnerUserPassword.PartnerUserPasswordFormat.Ssha512);

                }
                else if (PartnerUserPassword.isPasswordFormat(password, PartnerUserPassword.Sha256))
                {
                    password = password.Remove(0, PartnerUserPassword.Sha256.Length);

                    return new PartnerUserPassword(password, PartnerUserPassword.PartnerUserPasswordFormat.Sha256);
                }
                else if (PartnerUserPassword.isPasswordFormat(password, PartnerUserPassword.Sha384))
                {
                    password = password.Remove(0, PartnerUserPassword.Sha384.Length);

                    return new PartnerUserPassword(password, PartnerUserPassword.PartnerUserPasswordFormat.Sha384);
                }
                else if (PartnerUserPassword.isPasswordFormat(password, PartnerUserPassword.Sha512))
                {
                    password = password.Remove(0, PartnerUserPassword.Sha512.Length);

                    return new PartnerUserPassword(password, PartnerUserPassword.PartnerUserPasswordFormat.Sha512);
                }
                else if (PartnerUserPassword.isPasswordFormat(password, PartnerUserPassword.Md5))
                {
                    password = password.Remove(0, PartnerUserPassword.Md5.Length);

                    return new PartnerUserPassword(password, PartnerUserPassword.PartnerUserPasswordFormat.Md5);
                }
            }
            catch (Exception)
            {
            }

            // Reached when no prefix matches or parsing threw. Untagged input is therefore treated
            // as plaintext.
            return new PartnerUserPassword(password, PartnerUserPassword.PartnerUserPasswordFormat.PlainText);
        }

        /// <summary>
        /// Expects Base64 holding the digest followed by an 8-byte salt. For example, 40 decoded
        /// bytes split into a 32-byte digest and the last 8 bytes as salt, and the digest is
        /// re-encoded as Base64. Input of 8 bytes or fewer comes back unchanged with format NULL
        /// and the salt array left unfilled. Invalid Base64 throws to the caller.
        /// </summary>
        private static PartnerUserPassword GetSshaFields(string password, PartnerUserPassword.PartnerUserPasswordFormat format)
        {
            var salt = new byte[8];

            byte[] pwAndSalt = Convert.FromBase64String(password);

            if (pwAndSalt.Length <= salt.Length)
            {
                return new PartnerUserPassword(password, salt, PartnerUserPassword.PartnerUserPasswordFormat.NULL);
            }

            var passwordbyte = new byte[pwAndSalt.Length - salt.Length];

            Array.Copy(pwAndSalt, 0, passwordbyte, 0, pwAndSalt.Length - salt.Length);
            // The salt is copied from the offset where the digest ends, so it is always the
            // trailing 8 bytes.
            Array.Copy(pwAndSalt, passwordbyte.Length, salt, 0, salt.Length);

            password = Convert.ToBase64String(passwordbyte);

            return new PartnerUserPassword(password, salt, format);
        }

        /// <summary>
        /// Returns the input unchanged for PlainText, Reset, NULL and unknown formats. Hashed
        /// formats return the Base64 of the digest, and salted formats use PasswordHashSalt. Any
        /// exception from hashing is swallowed, and the result is then the empty string set at the
        /// start.
        /// </summary>
        public static string HashLoginPasswordB64(PartnerUserPassword partnerUserPassword, string password)
        {
            var hashedPassword = string.Empty;

            try
            {
                byte[] hashBytes;

                switch (partnerUserPassword.PasswordFormat)
                {
                    case PartnerUserPassword.PartnerUserPasswordFormat.PlainText:
                    case PartnerUserPassword.PartnerUserPasswordFormat.Reset:
                        return password;

                    case PartnerUserPassword.PartnerUserPasswordFormat.Sha256:
                        hashBytes = HashUtil.CreateSHA256Hash(password);
                        break;

                    case PartnerUserPassword.PartnerUserPasswordFormat.Sha384:
                        hashBytes = HashUtil.CreateSha384Hash(password);
                        break;

                    case PartnerUserPassword.PartnerUserPasswordFormat.Sha512:
                        hashBytes = HashUtil.CreateSha512Hash(password);
                        break;

                    case PartnerUserPassword.PartnerUserPasswordFormat.Ssha256:
                        hashBytes = HashUtil.CreateSSHA256Hash(password, partnerUserPassword.PasswordHashSalt);
                        break;

                    case PartnerUserPassword.PartnerUserPasswordFormat.Ssha384:
                        hashBytes = HashUtil.CreateSsha384Hash(password, partnerUserPassword.PasswordHashSalt);
                        break;

                    case PartnerUserPassword.PartnerUserPasswordFormat.Ssha512:
                        hashBytes = HashUtil.CreateSsha512Hash(password, partnerUserPassword.PasswordHashSalt);
                        break;

                    case PartnerUserPassword.PartnerUserPasswordFormat.Md5:
                        hashBytes = HashUtil.CreateMd5Hash(password);
                        break;

                    case PartnerUserPassword.PartnerUserPasswordFormat.NULL:
                        return password;

                    default:
                        return password;
                }

                hashedPassword = Convert.ToBase64String(hashBytes);
            }
            catch (Exception)
            {
            }

            return hashedPassword;
        }

        /// <summary>
        /// The role name is matched ignoring case, but the AdminPrivilege code must match exactly.
        /// For example, "Helpdesk Manager" with code "2" returns true. A null role throws.
        /// AdminPrivilege is only read once the role name has matched, so a null code throws only
        /// in that case. Super admin is checked through the "S" code, not SuperAdminPrivilege.
        /// </summary>
        public bool HasRole(string role)
        {
            if ((role.Equals(ROLE_USER_MANAGER, StringComparison.OrdinalIgnoreCase) && this.AdminPrivilege.Equals("1")) ||
                (role.Equals(ROLE_TENANT_ADMIN, StringComparison.OrdinalIgnoreCase) && this.AdminPrivilege.Equals("Y")) ||
                (role.Equals(ROLE_HELPDESK_MANAGER, StringComparison.OrdinalIgnoreCase) && this.AdminPrivilege.Equals("2")) ||
                (role.Equals(ROLE_HELPDESK_SUPPORT, StringComparison.OrdinalIgnoreCase) && this.AdminPrivilege.Equals("3")) ||
                (role.Equals(ROLE_AAO, StringComparison.OrdinalIgnoreCase) && this.AdminPrivilege.Equals("4")) ||
                (role.Equals(ROLE_SUPER_ADMIN, StringComparison.OrdinalIgnoreCase) && this.AdminPrivilege.Equals("S")))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True as soon as any listed role matches. An empty array returns false.
        /// </summary>
        public bool HasRole(string[] roles)
        {
            foreach (var role in roles)
            {
                if (HasRole(role))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null on success or an error message on refusal. Both privilege fields are set to
        /// "N" first, so a refused super-admin request also leaves the user with no role. Unlike
        /// HasRole, role names here must match exactly, including case, and unknown or blank names
        /// give "N". authenticatedUser is only dereferenced for the super-admin case.
        /// </summary>
        public string SetRole(string roles, PartnerUser authenticatedUser)
        {
            this.AdminPrivilege = "N";
            this.SuperAdminPrivilege = "N";

            
            if (!String.IsNullOrWhiteSpace(roles))
            {
                if (roles.Equals(PartnerUser.ROLE_TENANT_ADMIN))
                {
                    this.AdminPrivilege = "Y";
                }
                else if (roles.Equals(PartnerUser.ROLE_USER_MANAGER))
                {
                    this.AdminPrivilege = "1";
                }
                else if (roles.Equals(PartnerUser.ROLE_HELPDESK_MANAGER))
                {
                    this.AdminPrivilege = "2";
                }
                else if (roles.Equals(PartnerUser.ROLE_HELPDESK_SUPPORT))
                {
                    this.AdminPrivilege = "3";
                }
                else if (roles.Equals(PartnerUser.ROLE_AAO))
                {
                    this.AdminPrivilege = "4";
                }
                else if (roles.Equals(PartnerUser.ROLE_SUPER_ADMIN))
                {
                    // Only a caller whose own code is "S" can grant super admin. That grant also
                    // sets SuperAdminPrivilege to "Y".
                    if (authenticatedUser.HasRole(PartnerUser.ROLE_SUPER_ADMIN))
                    {
                        this.AdminPrivilege = "S";
                        this.SuperAdminPrivilege = "Y";
                    }
                    else
                    {
                        return "Insufficient privileges to create a user with the 'super admin' role";
                    }
                }
                else
                {
                    this.AdminPrivilege = "N";
                }
            }

            return null;
        }

        /// <summary>
        /// Inverse of SetRole's mapping. A null, "N" or unknown code gives ROLE_NONE.
        /// </summary>
        public string GetRole()
        {
            string role = ROLE_NONE;

            switch (this.AdminPrivilege)
            {
                case "S":
                    role = ROLE_SUPER_ADMIN;
                    break;
                case "Y":
                    role = ROLE_TENANT_ADMIN;
                    break;
                case "1":
                    role = ROLE_USER_MANAGER;
                    break;
                case "2":
                    role = ROLE_HELPDESK_MANAGER;
                    break;
                case "3":
                    role = ROLE_HELPDESK_SUPPORT;
                    break;
                case "4":
                    role = ROLE_AAO;
                    break;
                default:
                    role = ROLE_NONE;
                    break;
            }

            return role;
        }

        /// <summary>
        /// Set by the OAuth-token lookups to the session that matched the token. It is not stored
        /// with the row.
        /// </summary>
        [NotMapped]
        public PartnerUserSsoactivation Session { get; set; }

        /// <summary>
        /// Filled in by the lookup methods and required by Authenticate.
        /// GetPartnerUserByRecoveryPassword and GetUserList leave it unset.
        /// </summary>
        [NotMapped]
        public Partner Tenant { get; set; }

        /// <summary>
        /// Built once from FirstName and LastName and cached, so later name changes on the same
        /// instance are not reflected. If both names are null the result is a single space.
        /// </summary>
        [NotMapped]
        public string DisplayName
        {
            get { return _displayName ?? (_displayName = FirstName + " " + LastName); }
        }

        /// <summary>
        /// Filled by GetUserList with the devices assigned to this user in the same tenant.
        /// </summary>
        [NotMapped]
        public List<Device> TokenList { get; set; }

        /// <summary>
        /// Static, so one value is shared by every instance and every caller.
        /// </summary>
        public static string ErrorMessage { get; set; }

        public bool IsDisabled()
        {
            return DisabledDate.HasValue;
        }

        /// <summary>
        /// Disabled accounts are excluded, so a disabled user's id yields null.
        /// </summary>
        public static PartnerUser GetById(SolvoVexContext db, int partnerUserId)
        {
            PartnerUser partnerUser = db.PartnerUser.FirstOrDefault(partnerUser => partnerUser.Id == partnerUserId && partnerUser.DisabledDate == null);

            if (partnerUser != null)
            {
                partnerUser.Tenant = Partner.GetById(db, partnerUser.PartnerId);
            }

            return partnerUser;
        }

        /// <summary>
        /// Exact login-name match only. SSO-name and email fallbacks are turned off.
        /// </summary>
        public static PartnerUser GetByUsername(SolvoVexContext db, Partner tenant, string username, bool checkIfDisabled = false)
        {
            return GetByUsername(db, tenant.Id, username, false, false, checkIfDisabled);
        }

        /// <summary>
        /// The username argument is compared against Email. Null or empty input returns null
        /// without querying.
        /// </summary>
        public static PartnerUser GetByEmail(SolvoVexContext db, int partnerId, string username, bool checkIfDisabled = false)
        {
            if (String.IsNullOrEmpty(username))
            {
                return null;
            }

            var query = db.PartnerUser.Where(partnerUser => partnerUser.PartnerId == partnerId && partnerUser.Email == username);

            if (checkIfDisabled)
            {
                query = query.Where(partnerUser => partnerUser.DisabledDate == null);
            }

            PartnerUser partnerUser = query.FirstOrDefault();

            if (partnerUser != null)
            {
                partnerUser.Tenant = Partner.GetById(db, partnerUser.PartnerId);
            }

            return partnerUser;
        }

        /// <summary>
        /// The value is tried as an OAuth token first. A matching session logs the user in without
        /// checking password. A session from another tenant throws instead of falling back to a
        /// name lookup. With no session, the value is treated as a username, and the server
        /// settings decide whether SSO names and emails are accepted. Disabled accounts are always
        /// excluded.
        /// </summary>
        public static PartnerUser GetByUsernameOrOAuthTokenAndPassword(SolvoVexContext db, IAppSettings config, Partner tenant, string usernameOrToken, string password)
        {
            PartnerUserSsoactivation session = PartnerUserSsoactivation.GetByOAuthToken(db, usernameOrToken);

            if (session != null)
            {
                if (session.PartnerId == tenant.Id)
                {
                    var sessionUser = GetById(db, session.PartnerUserId);
                    if (sessionUser == null)
                    {
                        // GetById skips disabled users, so a valid session for a disabled account
                        // ends here.
                        throw new AuthenticationException(usernameOrToken, "Not found.");
                    }
                    sessionUser.Session = session;
                    return sessionUser;
                }

                throw new AuthenticationException(usernameOrToken, "The session does not match the specified tenant ID.");
            }

            return GetByUsernameAndPassword(db, config, tenant.Id, usernameOrToken, password, config.Server.AllowLoginSsoName, config.Server.AllowEmailAsAccountAlias, true);
        }

        /// <summary>
        /// Returns null when the tenant id does not exist.
        /// </summary>
        public static PartnerUser GetByUsernameOrOAuthToken(SolvoVexContext db, int partnerId, string usernameOrToken)
        {
            var tenant = Partner.GetById(db, partnerId);
            if (tenant == null)
            {
                return null;
            }
            else
            {
                return GetByUsernameOrOAuthToken(db, tenant, usernameOrToken);
            }
        }

        /// <summary>
        /// Unlike the password variant, this never throws. A session from another tenant, or a
        /// missing or disabled user, gives null. The passed tenant object replaces whatever Tenant
        /// the lookup attached.
        /// </summary>
        public static PartnerUser GetByUsernameOrOAuthToken(SolvoVexContext db, Partner tenant, string usernameOrToken)
        {
            PartnerUserSsoactivation session = PartnerUserSsoactivation.GetByOAuthToken(db, usernameOrToken);

            PartnerUser user;

            if (session != null)
            {
                user = session.PartnerId == tenant.Id ? GetById(db, session.PartnerUserId) : null;
                if (user != null)
                {
                    user.Session = session;
                }
            }
            else
            {
                user = GetByUsername(db, tenant, usernameOrToken, true);
            }

            if (user != null)
            {
                user.Tenant = tenant;
            }

            return user;
        }

        /// <summary>
        /// Matches only enabled users of the given tenant. The overload below searches all tenants.
        /// </summary>
        public static PartnerUser GetByPushToken(SolvoVexContext db, Partner tenant, string pushToken)
        {
            PartnerUser partnerUser = db.PartnerUser.FirstOrDefault(partnerUser => partnerUser.PartnerId == tenant.Id && partnerUser.PushToken == pushToken && partnerUser.DisabledDate == null);

            if (partnerUser != null)
            {
                partnerUser.Tenant = Partner.GetById(db, partnerUser.PartnerId);
            }

            return partnerUser;
        }

        public static PartnerUser GetByPushToken(SolvoVexContext db, string pushToken)
        {
            PartnerUser partnerUser = db.PartnerUser.FirstOrDefault(partnerUser => partnerUser.PushToken == pushToken && partnerUser.DisabledDate == null);

            if (partnerUser != null)
            {
                partnerUser.Tenant = Partner.GetById(db, partnerUser.PartnerId);
            }

            return partnerUser;
        }

        /// <summary>
        /// Throws for blank credentials and for an unknown user, and passes on exceptions from
        /// Authenticate. Null is returned only when the tenant has no settings.
        /// </summary>
        public static PartnerUser GetByUsernameAndPassword(SolvoVexContext db, IAppSettings config, int partnerId, string username, string password, bool isAllowLoginSSoName = false, bool isAllowEmailAsAccountAlias = false, bool checkIfDisabled = false)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                throw new AuthenticationException(username, "No user credentials provided.");
            }

            PartnerUser user = GetByUsername(db, partnerId, username, isAllowLoginSSoName, isAllowEmailAsAccountAlias, checkIfDisabled);

            if (user == null)
            {
                throw new AuthenticationException(username, "Not found.");
            }

            if (!user.Authenticate(config, password))
            {
                return null;
            }

            return user;
        }

        /// <summary>
        /// Tries the exact LoginName first, then the SSO name, then Email, and each fallback runs
        /// only when the earlier steps found nothing and its flag is set. checkIfDisabled only
        /// affects the first step, because both fallbacks always exclude disabled accounts. Tenant
        /// is loaded for whichever user is found.
        /// </summary>
        public static PartnerUser GetByUsername(SolvoVexContext db, int partnerId, string username, bool isAllowLoginSSoName = false, bool isAllowEmailAsAccountAlias = false, bool checkIfDisabled = false)
        {
            var query = db.PartnerUser.Where(partnerUser => partnerUser.PartnerId == partnerId && partnerUser.LoginName == username);

            if (checkIfDisabled)
            {
                query = query.Where(partnerUser => partnerUser.DisabledDate == null);
            }

            PartnerUser user = query.FirstOrDefault();

            if (user == null)
            {
                if (isAllowLoginSSoName)
                {
                    user = PartnerUserSsoactivation.FindAccountBySsoName(db, partnerId, username, true);
                }
            }

            if (user == null)
            {
                if (isAllowEmailAsAccountAlias)
                {
                    user = PartnerUser.GetByEmail(db, partnerId, username, true);
                }
            }

            if (user != null)
            {
                user.Tenant = Partner.GetById(db, user.PartnerId);
            }

            return user;
        }

        /// <summary>
        /// A lone "%" returns every user of the tenant, unordered. A filter with any other '%'
        /// becomes a prefix, suffix or substring match ordered by the searched column. Without '%'
        /// the filter must match exactly. A null queryFilter throws, and so does a null filterType
        /// outside the "%" case. Disabled users are included.
        /// </summary>
        public static List<PartnerUser> GetUserList(SolvoVexContext db, int partnerId, string queryFilter, string filterType)
        {
            List<PartnerUser> retVal;

            if (queryFilter == "%")
            {
                retVal = db.PartnerUser.Where(m => m.PartnerId == partnerId).ToList();
            }
            else if (queryFilter.Contains('%'))
            {
                queryFilter = queryFilter.Trim();
                // Leading and trailing '%' gives Contains, leading only gives EndsWith, and
                // anything else gives StartsWith. For example, "%smith" gives EndsWith "smith",
                // and "a%b" gives StartsWith "ab".
                var queryType = queryFilter.StartsWith('%') && queryFilter.EndsWith('%') ? QueryType.Contains : queryFilter.StartsWith('%') ? QueryType.EndsWith : QueryType.StartsWith;
                // Every '%' is removed, including inner ones, so they never act as wildcards in
                // the middle.
                queryFilter = queryFilter.Replace("%", "").Trim();

                if (filterType.Equals(PartnerUser.FilterTypeEmail, StringComparison.OrdinalIgnoreCase))
                {
                    // The switch yields an expression for Where, so the chosen comparison runs in
                    // the query rather than in memory.
                    retVal = db.PartnerUser.Where(queryType switch
                    {
                        QueryType.StartsWith => m => m.PartnerId == partnerId && m.Email.StartsWith(queryFilter),
                        QueryType.EndsWith => m => m.PartnerId == partnerId && m.Email.EndsWith(queryFilter),
                        QueryType.Contains => m => m.PartnerId == partnerId && m.Email.Contains(queryFilter),
                        _ => throw new ArgumentOutOfRangeException(nameof(queryType))
                    }).OrderBy(m => m.Email).ToList();
                }
                else
                {
                    retVal = db.PartnerUser.Where(queryType switch
                    {
                        QueryType.StartsWith => m => m.PartnerId == partnerId && m.LoginName.StartsWith(queryFilter),
                        QueryType.EndsWith => m => m.PartnerId == partnerId && m.LoginName.EndsWith(queryFilter),
                        QueryType.Contains => m => m.PartnerId == partnerId && m.LoginName.Contains(queryFilter),
                        _ => throw new ArgumentOutOfRangeException(nameof(queryType)),
                    }).OrderBy(m => m.LoginName).ToList();
                }
            }
            else
            {
                retVal = (filterType.Equals(PartnerUser.FilterTypeEmail, StringComparison.OrdinalIgnoreCase)) 
                    ? db.PartnerUser.Where(m => m.PartnerId == partnerId && m.Email == queryFilter).ToList() 
                    : db.PartnerUser.Where(m => m.PartnerId == partnerId && m.LoginName == queryFilter).ToList();
            }

            // One device query runs per returned user.
            foreach (var partnerUser in retVal)
            {
                var tokenList = db.Device.Where(m => m.PartnerId == partnerId && m.AssignedPartnerUserId == partnerUser.Id).ToList();
                partnerUser.TokenList = tokenList;
            }

            return retVal;
        }

        /// <summary>
        /// Disabled accounts count too, so a disabled login name is still reported as taken.
        /// </summary>
        public static bool UsernameExists(SolvoVexContext db, int partnerId, string userName)
        {
            return db.PartnerUser.Any(partnerUser => partnerUser.PartnerId == partnerId && partnerUser.LoginName == userName);
        }

        /// <summary>
        /// A partnerId of -1 counts all tenants. A null SqlDateTime leaves that side of the range
        /// open, and both bounds are inclusive. When a bound is applied, a row with no CreatedDate
        /// does not satisfy it.
        /// </summary>
        public static int CountPartnerUsersEnabled(SolvoVexContext db, int partnerId, SqlDateTime startDate, SqlDateTime endDate)
        {
            var query = db.PartnerUser.Where(partnerUser => partnerUser.DisabledDate == null);

            if (partnerId != -1)
            {
                query = query.Where(partnerUser => partnerUser.PartnerId == partnerId);
            }

            if (!startDate.IsNull)
            {
                query = query.Where(partnerUser => partnerUser.CreatedDate >= (DateTime?)startDate);
            }

            if (!endDate.IsNull)
            {
                query = query.Where(partnerUser => partnerUser.CreatedDate <= (DateTime?)endDate);
            }

            return query.Count();
        }

        /// <summary>
        /// A partnerId of -1 searches all tenants. Expiry and disabled state are not checked, and
        /// Tenant is not loaded.
        /// </summary>
        public static PartnerUser GetPartnerUserByRecoveryPassword(SolvoVexContext db, int partnerId, string passwordRecoveryToken)
        {
            var query = db.PartnerUser.Where(partnerUser => partnerUser.PasswordRecoveryToken == passwordRecoveryToken);

            if (partnerId != -1)
            {
                query = query.Where(partnerUser => partnerUser.PartnerId == partnerId);
            }

            return query.FirstOrDefault();
        }

        /// <summary>
        /// Smsemail is read as a 64-bit value in DateTime.ToBinary form. A null Smsemail converts
        /// to 0, which gives DateTime.MinValue. Text that does not parse falls back to the time of
        /// first read. The result is cached, so later changes to Smsemail on this instance are not
        /// seen.
        /// </summary>
        [NotMapped]
        public DateTime? PushExpirationDate
        {
            get
            {
                if (!_pushExpirationDate.HasValue)
                {
                    try
                    {
                        _pushExpirationDate = DateTime.FromBinary(Convert.ToInt64(Smsemail));
                    }
                    catch
                    {
                        _pushExpirationDate = DateTime.Now;
                    }
                }

                return _pushExpirationDate;
            }
        }

        /// <summary>
        /// Expired once the current time reaches the cached expiry. A value that fell back to the
        /// time of first read therefore counts as expired on later reads.
        /// </summary>
        [NotMapped]
        public bool IsPushTokenExpired
        {
            get
            {
                var now = DateTime.Now;
                var expirationDate = this.PushExpirationDate;
                if (expirationDate == null)
                {
                    return false;
                }

                return (now >= expirationDate);
            }
        }

        /// <summary>
        /// Clears all push-related columns, Smsemail and Salt included. With a context, the entity
        /// is attached, marked fully modified and saved at once, so every column is written, not
        /// just these. Without one, the changes stay in memory.
        /// </summary>
        public void ResetPushInfo(SolvoVexContext db = null)
        {
            this.Smsemail = null;
            this.Salt = null;
            this.PushToken = null;
            this.PushTokenType = null;
            this.PushChallenge = null;

            if (db != null)
            {
                db.PartnerUser.Attach(this);
                db.Entry(this).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string LoginName { get; set; }
        public string LoginPassword { get; set; }
        public DateTime? DisabledDate { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string CellPhone { get; set; }
        public string AdminPrivilege { get; set; }
        public string SuperAdminPrivilege { get; set; }
        public DateTime? LastLoginDate { get; set; }
        public DateTime? CreatedDate { get; set; }
        public int? GroupId { get; set; }
        public string TimeZone { get; set; }
        public int? TimeZoneOffset { get; set; }
        /// <summary>
        /// PushExpirationDate and ResetPushInfo use this column for the push expiry, as a binary
        /// DateTime number stored as text.
        /// </summary>
        public string Smsemail { get; set; }
        public short? UseSmsEmail { get; set; }
        public string Iv { get; set; }
        public string Salt { get; set; }
        public DateTime? PasswordExpirationDate { get; set; }
        public string PasswordRecoveryToken { get; set; }
        public DateTime? PasswordRecoveryTokenExpirationDate { get; set; }
        public string PushToken { get; set; }
        public string PushTokenType { get; set; }
        public short BypassMfa { get; set; }
        public short Vip { get; set; }
        public string PushChallenge { get; set; }

        /// <summary>
        /// These collections start as empty sets, so a newly constructed user never has them null.
        /// </summary>
        public virtual ICollection<PartnerUserDashboard> PartnerUserDashboard { get; set; } = new HashSet<PartnerUserDashboard>();
        public virtual ICollection<PartnerUserEmail> PartnerUserEmail { get; set; } = new HashSet<PartnerUserEmail>();
        public virtual ICollection<PartnerUserLicenseAcknowledgment> PartnerUserLicenseAcknowledgment { get; set; } = new HashSet<PartnerUserLicenseAcknowledgment>();
    }

}
