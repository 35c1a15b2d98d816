using System;
using System.Collections;
using System.Data;
using SyleLioClassLib.Saml2Util;

namespace SyleLioClassLib.Database
{
    /// <summary>
    /// Reads and writes a tenant's SAML2 service providers ([PartnerSSOApps]). An app is named
    /// within its tenant by [SSO App Id], which equals the row's [Id] (see TablePartnerSSOApps).
    /// </summary>
    public class InterfacePartnerSsoApps : InterfaceBase
    {
        private const string ColumnList =
            "[PartnerId],[SSO App Id],[SSO App Name],[SSO Subject Type],[SSO Subject Source],[SSO SP Login URL],[SSO SP Logout URL]," +
            "[SSO Attribute List Value Pairs],[SSO IdP Issuer],[SSO SP Issuer],[SSO App Image URL],[SSO Audience URI]," +
            "[SSO Assertion Consumer Service URL],[SSO Relay State],[SSO Assertion Time Span HH MM SS],[Stock App Id]," +
            "[SSO Allowable Initiation],[SSO App Type],[SSOSPLogoutBinding],[SSOSignLogoutResponses],[SSORequireSignedLogoutRequests]";

        private const string ValueList = "@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16,@p17,@p18,@p19,@p20";

        /// <summary>The tenant's app of this row id.</summary>
        public TablePartnerSSOApps GetPartnerSsoAppById(Connection conn, int id)
        {
            return Try(() =>
            {
                // one row by its id
                DataTable rows = conn.Select("SELECT * FROM [PartnerSSOApps] WHERE [Id]=@p0", id);
                return RowMapper.First<TablePartnerSSOApps>(rows);
            });
        }

        /// <summary>The app of this row id, only when it belongs to the tenant.</summary>
        public TablePartnerSSOApps GetPartnerSsoAppByIdByPartnerId(Connection conn, int id, int partnerId)
        {
            return Try(() =>
            {
                // the id and the tenant must both match, so another tenant's app is not found
                DataTable rows = conn.Select("SELECT * FROM [PartnerSSOApps] WHERE [Id]=@p0 AND [PartnerId]=@p1", id, partnerId);
                return RowMapper.First<TablePartnerSSOApps>(rows);
            });
        }

        /// <summary>The tenant's app named by its [SSO App Id].</summary>
        public TablePartnerSSOApps GetPartnerSsoAppByPartnerIdByAppId(Connection conn, int partnerId, int appId)
        {
            return Try(() =>
            {
                // the app id is unique within a tenant
                DataTable rows = conn.Select("SELECT * FROM [PartnerSSOApps] WHERE [PartnerId]=@p0 AND [SSO App Id]=@p1", partnerId, appId);
                return RowMapper.First<TablePartnerSSOApps>(rows);
            });
        }

        /// <summary>
        /// The app whose [SSO SP Issuer] is the service provider's entity id, in the tenant; with no tenant
        /// (a logout request that came without a session) the first such app of any tenant.
        /// </summary>
        public TablePartnerSSOApps GetPartnerSsoAppByPartnerIdBySpIssuer(Connection conn, int? partnerId, string spIssuer)
        {
            return Try(() =>
            {
                // a null tenant matches every tenant
                DataTable rows = conn.Select("SELECT * FROM [PartnerSSOApps] WHERE (@p0 IS NULL OR [PartnerId]=@p0) AND [SSO SP Issuer]=@p1 ORDER BY [Id]", partnerId, spIssuer);
                return RowMapper.First<TablePartnerSSOApps>(rows);
            });
        }

        /// <summary>The tenant's app of this name (the name is unique within a tenant).</summary>
        public TablePartnerSSOApps GetPartnerSsoAppByPartnerIdByAppName(Connection conn, int partnerId, string appName)
        {
            return Try(() =>
            {
                // names compare as the database collation does (case ignored)
                DataTable rows = conn.Select("SELECT * FROM [PartnerSSOApps] WHERE [PartnerId]=@p0 AND [SSO App Name]=@p1", partnerId, appName);
                return RowMapper.First<TablePartnerSSOApps>(rows);
            });
        }

