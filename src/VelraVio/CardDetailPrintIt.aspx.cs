/*
 * Renders a printable matrix card grid in a popup for the device id held in
 * Session["FilterDeviceId"]. Page_Load sets the thread culture from the browser's first language,
 * resolves the partner and device ids on the first request and keeps both in ViewState for
 * postbacks. SetDataFields loads the device and shows a red message for users outside the admin
 * roles, for another partner's device when the user is not a super-admin, and for any non-matrix
 * device. Otherwise it hands the device to SetControls, which builds a header row and one table
 * row per matrix row into phBuildGrid. Page_Load returns before any of this when no session object
 * is stored.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Threading;
using System.Globalization;

using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Models;
using DeviceTypes = SyleLioClassLib.Enums.DeviceTypesEnum;

namespace VelraVio
{
	public partial class CardDetailPrintIt : spCommonPage
	{
		/// <summary>
		/// -1 means no device id; SetDataFields redirects to home.aspx for it instead of loading
		/// anything.
		/// </summary>
		private int _id = -1;
		private int _partnerId = -1;

		//--------------------------------------------------------------------
		private void Page_Load(object sender, EventArgs e)
		{
			// Without the session object m_ospSession stays unset, so the page stops here and
			// renders no grid, message or title.
			if (Session[spSession.SESSION_CONST] == null)
			    return;

			m_ospSession = (spSession)Session[spSession.SESSION_CONST];
			if ((Request.UserLanguages != null) && (Request.UserLanguages.Length > 0)) 
			{
				// The first Accept-Language entry sets formatting and resource lookup.
				try
				{
					// the first tag without its quality suffix (";q=0.8")
					string language = Request.UserLanguages[0].Split(';')[0];
					// CreateSpecificCulture turns a neutral tag such as "de" into a specific
					// culture for number and date formatting, while the UI culture keeps the tag
					// as sent.
					Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(language);
					Thread.CurrentThread.CurrentUICulture= new CultureInfo(language);
				}
				catch (CultureNotFoundException)
				{
					// a wildcard or unknown tag leaves the culture as it is
				}
			}

			if (!IsPostBack)
			{
                if (Session["FilterPartnerId"] != null)
                {
                    this._partnerId = (int)Session["FilterPartnerId"];
                }
                else
                {
                    this._partnerId = m_ospSession.CurrentUser.PartnerId;
                }

                // A super-admin keeps the partner chosen in the filter; for every other user the
                // session's partner replaces it, whatever the filter held.
                if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                {
                    this._partnerId = m_ospSession.PartnerId;
                }
                this.ViewState["PartnerId"] = this._partnerId;
				
				#region " get find params"
				if (Session["FilterDeviceId"] != null)
				{
					try 
					{
						// A session value that is not a boxed int throws here and is swallowed,
						// leaving _id at -1, which SetDataFields turns into a redirect to
						// home.aspx.
						this._id  = (int)Session["FilterDeviceId"];
					}
					catch (System.Exception) 
					{
						// intentionally left blank
					}	
				}	
				#endregion
			
				// Saved so that postbacks restore both ids from ViewState instead of reading the
				// session again.
				this.ViewState["Id"] = this._id;

				SetDataFields(this._id);

                btnActionClose.Text = GetSystemMessage("GEN_ButtonClose");
                btnAction.Text = GetSystemMessage("GEN_ButtonPrint");
			}
			else
			{
				this._id = (int)this.ViewState["Id"];
                this._partnerId = (int)this.ViewState["PartnerId"];
			}
			SetPageTitle();
		}

		//--------------------------------------------------------------------
		protected void SetControls(TableDevice device)
		{
            lblSerialNumber.Text = device.PrintedSerialNumber;
            
            // Value throws if either dimension is null; the exception reaches the catch in
            // SetDataFields, which shows its message.
            short maxColumn = device.MatrixColumns.Value;
            short maxRow = device.MatrixRows.Value;

            string rowHeaderScheme = device.MatrixRowHeader;

            // Header row: an empty corner cell followed by the column numbers, e.g. maxColumn 3
            // gives blank, 1, 2, 3.
            TableRow tr = new TableRow();
            for (int i = 0; i < maxColumn + 1; i++)
            {
                TableCell c = new TableCell();
                Label label = new Label();
                label.Text = i == 0 ? "&nbsp" : i.ToString();
                c.Controls.Add(label);
                tr.Controls.Add(c);
            }

            phBuildGrid.Controls.Add(tr);

            // Values are consumed left to right, row by row, so at least maxRow * maxColumn
            // entries are needed; e.g. 2 rows, 3 columns and "a-b-c-d-e-f" give a, b, c in the
            // first row and d, e, f in the second. Too few entries throw IndexOutOfRangeException.
            string[] theMatrixElements = device.MatrixCardValue.Split('-');
            int index = 0;
            for (int rowIndex = 0; rowIndex < maxRow; rowIndex++)
            {
                tr = new TableRow();
                for (int colIndex = 0; colIndex < maxColumn + 1; colIndex++)
                {
                    TableCell c = new TableCell();
                    Label label = new Label();

                    if (colIndex == 0)
                    {
                        // Each row header is the character at the same position in
                        // MatrixRowHeader, so that string needs at least maxRow characters.
                        label.Text = rowHeaderScheme[rowIndex].ToString();
                    }
                    else
                    {
                        label.Text = theMatrixElements[index];
                        index++;
                    }
                    c.Controls.Add(label);
                    tr.Controls.Add(c);
                }

                phBuildGrid.Controls.Add(tr);
            }
		}

		//--------------------------------------------------------------------
		private void SetDataFields(int deviceId)
		{
			Connection connection = new Connection();
			InterfaceDevice dbDevice = new InterfaceDevice();

			try 
			{
				if (connection.Connect(false))
				{
					connection.OpenConnection();

					// -1 means no device was given; the redirect passes false, so the response is
					// not ended and the finally block still closes the connection.
					if (deviceId != -1)
					{
						TableDevice device = dbDevice.FindDeviceById(connection, deviceId);
						if (device != null)
						{
                            // A user outside the admin roles that the card's detail page admits gets
                            // the same in-page message, since this popup can be opened directly.
                            if (!CheckRole(SyleLioUserRoleUtility.GetAdminRoleList()))
                            {
                                WriteRoleViolationAudit(this.GetType().Name);
                                this.PrintMessage.Text = GetSystemMessage("frmTitleCardDetailPrintIt_aspxMsgInvalidRequest");
                                this.PrintMessage.ForeColor = System.Drawing.Color.Red;
                                return;
                            }

                            // Non-super-admins may print only devices of their own user's partner;
                            // the comparison uses CurrentUser.PartnerId, not the partner id
                            // resolved in Page_Load.
                            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                            {
                                if (device.PartnerId.Value != m_ospSession.CurrentUser.PartnerId)
                                {
                                    this.PrintMessage.Text = GetSystemMessage("frmTitleCardDetailPrintIt_aspxMsgInvalidRequest");
                                    this.PrintMessage.ForeColor = System.Drawing.Color.Red;
                                    return;
                                }
                            }

                            // Only matrix cards have a grid to print, so any other type gets the
                            // same message.
                            if (device.DeviceType != (int)DeviceTypes.MatrixCard)
                            {
                                this.PrintMessage.Text = GetSystemMessage("frmTitleCardDetailPrintIt_aspxMsgInvalidRequest");
                                this.PrintMessage.ForeColor = System.Drawing.Color.Red;
                                return;                                
                            }

                            SetControls(device);
						}
						else
						{
							// A null result means the lookup found nothing or failed, so the
							// interface's last error is shown.
							this.PrintMessage.Text = dbDevice.GetLastError();
							this.PrintMessage.ForeColor = System.Drawing.Color.Red;
						}
					}
					else
						Response.Redirect("home.aspx", false);
				}
				else
				{
					// When Connect fails, its last error replaces the grid.
					this.PrintMessage.Text = connection.GetLastError();
					this.PrintMessage.ForeColor = System.Drawing.Color.Red;
				}
			}
			catch (System.Exception ex) 
			{
				// Any exception, including those from SetControls, is shown as text in the page
				// instead of an error page.
				this.PrintMessage.Text = ex.Message;
				this.PrintMessage.ForeColor = System.Drawing.Color.Red;
			}
			finally 
			{
				// Runs after each early return above as well.
				connection.CloseConnection();
			}
		}

		//--------------------------------------------------------------------
		private void SetPageTitle()
		{
			Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleCardDetailPrintIt_aspx");
		}
	}
}
