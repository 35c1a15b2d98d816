using System;
using System.Data;

namespace SyleLioClassLib.Database
{
    /// <summary>
    /// A row of [FIDOFacetList]: an origin (facet) a tenant trusts for a FIDO app id. Each app id
    /// has a row whose facet is the app id itself (a U2F app id is a facet of its own); the others
    /// are the further origins.
    /// </summary>
    public class TableFIDOFacetList
    {
        public int Id { get; set; }
        public string AppId { get; set; }
        public string FacetApp { get; set; }
        public short FidoType { get; set; }
        public int PartnerId { get; set; }

        /// <summary>True when the tenant already has this app id.</summary>
        public bool SelectByPartnerIdByAppId(Connection conn, int partnerId, string appId, short fidoType)
        {
            // count the app id's rows
            object count = conn.Scalar("SELECT COUNT(*) FROM [FIDOFacetList] WHERE [Partner Id]=@p0 AND [AppId]=@p1 AND [Fido Type]=@p2",
                partnerId, appId, fidoType);
            return Convert.ToInt32(count) > 0;
        }

        /// <summary>The tenant's app ids (column AppId), in the order they were added.</summary>
        public DataSet GetDataSetByAppIdByPartnerId(Connection conn, int partnerId, short fidoType)
        {
            // one row an app id
            DataSet dataSet = new DataSet();
            dataSet.Tables.Add(conn.Select("SELECT [AppId] FROM [FIDOFacetList] WHERE [Partner Id]=@p0 AND [Fido Type]=@p1 " +
                                           "GROUP BY [AppId] ORDER BY MIN([Id])", partnerId, fidoType));
            return dataSet;
        }
    }
}
