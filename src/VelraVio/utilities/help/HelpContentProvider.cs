/*
 * Builds the FAQ panel catalog, a dictionary from context key to HelpContent, and picks one entry
 * for the current page. Resolve calls BuildAll on every request, so each lookup rebuilds every
 * entry and reads every message again through Msg; nothing is cached between calls. BuildAll fills
 * the shared keys first and adds the client-management entries only for the SuperAdmin role. It
 * then appends one header-links line to each entry's body, using the map from
 * DetailHeaderActionKeys. Because that append mutates the HelpContent objects, it runs last, after
 * every body has been assembled, glossaries included.
 */
using System.Collections.Generic;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;

namespace VelraVio.utilities.help
{
    /// <summary>
    /// Source of truth for FAQ panel copy. Strings are system help messages
    /// (keys <code>HELP_HOME_TITLE</code>, <code>HELP_USERS_BODY</code>, etc.)
    /// read through <c>SyleLioMessageUtility.GetSystemHelpMessage()</c>.
    /// No resx lookup here.
    ///
    /// <para>Primary key is a context key supplied by the calling page;
    /// unknown keys return null.</para>
    /// </summary>
    public static class HelpContentProvider
    {
        /// <summary>
        /// Every title, body, glossary and header-links string in this class is read through this
        /// one wrapper, keyed by the message name.
        /// </summary>
        private static string Msg(string key) => SyleLioMessageUtility.GetSystemHelpMessage(key);

        /// <summary>
        /// Resolves help for the current page. Priority: pageKey ->
        /// submenuKey -> tabKey -> null. Super-admin-only entries are only
        /// present when the role is super admin.
        /// </summary>
        public static HelpContent Resolve(
            string pageKey,
            string submenuKey,
            string tabKey,
            AdminRoleEnum role,
            SyleLioClassLib.Database.TablePartnerSettings partnerSettings,
            bool hostedInstall)
        {
            // The whole catalog is built for a single lookup, so the role and install flag passed
            // in decide which keys exist. A super-admin-only key such as "clients" is absent for
            // any other role, and that lookup falls through to the next key.
            Dictionary<string, HelpContent> all = BuildAll(role, partnerSettings, hostedInstall);

            // Keys are tried in the order pageKey, submenuKey, tabKey, and the first hit wins;
            // null or empty keys are skipped without a lookup. Example: pageKey "page.groupdetail"
            // with submenuKey "users" returns the group-detail entry, while pageKey "page.unknown"
            // with submenuKey "users" returns the users entry. Matching uses the dictionary's
            // default comparer, so keys are case-sensitive.
            if (!string.IsNullOrEmpty(pageKey) && all.TryGetValue(pageKey, out HelpContent page))
                return page;
            // The submenu key is consulted only when the page key is null, empty or not in the
            // catalog built for this role.
            if (!string.IsNullOrEmpty(submenuKey) && all.TryGetValue(submenuKey, out HelpContent sub))
                return sub;
            // Reached only when both earlier keys are empty or unmatched. If the tab key misses
            // too, the caller gets null rather than a default entry.
            if (!string.IsNullOrEmpty(tabKey) && all.TryGetValue(tabKey, out HelpContent tab))
                return tab;

            // No per-key match.
            return null;
        }

