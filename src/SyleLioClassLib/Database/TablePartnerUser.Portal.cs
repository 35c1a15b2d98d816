using System;
using System.Data;
using ElsaRix.Types;

namespace SyleLioClassLib.Database
{
    // The portal's user pages: a user's phone number for display, a user looked up by login name.
    public partial class TablePartnerUser
    {
        /// <summary>The cell phone number parsed (default region US), or null when it is empty or no valid number.</summary>
        public PhoneNumber CellPhoneNumber
        {
            get
            {
                if (string.IsNullOrEmpty(CellPhone))
                {
                    return null;
                }
                return PhoneNumber.TryCreate(CellPhone, "US").phoneNumber;
            }
        }

        /// <summary>The user is a tenant administrator (SyleLioUserRoleUtility.IsUserAdmin).</summary>
        public bool IsUserAdmin()
        {
            return SyleLioUserRoleUtility.IsUserAdmin(this);
        }

        /// <summary>
        /// Loads the tenant's user of this login name into this object; false when the tenant has
        /// no such user.
        /// </summary>
        public bool SelectLogonUserEx(Connection conn, int partnerId, string loginName)
        {
            // the tenant's user of that login name
            DataTable table = conn.Select("SELECT * FROM [PartnerUser] WHERE [Partner Id]=@p0 AND [Login Name]=@p1", partnerId, loginName);
            if (table.Rows.Count == 0)
            {
                return false;
            }

            // copy the row's values into this object
            TablePartnerUser found = RowMapper.Map<TablePartnerUser>(table.Rows[0]);
            foreach (System.Reflection.PropertyInfo property in typeof(TablePartnerUser).GetProperties())
            {
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                {
                    property.SetValue(this, property.GetValue(found));
                }
            }
            return true;
        }
    }
}
