/*
 * Shows a print matrix card job for adding or updating. The job id and an optional device id are
 * read from the query string on first load and carried through postbacks in view state.
 * SetDataFields loads the job and its print matrix card record and fills the fields.
 * btnAction_Click inserts a new job or updates an existing one from the form, then reloads the
 * fields. A session bound to a partner is redirected to jobs.aspx for a job of another partner. A
 * session whose partner is -1 picks the partner of a new job from a drop-down.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib.Database;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;

namespace VelraVio
{
    public partial class JobPrintDetail : spCommonPage
    {
        /// <summary>
        /// Returns the job id of this request, which is -1 in add mode.
        /// </summary>
        public int Id
        {
            get { return _id; }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(this.GetType().Name);

            if (!IsPostBack)
            {
                _partnerId = m_ospSession.PartnerId;
                // The partner, id and device id are saved in view state on first load because the
                // fields reset on each request. The postback branch below reads them back.
                ViewState["PartnerId"] = _partnerId;

                // determine if there is an id query string

                string idStr = Request.QueryString["Id"];

                if (!idStr.IsNullOrEmpty())
                {
                    // A value that makes ToInt32 throw is ignored. _id then stays -1, so the page
                    // opens in add mode.
                    try
                    {
                        _id = idStr.ToInt32();
                    }
                    catch
                    {
                    }
                }

                ViewState["Id"] = _id;

                string devIdStr = Request.QueryString["DevId"];

                if (!devIdStr.IsNullOrEmpty())
                {
                    try
                    {
                        // DevId is handled the same way. A bad or missing value keeps -1, and the
                        // page then shows the Add/Update button instead of the print button.
                        _deviceId = devIdStr.ToInt32();
                    }
                    catch
                    {
                    }
                }

                ViewState["DeviceId"] = _deviceId;

                // Only a new job in a session with no partner gets the partner drop-down.
                // LoadPartners also sets _partnerId to the first listed partner.
                if (_id == -1 && _partnerId == -1)
                {
                    lblClient.Text = GetSystemMessage("GEN_LabelPartner");
                    LoadPartners();
                }

                vldDescription.Text = GetSystemMessage("GEN_FieldRequired");
                vldUnits.Text = GetSystemMessage("GEN_FieldRequired");

                btnActionClose.Text = GetSystemMessage("GEN_ButtonCancel");

                // show a print button when a device is given, otherwise an add/update button

                if (_deviceId != -1)
                {
                    btnActionPrint.Visible = true;
                    btnActionPrint.Text = GetSystemMessage("GEN_ButtonPrint");
                }
                else
                {
                    btnAction.Visible = true;
                    btnAction.Text = GetSystemMessage(_id != -1 ? "GEN_ButtonUpdate" : "GEN_ButtonAdd");
                }

                // In update mode only the type and status labels are set here. In add mode the
                // date, description, units, serial number and updater labels are set.
                if (_id != -1)
                {
                    lblJobType.Text = GetSystemMessage("frmTitleJobPrintDetail_aspxLabelJobTypeTotal");
                    lblJobStatus.Text = GetSystemMessage("frmTitleJobPrintDetail_aspxLabelJobStatus");
                }
                else
                {
                    lblCreated_On.Text = GetSystemMessage("frmTitleJobPrintDetail_aspxLabelCreatedOn");
                    lblDescription.Text = GetSystemMessage("frmTitleJobPrintDetail_aspxLabelDescription");
                    lblLast_Updated.Text = GetSystemMessage("frmTitleJobPrintDetail_aspxLabelLastUpdated");
                    lblLast_Updated_By.Text = GetSystemMessage("frmTitleJobPrintDetail_aspxLabelLastUpdatedBy");
                    lblUnits.Text = GetSystemMessage("frmTitleJobPrintDetail_aspxLabelUnits");
                    lblSerialNumber.Text = GetSystemMessage("frmTitleJobPrintDetail_aspxLabelPrintedStartSN");
                }

                // Loads the stored job when _id is set, or prepares the empty add form when it is
                // -1.
                SetDataFields(_id);
            }
            else
            {
                // These casts rely on first load having stored all three keys.
                _id = (Int32)ViewState["Id"];
                _partnerId = (Int32)ViewState["PartnerId"];
                _deviceId = (Int32)ViewState["DeviceId"];
            }

            // The job tab's sub-tab follows the mode: New for -1, Update otherwise.
            SetCurrentTab(NavigationTabs.m_JobTab, _id == -1 ? NavigationTabs.m_JobTabNew : NavigationTabs.m_JobTabUpdate);

            SetPageTitle();
        }

        protected void btnAction_Click(object sender, EventArgs e)
        {
            Connection conn = new Connection();
            InterfaceJob jobIface = new InterfaceJob();

            TableJobPrintMatrixCards jobCards = new TableJobPrintMatrixCards();
            TableJob jb = new TableJob();

            // Taken from view state first. In update mode jb is replaced by the stored job. In add
            // mode it keeps this value, which is -1, because the add branch runs only when _id is
            // -1.
            jb.Id = (Int32)ViewState["Id"];

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    // existing job
                    if (_id != -1)
                    {
                        // find exising
                        jb = jobIface.FindJobById(conn, _id);

                        if (jb == null)
                        {
                            DisplayFormErrorMsg(jobIface.GetLastError(), System.Drawing.Color.Red, null);
                        }
                        else if (m_ospSession.PartnerId != -1 && jb.PartnerId != m_ospSession.PartnerId)
                        {
                            // Redirect with false does not stop the method, so SetPageTitle and
                            // SetDataFields still run after it. SetDataFields then finds the same
                            // partner mismatch and redirects again.
                            Response.Redirect("jobs.aspx", false);
                        }
                        else
                        {
                            // The print matrix card record is loaded and sent back with the job.
                            // GetControls copies the form into the job only when that record was
                            // found.
                            jobCards = jobIface.FindPrintMatrixCardJobById(conn, _id);

                            if (jobCards == null)
                            {
                                DisplayFormErrorMsg(jobIface.GetLastError(), System.Drawing.Color.Red, null);
                            }
                            else
                            {
                                GetControls(jb);
                            }

                            // update job information
                            if (jobIface.UpdatePrintMatrixCardJob(conn, jb, jobCards))
                            {
                                DisplayFormErrorMsg(GetSystemMessage("GEN_DataUpdatedSuccessfully"), System.Drawing.Color.Green, null);
                            }
                            else
                            {
                                DisplayFormErrorMsg(jobIface.GetLastError(), System.Drawing.Color.Red, null);
                            }
                        }
                    }
                    else // new job
                    {
                        // GetControls sees _id == -1 and sets the partner, both timestamps, and a
                        // type and status of 0 on the new job.
                        GetControls(jb);
                        // update job information

                        if (jobIface.InsertPrintMatrixCardJob(conn, jb, jobCards) == true)
                        {
                            DisplayFormErrorMsg(GetSystemMessage("GEN_DataAddedSuccessfully"), System.Drawing.Color.Green, null);

                            // The id now held by jb becomes the page's id. Storing it in view
                            // state puts later postbacks into update mode, and the chosen partner
                            // is kept with it.
                            _id = jb.Id;
                            ViewState["Id"] = _id;
                            ViewState["PartnerId"] = _partnerId;
                        }
                        else
                        {
                            DisplayFormErrorMsg(jobIface.GetLastError(), System.Drawing.Color.Red, null);
                        }
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, null);
                }
            }
            catch (Exception exc)
            {
                DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, null);
            }
            finally
            {
                conn.CloseConnection();
            }

            // SetPageTitle and SetDataFields use the _id set above, so after a successful add the
            // page shows the update title and the saved values.
            SetPageTitle();
            SetDataFields(_id);
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            Response.Redirect("jobs.aspx", false);
        }

        protected void btnActionPrint_Click(object sender, EventArgs e)
        {
        }

        // ==============================================================================

        protected void ddlClientData_SelectedIndexChanged(Object sender, EventArgs e)
        {
            // Kept in view state so the Add postback uses the partner the user chose.
            _partnerId = ddlClientData.SelectedValue.ToInt32();
            ViewState["PartnerId"] = _partnerId;
        }

        // control functions - update db tables with front end data

        protected void GetControls(TableJob job)
        {
            // One timestamp serves both CreatedOn and LastUpdated, so they are equal on a new job.
            // For an existing job, only the description and the updater's first and last name are
            // copied from the form.
            DateTime theTime = DateTime.Now;

            if (_id == -1)
            {
                job.PartnerId = _partnerId;
                job.CreatedOn = theTime;
                job.LastUpdated = theTime;
                job.Type = 0;
                job.Status = 0;
            }

            job.Description = tbxDescriptionData.Text;

            // update user data

            job.LastUpdatedByFirstName = m_ospSession.CurrentUser.FirstName;
            job.LastUpdatedByLastName = m_ospSession.CurrentUser.LastName;
        }

        // these load/set functions are called by the application

        private void LoadPartners()
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    SyleLioControlUtility.PopulatePartner(conn, ddlClientData, -1, false);

                    ddlClientData.SelectedIndex = 0;
                    // The first partner in the list becomes the default, so a partner is set even
                    // if the user never changes the selection. It is kept in ViewState, so the
                    // postback of Add restores it.
                    _partnerId = ddlClientData.SelectedValue.ToInt32();
                    ViewState["PartnerId"] = _partnerId;
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, null);
                }
            }
            catch (Exception exc)
            {
                DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, null);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        private void SetControls(TableJob job)
        {
            // In add mode there is no stored job to show, so the display fields keep their current
            // values.
            if (_id == -1)
            {
                return;
            }

            // Dates are shown with the server's default DateTime formatting.
            tbxCreated_OnData.Text = job.CreatedOn.ToString();
            tbxLast_UpdatedData.Text = job.LastUpdated.ToString();

            tbxJobStatus.Text = WebUtil.GetJobStatusString(job.Status.Value);
            tbxJobType.Text = WebUtil.GetJobTypeString(job.Type.Value);

            // The updater's first and last name are joined by Util.CreateFullUserName into one
            // display value.
            tbxLast_Updated_ByData.Text = Util.CreateFullUserName(job.LastUpdatedByFirstName, job.LastUpdatedByLastName);
            tbxDescriptionData.Text = job.Description.ToString();
        }

        private void SetDataFields(int jobId)
        {
            Connection conn = new Connection();
            InterfaceJob jobIface = new InterfaceJob();

            // A new job belongs to the page's partner.
            TableJob job = new TableJob { PartnerId = _partnerId };

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    if (jobId != -1)
                    {
                        // Update mode reloads the job. The print matrix card lookup only decides
                        // whether the fields are filled, and its result is not kept.
                        job = jobIface.FindJobById(conn, jobId);

                        if (job != null)
                        {
                            // A session whose partner is -1 may open any job. Otherwise the job's
                            // partner must match the session's partner.
                            if (m_ospSession.PartnerId != -1 && job.PartnerId != m_ospSession.PartnerId)
                            {
                                Response.Redirect("jobs.aspx", false);
                            }
                            else if (jobIface.FindPrintMatrixCardJobById(conn, jobId) != null)
                            {
                                SetControls(job);
                            }
                            else
                            {
                                DisplayFormErrorMsg(jobIface.GetLastError(), System.Drawing.Color.Red, null);
                            }
                        }
                        else
                        {
                            DisplayFormErrorMsg(jobIface.GetLastError(), System.Drawing.Color.Red, null);
                        }
                    }
                    else
                    {
                        // In add mode the job is a fresh TableJob of the page's partner, and
                        // SetControls returns at once because _id is -1.
                        if (_partnerId != -1 && job.PartnerId != _partnerId)
                        {
                            Response.Redirect("jobs.aspx", false);
                        }
                        else
                        {
                            SetControls(job);
                        }
                    }
                }
                else
                {
                    // Connection failures and exceptions both end as a red form message, and the
                    // fields stay unfilled.
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, null);
                }
            }
            catch (Exception exc)
            {
                DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, null);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Runs again after each save so the title, header and button text follow _id. It also
        /// replaces the button text set in Page_Load.
        /// </summary>
        private void SetPageTitle()
        {
            if (_id != -1)
            {
                Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleJobPrintDetailUpdate_aspx");
                lblPageHeader.Text = GetSystemMessage("frmTitleJobDetailUpdate_aspx");
                btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
            }
            else
            {
                Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleJobPrintDetailAdd_aspx");
                lblPageHeader.Text = GetSystemMessage("frmTitleJobPrintDetailAdd_aspx");
                btnAction.Text = GetSystemMessage("GEN_ButtonAdd");
            }
        }

        // class variables

        private int _deviceId = -1;
        /// <summary>
        /// All three fields use -1 for no value. No job id means add mode, no device id means the
        /// Add/Update button is shown, and a partner of -1 means no partner has been chosen.
        /// </summary>
        private int _id = -1;
        private int _partnerId = -1;

    } // class
} // namespace