        /// <summary>
        /// Exposed so tooling can dump the full FAQ catalog. Each top-level
        /// entry corresponds to a full-page screen (submenu, tab, or
        /// detail). Every entry gets a header-links line appended: a
        /// per-page line where one is mapped, otherwise the generic one.
        /// </summary>
        public static Dictionary<string, HelpContent> BuildAll(
            AdminRoleEnum role,
            SyleLioClassLib.Database.TablePartnerSettings partnerSettings,
            bool hostedInstall)
        {
            // Only the exact SuperAdmin role enables the client-management block below; every
            // other role gets the shared entries alone.
            bool isSuperAdmin = role == AdminRoleEnum.SuperAdmin;
            // The home body is the only text here that depends on hostedInstall: true picks
            // HELP_HOME_BODY and false picks HELP_HOME_BODY_ST. The home title is the same either
            // way.
            string homeBody = hostedInstall
                ? Msg("HELP_HOME_BODY")
                : Msg("HELP_HOME_BODY_ST");

            // This is a collection initializer, which calls Add for each pair, so repeating a key
            // here throws ArgumentException whenever the catalog is built, and that happens on
            // every Resolve. Bodies that carry a glossary use plain string concatenation, so the
            // glossary text starts immediately after the body text with no separator added.
            Dictionary<string, HelpContent> result = new Dictionary<string, HelpContent>
            {
                { "home", new HelpContent { Title = Msg("HELP_HOME_TITLE"), Body = homeBody } },
                { "users", new HelpContent { Title = Msg("HELP_USERS_TITLE"), Body = Msg("HELP_USERS_BODY") } },
                { "tokens", new HelpContent { Title = Msg("HELP_TOKENS_TITLE"), Body = Msg("HELP_TOKENS_BODY") } },
                { "audit", new HelpContent { Title = Msg("HELP_AUDIT_TITLE"), Body = Msg("HELP_AUDIT_BODY") } },
                { "sso", new HelpContent { Title = Msg("HELP_SSO_TITLE"), Body = Msg("HELP_SSO_BODY") } },

                // Detail-page entries carry the submenu copy plus the
                // editable-field glossary.
                { "users.new", new HelpContent { Title = Msg("HELP_USERS_NEW_TITLE"), Body = Msg("HELP_USERS_NEW_BODY") + Msg("HELP_USERS_DETAIL_GLOSSARY") } },
                { "users.update", new HelpContent { Title = Msg("HELP_USERS_UPDATE_TITLE"), Body = Msg("HELP_USERS_UPDATE_BODY") + Msg("HELP_USERS_DETAIL_GLOSSARY") } },
                { "users.import", new HelpContent { Title = Msg("HELP_USERS_IMPORT_TITLE"), Body = Msg("HELP_USERS_IMPORT_BODY") } },
                { "users.groups", new HelpContent { Title = Msg("HELP_USERS_GROUPS_TITLE"), Body = Msg("HELP_USERS_GROUPS_BODY") } },
                { "users.report", new HelpContent { Title = Msg("HELP_USERS_REPORT_TITLE"), Body = Msg("HELP_USERS_REPORT_BODY") } },
                { "tokens.new", new HelpContent { Title = Msg("HELP_TOKENS_NEW_TITLE"), Body = Msg("HELP_TOKENS_NEW_BODY") + Msg("HELP_TOKENS_DETAIL_GLOSSARY") } },
                { "tokens.detail", new HelpContent { Title = Msg("HELP_TOKENS_DETAIL_TITLE"), Body = Msg("HELP_TOKENS_DETAIL_BODY") + Msg("HELP_TOKENS_DETAIL_GLOSSARY") } },
                { "tokens.checkotp", new HelpContent { Title = Msg("HELP_TOKENS_CHECKOTP_TITLE"), Body = Msg("HELP_TOKENS_CHECKOTP_BODY") } },
                { "tokens.tempotp", new HelpContent { Title = Msg("HELP_TOKENS_TEMPOTP_TITLE"), Body = Msg("HELP_TOKENS_TEMPOTP_BODY") } },
                { "tokens.import", new HelpContent { Title = Msg("HELP_TOKENS_IMPORT_TITLE"), Body = Msg("HELP_TOKENS_IMPORT_BODY") } },
                { "tokens.export", new HelpContent { Title = Msg("HELP_TOKENS_EXPORT_TITLE"), Body = Msg("HELP_TOKENS_EXPORT_BODY") } },
                { "tokens.batches", new HelpContent { Title = Msg("HELP_TOKENS_BATCHES_TITLE"), Body = Msg("HELP_TOKENS_BATCHES_BODY") } },
                { "tokens.report", new HelpContent { Title = Msg("HELP_TOKENS_REPORT_TITLE"), Body = Msg("HELP_TOKENS_REPORT_BODY") } },
                { "audit.export", new HelpContent { Title = Msg("HELP_AUDIT_EXPORT_TITLE"), Body = Msg("HELP_AUDIT_EXPORT_BODY") } },
                { "sso.policies", new HelpContent { Title = Msg("HELP_SSO_POLICIES_TITLE"), Body = Msg("HELP_SSO_POLICIES_BODY") } },
                { "sso.roles", new HelpContent { Title = Msg("HELP_SSO_ROLES_TITLE"), Body = Msg("HELP_SSO_ROLES_BODY") } },
                { "sso.appsettings", new HelpContent { Title = Msg("HELP_SSO_APPSETTINGS_TITLE"), Body = Msg("HELP_SSO_APPSETTINGS_BODY") + Msg("HELP_SSO_APP_GLOSSARY") } },

                // Page-screen entries: non-submenu, non-detail pages.
                { "page.partneruserdetailreadonly", new HelpContent { Title = Msg("HELP_PAGE_PARTNERUSERDETAILREADONLY_TITLE"), Body = Msg("HELP_PAGE_PARTNERUSERDETAILREADONLY_BODY") } },
                { "page.groupdetail", new HelpContent { Title = Msg("HELP_PAGE_GROUPDETAIL_TITLE"), Body = Msg("HELP_PAGE_GROUPDETAIL_BODY") } },
                { "page.batchdetail", new HelpContent { Title = Msg("HELP_PAGE_BATCHDETAIL_TITLE"), Body = Msg("HELP_PAGE_BATCHDETAIL_BODY") } },
                { "page.deviceassign", new HelpContent { Title = Msg("HELP_PAGE_DEVICEASSIGN_TITLE"), Body = Msg("HELP_PAGE_DEVICEASSIGN_BODY") } },
                { "page.devicemove", new HelpContent { Title = Msg("HELP_PAGE_DEVICEMOVE_TITLE"), Body = Msg("HELP_PAGE_DEVICEMOVE_BODY") } },
                { "page.deviceduplicate", new HelpContent { Title = Msg("HELP_PAGE_DEVICEDUPLICATE_TITLE"), Body = Msg("HELP_PAGE_DEVICEDUPLICATE_BODY") } },
                { "page.deviceimport", new HelpContent { Title = Msg("HELP_PAGE_DEVICEIMPORT_TITLE"), Body = Msg("HELP_PAGE_DEVICEIMPORT_BODY") } },
                { "page.deviceimport2", new HelpContent { Title = Msg("HELP_PAGE_DEVICEIMPORT2_TITLE"), Body = Msg("HELP_PAGE_DEVICEIMPORT2_BODY") } },
                { "page.deviceimport3", new HelpContent { Title = Msg("HELP_PAGE_DEVICEIMPORT3_TITLE"), Body = Msg("HELP_PAGE_DEVICEIMPORT3_BODY") } },
                { "page.deviceimport4", new HelpContent { Title = Msg("HELP_PAGE_DEVICEIMPORT4_TITLE"), Body = Msg("HELP_PAGE_DEVICEIMPORT4_BODY") } },
                { "page.clientssopolicydetail", new HelpContent { Title = Msg("HELP_PAGE_CLIENTSSOPOLICYDETAIL_TITLE"), Body = Msg("HELP_PAGE_CLIENTSSOPOLICYDETAIL_BODY") } },
                { "page.clientssoroledetail", new HelpContent { Title = Msg("HELP_PAGE_CLIENTSSOROLEDETAIL_TITLE"), Body = Msg("HELP_PAGE_CLIENTSSOROLEDETAIL_BODY") } },
                { "page.jobprintdetail", new HelpContent { Title = Msg("HELP_PAGE_JOBPRINTDETAIL_TITLE"), Body = Msg("HELP_PAGE_JOBPRINTDETAIL_BODY") } },
                { "page.termsofuseeditor", new HelpContent { Title = Msg("HELP_PAGE_TERMSOFUSEEDITOR_TITLE"), Body = Msg("HELP_PAGE_TERMSOFUSEEDITOR_BODY") } },
                { "page.trueupreport", new HelpContent { Title = Msg("HELP_PAGE_TRUEUPREPORT_TITLE"), Body = Msg("HELP_PAGE_TRUEUPREPORT_BODY") } },
                { "page.downloads", new HelpContent { Title = Msg("HELP_PAGE_DOWNLOADS_TITLE"), Body = Msg("HELP_PAGE_DOWNLOADS_BODY") } },
                { "page.managedashboard", new HelpContent { Title = Msg("HELP_PAGE_MANAGEDASHBOARD_TITLE"), Body = Msg("HELP_PAGE_MANAGEDASHBOARD_BODY") } },
                { "page.contactsupport", new HelpContent { Title = Msg("HELP_PAGE_CONTACTSUPPORT_TITLE"), Body = Msg("HELP_PAGE_CONTACTSUPPORT_BODY") } },
                { "page.about", new HelpContent { Title = Msg("HELP_PAGE_ABOUT_TITLE"), Body = Msg("HELP_PAGE_ABOUT_BODY") } },
                { "page.partneruserdetailgroups", new HelpContent { Title = Msg("HELP_PAGE_PARTNERUSERDETAILGROUPS_TITLE"), Body = Msg("HELP_PAGE_PARTNERUSERDETAILGROUPS_BODY") } },
                { "page.partneruserimport", new HelpContent { Title = Msg("HELP_PAGE_PARTNERUSERIMPORT_TITLE"), Body = Msg("HELP_PAGE_PARTNERUSERIMPORT_BODY") } },
                { "page.partneruserimport2", new HelpContent { Title = Msg("HELP_PAGE_PARTNERUSERIMPORT2_TITLE"), Body = Msg("HELP_PAGE_PARTNERUSERIMPORT2_BODY") } },
                { "page.partneruserimport3", new HelpContent { Title = Msg("HELP_PAGE_PARTNERUSERIMPORT3_TITLE"), Body = Msg("HELP_PAGE_PARTNERUSERIMPORT3_BODY") } },
                { "page.partneruserimport4", new HelpContent { Title = Msg("HELP_PAGE_PARTNERUSERIMPORT4_TITLE"), Body = Msg("HELP_PAGE_PARTNERUSERIMPORT4_BODY") } }
            };

            // These entries are added with the indexer rather than Add, so a key that already
            // exists above is silently replaced instead of throwing.
            if (isSuperAdmin)
            {
                // The clients list entry exists only inside this branch. For any role other than
                // SuperAdmin, Resolve with key "clients" returns a lower-priority match or null.
                result["clients"] = new HelpContent { Title = Msg("HELP_CLIENTS_TITLE"), Body = Msg("HELP_CLIENTS_BODY") };
                // The client detail entry follows the same body-plus-glossary pattern as the
                // shared detail pages.
                result["clients.detail"] = new HelpContent { Title = Msg("HELP_CLIENT_DETAIL_TITLE"), Body = Msg("HELP_CLIENT_DETAIL_BODY") + Msg("HELP_CLIENT_DETAIL_GLOSSARY") };
                // The settings entry reuses the clients title and body, so it differs from
                // "clients" only by the settings glossary and, later, by its own header-actions
                // line.
                result["clients.settings"] = new HelpContent { Title = Msg("HELP_CLIENTS_TITLE"), Body = Msg("HELP_CLIENTS_BODY") + Msg("HELP_CLIENT_SETTINGS_GLOSSARY") };

                // Client children (Super-admin only).
                result["page.clientsetupwizard"] = new HelpContent { Title = Msg("HELP_PAGE_CLIENTSETUPWIZARD_TITLE"), Body = Msg("HELP_PAGE_CLIENTSETUPWIZARD_BODY") };
                // These client child pages, down to the notification template, carry no glossary.
                // Each one has a row in DetailHeaderActionKeys, so each gets a page-specific
                // header line rather than the generic one.
                result["page.fileconfiguration"] = new HelpContent { Title = Msg("HELP_PAGE_FILECONFIGURATION_TITLE"), Body = Msg("HELP_PAGE_FILECONFIGURATION_BODY") };
                result["page.clientdetailkeys"] = new HelpContent { Title = Msg("HELP_PAGE_CLIENTDETAILKEYS_TITLE"), Body = Msg("HELP_PAGE_CLIENTDETAILKEYS_BODY") };
                result["page.clientcustomize"] = new HelpContent { Title = Msg("HELP_PAGE_CLIENTCUSTOMIZE_TITLE"), Body = Msg("HELP_PAGE_CLIENTCUSTOMIZE_BODY") };
                result["page.clientcustomizesms"] = new HelpContent { Title = Msg("HELP_PAGE_CLIENTCUSTOMIZESMS_TITLE"), Body = Msg("HELP_PAGE_CLIENTCUSTOMIZESMS_BODY") };
                result["page.clientcustomizesso"] = new HelpContent { Title = Msg("HELP_PAGE_CLIENTCUSTOMIZESSO_TITLE"), Body = Msg("HELP_PAGE_CLIENTCUSTOMIZESSO_BODY") };
                result["page.clientcustomizeu2f"] = new HelpContent { Title = Msg("HELP_PAGE_CLIENTCUSTOMIZEU2F_TITLE"), Body = Msg("HELP_PAGE_CLIENTCUSTOMIZEU2F_BODY") };
                result["page.clientcustomizeuaf"] = new HelpContent { Title = Msg("HELP_PAGE_CLIENTCUSTOMIZEUAF_TITLE"), Body = Msg("HELP_PAGE_CLIENTCUSTOMIZEUAF_BODY") };
                result["page.clienteditnotificationtemplate"] = new HelpContent { Title = Msg("HELP_PAGE_CLIENTEDITNOTIFICATIONTEMPLATE_TITLE"), Body = Msg("HELP_PAGE_CLIENTEDITNOTIFICATIONTEMPLATE_BODY") };
                result["page.clientcustomizessopartnerappdetail"] = new HelpContent { Title = Msg("HELP_PAGE_CLIENTCUSTOMIZESSOPARTNERAPPDETAIL_TITLE"), Body = Msg("HELP_PAGE_CLIENTCUSTOMIZESSOPARTNERAPPDETAIL_BODY") };

                // License acknowledgment stays super-admin only.
                result["page.partneruserlicenseacknowledgment"] = new HelpContent { Title = Msg("HELP_PAGE_PARTNERUSERLICENSEACKNOWLEDGMENT_TITLE"), Body = Msg("HELP_PAGE_PARTNERUSERLICENSEACKNOWLEDGMENT_BODY") };
            }

            // Append the header-links line to every entry. Keys in the
            // detail map get their per-page line; all others get the
            // generic HELP_HEADER_LINKS line.
            string fallbackHeaderLink = Msg("HELP_HEADER_LINKS");
            // The header-link map is rebuilt on each call. It also lists super-admin-only keys;
            // for other roles those keys are not in result, so their rows are never used.
            Dictionary<string, string> detailKeyMap = DetailHeaderActionKeys();
            // The loop walks a copy of the key list while the values are mutated, and each entry
            // gets exactly one header line. Because BuildAll creates fresh HelpContent objects on
            // every call, the appended text does not accumulate across calls.
            foreach (string key in new List<string>(result.Keys))
            {
                string specificKeyName;
                // Example: "users.new" maps to HELP_HEADER_ACTIONS_USERDETAIL, so its body ends as
                // new-user body, then user glossary, then that line. "users" has no row in the map
                // and ends with HELP_HEADER_LINKS. The fallback string is read once before the
                // loop and shared by every unmapped key.
                string headerLink = detailKeyMap.TryGetValue(key, out specificKeyName)
                    ? Msg(specificKeyName)
                    : fallbackHeaderLink;
                // The header line is appended after the existing body, so it is always the last
                // part of Body.
                result[key].Body = result[key].Body + headerLink;
            }
            // The returned map holds the shared entries plus, for SuperAdmin, the client entries,
            // and every body already ends with its header line.
            return result;
        }