        /// <summary>
        /// Adds an app the tenant defines itself (Stock App Id -1); on success the row's new id is
        /// set on the object and becomes its [SSO App Id] too.
        /// </summary>
        public bool AddPartnerSsoCustomApp(Connection conn, TablePartnerSSOApps app)
        {
            return Try(() =>
            {
                // a custom app has no stock app behind it
                app.StockAppId = -1;
                InsertRow(conn, app);
                return true;
            });
        }

        /// <summary>Writes every column of the app back to its row.</summary>
        public bool UpdatePartnerSsoApp(Connection conn, TablePartnerSSOApps app)
        {
            return Try(() =>
            {
                // the values in the column order, then the row id
                object[] values = Values(app);
                object[] args = new object[values.Length + 1];
                values.CopyTo(args, 0);
                args[values.Length] = app.Id;
                conn.Execute(
                    "UPDATE [PartnerSSOApps] SET [PartnerId]=@p0,[SSO App Id]=@p1,[SSO App Name]=@p2,[SSO Subject Type]=@p3,[SSO Subject Source]=@p4," +
                    "[SSO SP Login URL]=@p5,[SSO SP Logout URL]=@p6,[SSO Attribute List Value Pairs]=@p7,[SSO IdP Issuer]=@p8,[SSO SP Issuer]=@p9," +
                    "[SSO App Image URL]=@p10,[SSO Audience URI]=@p11,[SSO Assertion Consumer Service URL]=@p12,[SSO Relay State]=@p13," +
                    "[SSO Assertion Time Span HH MM SS]=@p14,[Stock App Id]=@p15,[SSO Allowable Initiation]=@p16,[SSO App Type]=@p17," +
                    "[SSOSPLogoutBinding]=@p18,[SSOSignLogoutResponses]=@p19,[SSORequireSignedLogoutRequests]=@p20 WHERE [Id]=@p21",
                    args);
                return true;
            });
        }

        /// <summary>
        /// Takes library templates into the tenant (ids of [SSOApps], as text) and removes the
        /// tenant's apps of the disabled app ids; the tenant's domain names the IdP issuer of a
        /// template that has none.
        /// </summary>
        public bool UpdateAllPartnerSsoApps(Connection conn, int partnerId, ArrayList enabledApps, ArrayList disabledApps, string domainName)
        {
            return Try(() =>
            {
                InterfaceSsoApps templates = new InterfaceSsoApps();

                // each enabled template becomes a tenant app with the template's defaults
                foreach (object enabledApp in enabledApps)
                {
                    TableSSOApps template = templates.GetSsoApps(conn, Convert.ToInt32(enabledApp));
                    if (template == null)
                    {
                        throw new InvalidOperationException("SSO app template " + enabledApp + " not found");
                    }

                    TablePartnerSSOApps app = new TablePartnerSSOApps();
                    app.PartnerId = partnerId;
                    app.SSOAppName = template.SSOAppName;
                    app.SSOSubjectType = template.SSODefaultSubjectType;
                    app.SSOSubjectSource = template.SSODefaultSubjectSource;
                    app.SSOSPLoginURL = template.SSODefaultSPLoginURL;
                    app.SSOSPLogoutURL = template.SSODefaultSPLogoutURL;
                    app.SSOAttributeListValuePairs = template.SSODefaultAttributeListValuePairs;
                    app.SSOIdPIssuer = string.IsNullOrEmpty(template.SSOIdPIssuer) ? Helper.GetIdpIssuerNameOfDomain(domainName) : template.SSOIdPIssuer;
                    app.SSOSPIssuer = template.SSODefaultSPIssuer;
                    app.SSOAppImageURL = template.SSOAppImageURL;
                    app.SSOAudienceURI = template.SSODefaultAudienceURI;
                    app.SSOAssertionConsumerServiceURL = template.SSODefaultAssertionConsumerServiceURL;
                    app.SSORelayState = template.SSODefaultRelayState;
                    app.SSOAssertionTimeSpanHHMMSS = template.SSODefaultAssertionTimeSpanHHMMSS;
                    app.StockAppId = template.StockAppId;
                    app.SSOAllowableInitiation = (short)template.SSODefaultAllowableInitiation;
                    app.SSOAppType = (short)template.SSOAppType;
                    InsertRow(conn, app);
                }

                // each disabled app is removed with its links
                foreach (object disabledApp in disabledApps)
                {
                    TablePartnerSSOApps app = GetPartnerSsoAppByPartnerIdByAppId(conn, partnerId, Convert.ToInt32(disabledApp));
                    if (app != null)
                    {
                        DeleteRow(conn, app);
                    }
                }
                return true;
            });
        }

