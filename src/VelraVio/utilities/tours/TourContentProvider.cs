/*
 * Builds guided-tour definitions for the admin pages as lists of TourStep keyed by tour ID, then
 * turns them into plain dictionaries for JSON. BuildTours decides which tours exist and which
 * optional steps appear from the role, the partner settings (through the FIDO check) and the
 * install type. It then delegates each tour to a private builder. ToJsonModel is the second stage:
 * it takes BuildTours' output and maps every step through TourStep.ToJsonMap, keeping the tour
 * keys and the step order.
 */
using System.Collections.Generic;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;

namespace VelraVio.utilities.tours
{
    /// <summary>
    /// Source of truth for per-page guided tours. Strings are system
    /// messages (keys <code>TOUR_HOME_*</code> etc.) read through
    /// <c>SyleLioMessageUtility.GetSystemMessage()</c>. No resx lookup here.
    /// </summary>
    public static class TourContentProvider
    {
        /// <summary>
        /// Reads through GetSystemMessage, not the GetSystemHelpMessage reader that the FAQ
        /// provider uses.
        /// </summary>
        private static string Msg(string key) => SyleLioMessageUtility.GetSystemMessage(key);

        /// <summary>
        /// Builds the full tour map for the current admin. Keys are the tour
        /// IDs "home", "users", "tokens", "audit", "sso" and, for the
        /// super admin only, "clients". The caller passes the role, partner
        /// settings, and install-type flag; do not re-derive those here.
        /// </summary>
        public static Dictionary<string, List<TourStep>> BuildTours(AdminRoleEnum role, TablePartnerSettings partnerSettings, bool hostedInstall)
        {
            // Only the exact SuperAdmin role adds the clients tour.
            bool isSuperAdmin = role == AdminRoleEnum.SuperAdmin;
            // FIDO availability is computed once from the partner settings. It affects only the
            // tokens tour, where it adds a final step.
            bool fidoEnabled = SyleLioClassLib.Configuration.SyleLioConfiguration.FidoIsEnabled(partnerSettings);

            // Each builder returns a new list, so callers can modify the result without affecting
            // later calls.
            Dictionary<string, List<TourStep>> tours = new Dictionary<string, List<TourStep>>
            {
                { "home", BuildHomeTour(isSuperAdmin, hostedInstall) },
                { "users", BuildUsersTour() },
                { "tokens", BuildTokensTour(fidoEnabled) },
                { "audit", BuildAuditTour() },
                { "sso", BuildSsoTour() }
            };
            if (isSuperAdmin)
            {
                // The clients tour is added after the initializer, so a non-super-admin map has
                // exactly five keys and a super-admin map has six.
                tours["clients"] = BuildClientsTour();
            }
            return tours;
        }

        /// <summary>
        /// Converts each step into a new dictionary with ToJsonMap and leaves the input untouched.
        /// An empty input returns an empty map, and a tour with no steps maps to an empty list.
        /// </summary>
        public static Dictionary<string, List<Dictionary<string, object>>> ToJsonModel(Dictionary<string, List<TourStep>> tours)
        {
            Dictionary<string, List<Dictionary<string, object>>> result = new Dictionary<string, List<Dictionary<string, object>>>();
            foreach (KeyValuePair<string, List<TourStep>> pair in tours)
            {
                List<Dictionary<string, object>> steps = new List<Dictionary<string, object>>();
                foreach (TourStep step in pair.Value)
                {
                    // Each step becomes a "popover" map, plus an "element" key only when a
                    // selector is set, so informational steps carry no element key.
                    steps.Add(step.ToJsonMap());
                }
                result[pair.Key] = steps;
            }
            return result;
        }

        // -------------------------------------------------------------
        // Per-page tour definitions
        // -------------------------------------------------------------

        private static List<TourStep> BuildHomeTour(bool isSuperAdmin, bool hostedInstall)
        {
            // hostedInstall changes only the settings-step text; that step's selector and
            // placement are the same for both install types.
            string settingsDescription = hostedInstall
                ? Msg("TOUR_HOME_SETTINGS_DESC")
                : Msg("TOUR_HOME_SETTINGS_DESC_ST");

            // Six steps in display order: a centered welcome, then five header controls. The
            // welcome step sets no Side or Align, so it still serializes TourStep's defaults
            // "bottom" and "start" even though it has no element.
            return new List<TourStep>
            {
                new TourStep
                {
                    // No element -> informational step that renders as a
                    // centered modal over the page. Use for the opening hook.
                    Title = Msg("TOUR_HOME_WELCOME_TITLE"),
                    Description = Msg("TOUR_HOME_WELCOME_DESC")
                },
                new TourStep
                {
                    Element = "[data-tour='main-nav']",
                    Title = Msg("TOUR_HOME_NAV_TITLE"),
                    Description = Msg("TOUR_HOME_NAV_DESC"),
                    Side = "bottom",
                    Align = "start"
                },
                new TourStep
                {
                    Element = "[data-tour='settings']",
                    Title = Msg("TOUR_HOME_SETTINGS_TITLE"),
                    Description = settingsDescription,
                    Side = "bottom",
                    Align = "end"
                },
                new TourStep
                {
                    Element = "[data-tour='my-settings']",
                    Title = Msg("TOUR_HOME_MYSETTINGS_TITLE"),
                    Description = Msg("TOUR_HOME_MYSETTINGS_DESC"),
                    Side = "bottom",
                    Align = "end"
                },
                new TourStep
                {
                    Element = "[data-tour='page-help']",
                    Title = Msg("TOUR_HOME_HELP_TITLE"),
                    Description = Msg("TOUR_HOME_HELP_DESC"),
                    Side = "bottom",
                    Align = "end"
                },
                new TourStep
                {
                    Element = "[data-tour='take-tour']",
                    Title = Msg("TOUR_HOME_REPLAY_TITLE"),
                    Description = Msg("TOUR_HOME_REPLAY_DESC"),
                    Side = "bottom",
                    Align = "end"
                }
            };
        }