        // Page key -> help message key for the header-links line. Kept as
        // an explicit map so the association is obvious in review. BuildAll
        // appends the matching line after every entry's body is built.
        private static Dictionary<string, string> DetailHeaderActionKeys()
        {
            // Several pages share one message. "users.new" and "users.update" both use the
            // user-detail line. The base, SMS and SSO customize pages share one line, and the U2F
            // and UAF pages share the FIDO one. Keys must match BuildAll's keys exactly; a
            // misspelled key is never looked up, and that page falls back to the generic line.
            return new Dictionary<string, string>
            {
                { "users.new", "HELP_HEADER_ACTIONS_USERDETAIL" },
                { "users.update", "HELP_HEADER_ACTIONS_USERDETAIL" },
                { "page.partneruserdetailreadonly", "HELP_HEADER_ACTIONS_USERDETAILREADONLY" },
                { "page.groupdetail", "HELP_HEADER_ACTIONS_GROUPDETAIL" },
                { "tokens.new", "HELP_HEADER_ACTIONS_DEVICEDETAIL" },
                { "tokens.detail", "HELP_HEADER_ACTIONS_DEVICEDETAIL" },
                { "tokens.checkotp", "HELP_HEADER_ACTIONS_DEVICECHECKOTP" },
                { "tokens.tempotp", "HELP_HEADER_ACTIONS_DEVICETEMPOTP" },
                { "page.batchdetail", "HELP_HEADER_ACTIONS_BATCHDETAIL" },
                { "page.deviceassign", "HELP_HEADER_ACTIONS_DEVICEASSIGN" },
                { "page.devicemove", "HELP_HEADER_ACTIONS_DEVICEMOVE" },
                { "page.deviceduplicate", "HELP_HEADER_ACTIONS_DEVICEDUPLICATE" },
                { "page.deviceimport", "HELP_HEADER_ACTIONS_DEVICEIMPORT" },
                { "page.deviceimport2", "HELP_HEADER_ACTIONS_DEVICEIMPORT2" },
                { "page.deviceimport3", "HELP_HEADER_ACTIONS_DEVICEIMPORT3" },
                { "page.deviceimport4", "HELP_HEADER_ACTIONS_DEVICEIMPORT4" },
                { "sso.appsettings", "HELP_HEADER_ACTIONS_SSOAPPDETAIL" },
                { "page.clientssopolicydetail", "HELP_HEADER_ACTIONS_SSOPOLICYDETAIL" },
                { "page.clientssoroledetail", "HELP_HEADER_ACTIONS_SSOROLEDETAIL" },
                { "page.clientcustomizessopartnerappdetail", "HELP_HEADER_ACTIONS_SSOPARTNERAPPDETAIL" },
                { "page.jobprintdetail", "HELP_HEADER_ACTIONS_STANDARD_BUTTONS" },
                { "page.termsofuseeditor", "HELP_HEADER_ACTIONS_TERMSOFUSEEDITOR" },
                { "page.trueupreport", "HELP_HEADER_ACTIONS_TRUEUPREPORT" },
                { "page.managedashboard", "HELP_HEADER_ACTIONS_MANAGEDASHBOARD" },
                { "page.contactsupport", "HELP_HEADER_ACTIONS_CONTACTSUPPORT" },
                { "page.partneruserdetailgroups", "HELP_HEADER_ACTIONS_PARTNERUSERDETAILGROUPS" },
                { "page.partneruserimport", "HELP_HEADER_ACTIONS_PARTNERUSERIMPORT" },
                { "page.partneruserimport2", "HELP_HEADER_ACTIONS_PARTNERUSERIMPORT" },
                { "page.partneruserimport3", "HELP_HEADER_ACTIONS_PARTNERUSERIMPORT3" },
                { "page.partneruserimport4", "HELP_HEADER_ACTIONS_PARTNERUSERIMPORT4" },
                { "clients", "HELP_HEADER_ACTIONS_CLIENTS" },
                { "page.clientsetupwizard", "HELP_HEADER_ACTIONS_CLIENTSETUPWIZARD" },
                { "clients.detail", "HELP_HEADER_ACTIONS_CLIENTDETAIL" },
                { "clients.settings", "HELP_HEADER_ACTIONS_CLIENTSETTINGS" },
                { "page.fileconfiguration", "HELP_HEADER_ACTIONS_FILECONFIGURATION" },
                { "page.clientdetailkeys", "HELP_HEADER_ACTIONS_CLIENTDETAILKEYS" },
                { "page.clientcustomize", "HELP_HEADER_ACTIONS_CLIENTCUSTOMIZE" },
                { "page.clientcustomizesms", "HELP_HEADER_ACTIONS_CLIENTCUSTOMIZE" },
                { "page.clientcustomizesso", "HELP_HEADER_ACTIONS_CLIENTCUSTOMIZE" },
                { "page.clientcustomizeu2f", "HELP_HEADER_ACTIONS_CLIENTCUSTOMIZEFIDO" },
                { "page.clientcustomizeuaf", "HELP_HEADER_ACTIONS_CLIENTCUSTOMIZEFIDO" },
                { "page.clienteditnotificationtemplate", "HELP_HEADER_ACTIONS_NOTIFICATIONTEMPLATE" }
            };
        }

    }
}