        /// <summary>Removes one tenant app (by row id) with its policy links and claims.</summary>
        public bool DeletePartnerSsoApp(Connection conn, int id)
        {
            return Try(() =>
            {
                // an unknown id deletes nothing and fails
                TablePartnerSSOApps app = GetPartnerSsoAppById(conn, id);
                if (app == null)
                {
                    throw new InvalidOperationException("SSO app " + id + " not found");
                }
                DeleteRow(conn, app);
                return true;
            });
        }

        /// <summary>Inserts the app, then makes its [SSO App Id] the new row id.</summary>
        private static void InsertRow(Connection conn, TablePartnerSSOApps app)
        {
            // insert with the values in column order
            app.Id = conn.Insert("INSERT INTO [PartnerSSOApps] (" + ColumnList + ") VALUES (" + ValueList + ")", Values(app));

            // the app id names the app within the tenant
            app.SSOAppId = app.Id;
            conn.Execute("UPDATE [PartnerSSOApps] SET [SSO App Id]=@p0 WHERE [Id]=@p0", app.Id);
        }

        /// <summary>Deletes the app's row, the policies' links to it and its claims.</summary>
        private static void DeleteRow(Connection conn, TablePartnerSSOApps app)
        {
            // links of the tenant's policies to this app
            conn.Execute("DELETE FROM [PartnerSSOAppsPoliciesApps] WHERE [Partner Id]=@p0 AND [SSO App Id]=@p1", app.PartnerId, app.SSOAppId);

            // claims kept for the app
            conn.Execute("DELETE FROM [PartnerSSOAppsClaims] WHERE [Partner Id]=@p0 AND [App Id]=@p1", app.PartnerId, app.SSOAppId);
            conn.Execute("DELETE FROM [PartnerUserSSOClaims] WHERE [Partner Id]=@p0 AND [App Id]=@p1", app.PartnerId, app.SSOAppId);

            // the app itself
            conn.Execute("DELETE FROM [PartnerSSOApps] WHERE [Id]=@p0", app.Id);
        }

        /// <summary>The app's values in the order of ColumnList.</summary>
        private static object[] Values(TablePartnerSSOApps app)
        {
            return new object[]
            {
                app.PartnerId, app.SSOAppId, app.SSOAppName, app.SSOSubjectType, app.SSOSubjectSource, app.SSOSPLoginURL, app.SSOSPLogoutURL,
                app.SSOAttributeListValuePairs, app.SSOIdPIssuer, app.SSOSPIssuer, app.SSOAppImageURL, app.SSOAudienceURI,
                app.SSOAssertionConsumerServiceURL, app.SSORelayState, app.SSOAssertionTimeSpanHHMMSS, app.StockAppId,
                app.SSOAllowableInitiation, app.SSOAppType, app.SSOSPLogoutBinding, app.SSOSignLogoutResponses, app.SSORequireSignedLogoutRequests
            };
        }
    }
}
