namespace SyleLioClassLib.Enums
{
    /// <summary>
    /// What a portal delete dialog removes. The grid scripts post the tbl_* names (serverui.aspx);
    /// the pages name the same kinds in their own words, which are aliases of one value.
    /// </summary>
    public enum DeleteDialogItemEnum
    {
        tb_company = 1,
        PartnerClient = tb_company,
        tbl_user = 2,
        User = tbl_user,
        tbl_mobile_device = 3,
        Device = tbl_mobile_device,
        Devices = tbl_mobile_device,
        DeviceId = tbl_mobile_device,
        Token = tbl_mobile_device,
        tbl_fido_device = 4,
        tbl_batch = 5,
        DevcieBatches = tbl_batch,
        tbl_groups = 6,
        Group = tbl_groups,
        Groups = tbl_groups,
        tbl_spAdmin_partner_api = 7,
        ApiKeyPartnerIdentifier = tbl_spAdmin_partner_api,
        tbl_spAdmin_audit_trail = 8,
        AuditEntry = tbl_spAdmin_audit_trail,
        tbl_sso_policies = 9,
        ClientSsoPolicy = tbl_sso_policies,
        tbl_sso_roles = 10,
        ClientSsoRole = tbl_sso_roles,
        tbl_sso_app_templates = 11,
        SsoApps = tbl_sso_app_templates,
        tbl_sso_apps = 12,
        Saml2CustomApp = tbl_sso_apps
    }
}
