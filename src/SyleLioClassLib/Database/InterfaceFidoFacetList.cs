using System.Collections.Generic;

namespace SyleLioClassLib.Database
{
    /// <summary>Writes a tenant's FIDO app ids and their trusted origins ([FIDOFacetList]).</summary>
    public class InterfaceFidoFacetList : InterfaceBase
    {
        /// <summary>Adds an app id (its own row: the app id is its first facet).</summary>
        public bool InsertFidoFacetList(Connection conn, TableFIDOFacetList facet)
        {
            return Try(() =>
            {
                // the app id's own row
                facet.FacetApp = facet.FacetApp ?? facet.AppId;
                facet.Id = conn.Insert("INSERT INTO [FIDOFacetList] ([AppId],[Facet App],[Fido Type],[Partner Id]) VALUES (@p0,@p1,@p2,@p3)",
                    facet.AppId, facet.FacetApp, facet.FidoType, facet.PartnerId);
                return true;
            });
        }

        /// <summary>Replaces the further origins of the tenant's app id by the ones given.</summary>
        public bool UpdateAllFidoFacetListApps(Connection conn, int partnerId, string appId, List<string> apps)
        {
            return Try(() =>
            {
                // the app id must be the tenant's; its row gives the FIDO type
                object fidoType = conn.Scalar("SELECT MIN([Fido Type]) FROM [FIDOFacetList] WHERE [Partner Id]=@p0 AND [AppId]=@p1", partnerId, appId);
                if (fidoType == null)
                {
                    LastError = "App id " + appId + " not found";
                    return false;
                }
                // drop the old origins, then add the new ones (the app id's own row stays)
                conn.Execute("DELETE FROM [FIDOFacetList] WHERE [Partner Id]=@p0 AND [AppId]=@p1 AND [Facet App]<>[AppId]", partnerId, appId);
                foreach (string app in apps)
                {
                    if (app != appId)
                    {
                        conn.Execute("INSERT INTO [FIDOFacetList] ([AppId],[Facet App],[Fido Type],[Partner Id]) VALUES (@p0,@p1,@p2,@p3)",
                            appId, app, fidoType, partnerId);
                    }
                }
                return true;
            });
        }

        /// <summary>Deletes the app id's further origins, and with includeAppId the app id itself.</summary>
        public bool DeleteFidoFacetListByAppId(Connection conn, int partnerId, string appId, short fidoType, bool includeAppId)
        {
            return Try(() =>
            {
                // the origins, or every row of the app id
                string sql = "DELETE FROM [FIDOFacetList] WHERE [Partner Id]=@p0 AND [AppId]=@p1 AND [Fido Type]=@p2" +
                             (includeAppId ? string.Empty : " AND [Facet App]<>[AppId]");
                conn.Execute(sql, partnerId, appId, fidoType);
                return true;
            });
        }
    }
}