        private static List<TourStep> BuildUsersTour()
        {
            return new List<TourStep>
            {
                // Informational step -> renders as a centered modal over the page.
                new TourStep
                {
                    // Steps in this tour that omit Side or Align fall back to "bottom" and
                    // "start". The new-user step overrides only Side, so its Align stays "start".
                    Title = Msg("TOUR_USERS_INTRO_TITLE"),
                    Description = Msg("TOUR_USERS_INTRO_DESC")
                },
                new TourStep
                {
                    Element = "[data-tour='submenu']",
                    Title = Msg("TOUR_USERS_ACTIONS_TITLE"),
                    Description = Msg("TOUR_USERS_ACTIONS_DESC")
                },
                new TourStep
                {
                    Element = "[data-tour='users-new']",
                    Title = Msg("TOUR_USERS_NEW_TITLE"),
                    Description = Msg("TOUR_USERS_NEW_DESC"),
                    Side = "left"
                },
                new TourStep
                {
                    Element = "[data-tour='users-filter']",
                    Title = Msg("TOUR_USERS_FILTER_TITLE"),
                    Description = Msg("TOUR_USERS_FILTER_DESC")
                }
            };
        }

        /// <summary>
        /// The tokens tour always has four steps; with FIDO enabled a fifth is appended at the end.
        /// </summary>
        private static List<TourStep> BuildTokensTour(bool fidoEnabled)
        {
            List<TourStep> steps = new List<TourStep>
            {
                new TourStep
                {
                    Title = Msg("TOUR_TOKENS_INTRO_TITLE"),
                    Description = Msg("TOUR_TOKENS_INTRO_DESC")
                },
                new TourStep
                {
                    Element = "[data-tour='submenu']",
                    Title = Msg("TOUR_TOKENS_ACTIONS_TITLE"),
                    Description = Msg("TOUR_TOKENS_ACTIONS_DESC")
                },
                new TourStep
                {
                    Element = "[data-tour='tokens-actions']",
                    Title = Msg("TOUR_TOKENS_NEW_TITLE"),
                    Description = Msg("TOUR_TOKENS_NEW_DESC"),
                    Side = "left"
                },
                new TourStep
                {
                    Element = "[data-tour='tokens-filter']",
                    Title = Msg("TOUR_TOKENS_FILTER_TITLE"),
                    Description = Msg("TOUR_TOKENS_FILTER_DESC")
                }
            };

            if (fidoEnabled)
            {
                // The FIDO step targets the same tokens-filter selector as the step before it, so
                // with FIDO on, the last two steps anchor to one element.
                steps.Add(new TourStep
                {
                    Element = "[data-tour='tokens-filter']",
                    Title = Msg("TOUR_TOKENS_FIDO_TITLE"),
                    Description = Msg("TOUR_TOKENS_FIDO_DESC")
                });
            }

            return steps;
        }

        /// <summary>
        /// Three steps. The "[data-tour='submenu']" selector used here is also used by the users,
        /// tokens and SSO tours, so all four tours point at the same attribute value.
        /// </summary>
        private static List<TourStep> BuildAuditTour()
        {
            return new List<TourStep>
            {
                new TourStep
                {
                    Title = Msg("TOUR_AUDIT_INTRO_TITLE"),
                    Description = Msg("TOUR_AUDIT_INTRO_DESC")
                },
                new TourStep
                {
                    Element = "[data-tour='submenu']",
                    Title = Msg("TOUR_AUDIT_ACTIONS_TITLE"),
                    Description = Msg("TOUR_AUDIT_ACTIONS_DESC")
                },
                new TourStep
                {
                    Element = "[data-tour='audit-filter']",
                    Title = Msg("TOUR_AUDIT_FILTER_TITLE"),
                    Description = Msg("TOUR_AUDIT_FILTER_DESC")
                }
            };
        }

        /// <summary>
        /// The grid step is the only step in these tours placed above its element, using "top" and
        /// "center".
        /// </summary>
        private static List<TourStep> BuildSsoTour()
        {
            return new List<TourStep>
            {
                new TourStep
                {
                    Title = Msg("TOUR_SSO_INTRO_TITLE"),
                    Description = Msg("TOUR_SSO_INTRO_DESC")
                },
                new TourStep
                {
                    Element = "[data-tour='submenu']",
                    Title = Msg("TOUR_SSO_ACTIONS_TITLE"),
                    Description = Msg("TOUR_SSO_ACTIONS_DESC")
                },
                new TourStep
                {
                    Element = "[data-tour='sso-actions']",
                    Title = Msg("TOUR_SSO_NEW_TITLE"),
                    Description = Msg("TOUR_SSO_NEW_DESC"),
                    Side = "left"
                },
                new TourStep
                {
                    Element = "[data-tour='sso-grid']",
                    Title = Msg("TOUR_SSO_GRID_TITLE"),
                    Description = Msg("TOUR_SSO_GRID_DESC"),
                    Side = "top",
                    Align = "center"
                }
            };
        }

        /// <summary>
        /// A single informational step with no element, built through BuildTours only for the super
        /// admin.
        /// </summary>
        private static List<TourStep> BuildClientsTour()
        {
            return new List<TourStep>
            {
                new TourStep
                {
                    Title = Msg("TOUR_CLIENTS_INTRO_TITLE"),
                    Description = Msg("TOUR_CLIENTS_INTRO_DESC")
                }
            };
        }
    }
}
