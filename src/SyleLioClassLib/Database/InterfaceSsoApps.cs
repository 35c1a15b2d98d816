using System;
using System.Data;

namespace SyleLioClassLib.Database
{
    /// <summary>Reads and writes the super admin's SAML2 app templates ([SSOApps]).</summary>
    public class InterfaceSsoApps : InterfaceBase
    {
        private const string ColumnList =
            "[SSO App Name],[SSO IdP Issuer],[Partner Id],[SSO Default Subject Type],[SSO Default Subject Source],[SSO Default SP Login URL]," +
            "[SSO Default SP Logout URL],[SSO Default Attribute List Value Pairs],[SSO Default SP Issuer],[SSO App Image URL],[Stock App Id]," +
            "[SSO Default Audience URI],[SSO Default Assertion Consumer Service URL],[SSO Default Relay State],[SSO Default Allowable Initiation]," +
            "[SSO Default Assertion Time Span HH MM SS],[SSO App Type]";

        /// <summary>The template of this id.</summary>
        public TableSSOApps GetSsoApps(Connection conn, int id)
        {
            return Try(() =>
            {
                // one row by its id
                DataTable rows = conn.Select("SELECT * FROM [SSOApps] WHERE [Id]=@p0", id);
                return RowMapper.First<TableSSOApps>(rows);
            });
        }

        /// <summary>The template of this name.</summary>
        public TableSSOApps GetSsoAppByAppName(Connection conn, string appName)
        {
            return Try(() =>
            {
                // names compare as the database collation does (case ignored)
                DataTable rows = conn.Select("SELECT * FROM [SSOApps] WHERE [SSO App Name]=@p0", appName);
                return RowMapper.First<TableSSOApps>(rows);
            });
        }

        /// <summary>All templates by name, or those of one name when a name is given.</summary>
        public DataSet GetSsoAppsList(Connection conn, string appName)
        {
            return Try(() =>
            {
                // a null name lists every template
                DataTable rows = conn.Select("SELECT * FROM [SSOApps] WHERE @p0 IS NULL OR [SSO App Name]=@p0 ORDER BY [SSO App Name]", appName);
                DataSet dataSet = new DataSet();
                dataSet.Tables.Add(rows);
                return dataSet;
            });
        }

        /// <summary>Adds a template; on success its new id is set on the object.</summary>
        public bool InsertSsoApp(Connection conn, TableSSOApps app)
        {
            return Try(() =>
            {
                // insert with the values in column order
                app.Id = conn.Insert(
                    "INSERT INTO [SSOApps] (" + ColumnList + ") VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16)",
                    Values(app));
                return true;
            });
        }

        /// <summary>Writes every column of the template back to its row.</summary>
        public bool UpdateSsoApp(Connection conn, TableSSOApps app)
        {
            return Try(() =>
            {
                // the values in the column order, then the row id
                object[] values = Values(app);
                object[] args = new object[values.Length + 1];
                values.CopyTo(args, 0);
                args[values.Length] = app.Id;
                conn.Execute(
                    "UPDATE [SSOApps] SET [SSO App Name]=@p0,[SSO IdP Issuer]=@p1,[Partner Id]=@p2,[SSO Default Subject Type]=@p3," +
                    "[SSO Default Subject Source]=@p4,[SSO Default SP Login URL]=@p5,[SSO Default SP Logout URL]=@p6," +
                    "[SSO Default Attribute List Value Pairs]=@p7,[SSO Default SP Issuer]=@p8,[SSO App Image URL]=@p9,[Stock App Id]=@p10," +
                    "[SSO Default Audience URI]=@p11,[SSO Default Assertion Consumer Service URL]=@p12,[SSO Default Relay State]=@p13," +
                    "[SSO Default Allowable Initiation]=@p14,[SSO Default Assertion Time Span HH MM SS]=@p15,[SSO App Type]=@p16 WHERE [Id]=@p17",
                    args);
                return true;
            });
        }

        /// <summary>Deletes the templates of these ids (the tenants' apps made from them stay).</summary>
        public bool DeleteSsoApps(Connection conn, int[] ids)
        {
            return Try(() =>
            {
                // one statement per id
                foreach (int id in ids)
                {
                    conn.Execute("DELETE FROM [SSOApps] WHERE [Id]=@p0", id);
                }
                return true;
            });
        }

        /// <summary>The template's values in the order of ColumnList.</summary>
        private static object[] Values(TableSSOApps app)
        {
            return new object[]
            {
                app.SSOAppName, app.SSOIdPIssuer, app.PartnerId, app.SSODefaultSubjectType, app.SSODefaultSubjectSource, app.SSODefaultSPLoginURL,
                app.SSODefaultSPLogoutURL, app.SSODefaultAttributeListValuePairs, app.SSODefaultSPIssuer, app.SSOAppImageURL, app.StockAppId,
                app.SSODefaultAudienceURI, app.SSODefaultAssertionConsumerServiceURL, app.SSODefaultRelayState, app.SSODefaultAllowableInitiation,
                app.SSODefaultAssertionTimeSpanHHMMSS, app.SSOAppType
            };
        }
    }
}
