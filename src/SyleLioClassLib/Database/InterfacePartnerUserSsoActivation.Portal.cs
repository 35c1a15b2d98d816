/*
 * Stores a user's activation row through the given Connection. The insert creates the row and puts
 * its generated Id on the object, and the update rewrites the row by that Id, so the update needs
 * an inserted or loaded row. Neither method throws: each returns false on failure and keeps the
 * exception's message in LastError.
 */
using System;

namespace SyleLioClassLib.Database
{
    // The portal's user pages: a user's mobile SSO activation row.
    public partial class InterfacePartnerUserSsoActivation
    {
        /// <summary>Adds the activation row and sets its new Id.</summary>
        public bool InsertPartnerUserSsoActivation(Connection conn, TablePartnerUserSSOActivation activation)
        {
            try
            {
                // insert every column of the row
                LastError = string.Empty;
                // Id is assigned only after Insert returns, so on a failure the object keeps its
                // previous Id.
                activation.Id = conn.Insert(
                    "INSERT INTO [PartnerUserSSOActivation] ([Partner Id],[Partner User Id],[Recovery],[Password],[Provision Date],[Provision Client IP Address],[Unique Id],[Secure SSO Option],[SSO Name]) " +
                    "VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8)",
                    activation.PartnerId, activation.PartnerUserId, activation.Recovery, activation.Password, activation.ProvisionDate,
                    activation.ProvisionClientIPAddress, activation.UniqueId, activation.SecureSSOOption, activation.SSOName);
                return true;
            }
            catch (Exception ex)
            {
                // The message stays in LastError until the next call of either method clears it.
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>Saves the activation row (provisioning, activation code, SSO option and name, session token).</summary>
        public bool UpdatePartnerUserSSoActivation(Connection conn, TablePartnerUserSSOActivation activation)
        {
            try
            {
                // write every column but the keys
                LastError = string.Empty;
                // The row is matched by activation.Id alone, and the count of changed rows is not
                // checked, so true means only that Execute raised no exception.
                conn.Execute(
                    "UPDATE [PartnerUserSSOActivation] SET [Recovery]=@p0,[Password]=@p1,[Provision Date]=@p2,[Provision Client IP Address]=@p3,[Unique Id]=@p4," +
                    "[Secure SSO Option]=@p5,[SSO Name]=@p6,[SSO Mobile Session Token]=@p7,[Session Token Expiration]=@p8 WHERE [Id]=@p9",
                    activation.Recovery, activation.Password, activation.ProvisionDate, activation.ProvisionClientIPAddress, activation.UniqueId,
                    activation.SecureSSOOption, activation.SSOName, activation.SSOMobileSessionToken, activation.SessionTokenExpiration, activation.Id);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }
    }
}
