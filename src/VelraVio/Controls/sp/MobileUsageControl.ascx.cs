/*
 * Code-behind for a user control that shows a MobileUsage value as five checkboxes: OATH, push,
 * push with FIDO, passwordless and require credentials. SetMobileUsage writes a value into the
 * boxes and GetMobileUsageFlags reads it back, and the FIDO and passwordless options count only
 * while push is checked. The Show properties are applied only in the first, non-postback
 * Page_Load, so they must be set before it runs, whereas Editable takes effect at once.
 * MobileUsageChanged is raised by clicks on oath, push, FIDO or passwordless, and by every
 * SetMobileUsage call with a non-null value.
 */
using SyleLioClassLib.Constants;
using SyleLioClassLib.Utility;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace VelraVio.Controls.sp
{
    public partial class MobileUsageControl : System.Web.UI.UserControl
    {
        /// <summary>
        /// Raised with EventArgs.Empty. Every raiser checks for null first, so having no subscriber
        /// is allowed.
        /// </summary>
        public event EventHandler MobileUsageChanged = null;

        #region public properties
        /// <summary>
        /// Controls cbOath's visibility, and is read only on the first load.
        /// </summary>
        public bool ShowVisible { get; set; } = true;

        /// <summary>
        /// When false, push and both of its sub-options are hidden, whatever ShowPushFido and
        /// ShowPasswordless are set to.
        /// </summary>
        public bool ShowPush { get; set; } = true;

        public bool ShowPushFido { get; set; } = true;

        public bool ShowPasswordless { get; set; } = true;

        public bool ShowRequireCredentials { get; set; } = true;

        /// <summary>
        /// The setter goes through SetEditable, which updates the Enabled state of every checkbox
        /// immediately.
        /// </summary>
        public bool Editable 
        {
            get
            {
                return editable;
            }

            set
            {
                SetEditable(value);
            }
        }
#endregion

        #region public methods
        public void SetMobileUsageError()
        {
            lblMobileUsage.ForeColor = System.Drawing.Color.Red;
        }

        public void SetMobileUsageNormal()
        {
            lblMobileUsage.ForeColor = System.Drawing.Color.Black;
        }
#endregion

        #region private properties
        /// <summary>
        /// Starts as true, so a control that is never given an Editable value is editable.
        /// </summary>
        private bool editable = true;
#endregion

        #region private methods
        /// <summary>
        /// When enabling, FIDO and passwordless follow cbPush.Checked, so with push unchecked they
        /// stay disabled even though editable is true. Disabling turns all five boxes off but
        /// leaves their checked state unchanged.
        /// </summary>
        private void SetEditable(bool value)
        {
            editable = value;
            
            if(editable)
            {
                cbOath.Enabled = true;
                cbPush.Enabled = true;
                cbPushFido.Enabled = cbPush.Checked;
                cbPasswordless.Enabled = cbPush.Checked;
                cbRequireCredentials.Enabled = true;
            }
            else
            {
                cbOath.Enabled = false;
                cbPush.Enabled = false;
                cbPushFido.Enabled = false;
                cbPasswordless.Enabled = false;
                cbRequireCredentials.Enabled = false;
            }
        }

#endregion

        #region UI event handlers
        protected void Page_Load(object sender, EventArgs e)
        {
            // On postback, texts and visibility are left to view state, so Show properties changed
            // after the first load have no effect.
            if (IsPostBack)
                return;

            lblMobileUsage.Text = SyleLioMessageUtility.GetHtmlEncodedSystemMessage("ucMobileUsage_lblMobileUsage");
            cbOath.Text = SyleLioMessageUtility.GetHtmlEncodedSystemMessage("ucMobileUsage_cbOath");
            cbPush.Text = SyleLioMessageUtility.GetHtmlEncodedSystemMessage("ucMobileUsage_cbPush");
            cbPushFido.Text = SyleLioMessageUtility.GetHtmlEncodedSystemMessage("ucMobileUsage_cbPushFido");
            cbPasswordless.Text = SyleLioMessageUtility.GetHtmlEncodedSystemMessage("ucMobileUsage_cbPasswordless");
            cbRequireCredentials.Text = SyleLioMessageUtility.GetHtmlEncodedSystemMessage("ucMobileUsage_cbRequireCreds");

            cbOath.Visible = ShowVisible;

            cbPush.Visible = ShowPush;
            if(ShowPush)
            {
                cbPushFido.Visible = ShowPushFido;
                cbPasswordless.Visible = ShowPasswordless;
            }
            else
            {
                cbPushFido.Visible = false;
                cbPasswordless.Visible = false;
            }

            cbRequireCredentials.Visible = ShowRequireCredentials;

            // Applies the same rule as SetEditable, so a fresh editable control with push
            // unchecked starts with both sub-options disabled.
            if (editable)
            {
                cbPushFido.Enabled = cbPush.Checked;
                cbPasswordless.Enabled = cbPush.Checked;
            }
        }

        public void SetMobileUsageFlags(MobileUsage.FlagsEnum flags)
        {
            SetMobileUsage(new MobileUsage(flags));
        }

        /// <summary>
        /// A null value is ignored and raises no event.
        /// </summary>
        public void SetMobileUsage(MobileUsage mobileUsage)
        {
            if (mobileUsage == null)
                return;

            cbOath.Checked = mobileUsage.HasOath();

            // When the usage has no push, the push checkboxes are cleared and the sub-options
            // disabled, so a control reused for several records keeps no earlier push ticks.
            if (mobileUsage.HasPushYesNo())
            {
                cbPush.Checked = true;
                cbPushFido.Enabled = true;
                cbPushFido.Checked = mobileUsage.HasPushWithFido();
                cbPasswordless.Enabled = true;
                cbPasswordless.Checked = mobileUsage.HasPasswordless();
            }
            else
            {
                cbPush.Checked = false;
                cbPushFido.Enabled = false;
                cbPushFido.Checked = false;
                cbPasswordless.Enabled = false;
                cbPasswordless.Checked = false;
            }
            
            cbRequireCredentials.Checked = mobileUsage.RequireCredentials();

            // Also fires for changes made in code, so a handler cannot tell them apart from user
            // clicks.
            if(MobileUsageChanged != null)
                MobileUsageChanged(this, EventArgs.Empty);
        }

        public MobileUsage GetMobileUsage()
        {
            return new MobileUsage(GetMobileUsageFlags());
        }

        /// <summary>
        /// Example: with oath, push and passwordless checked and FIDO unchecked, the result is
        /// ALLOW_OATH | ALLOW_PUSH | ALLOW_PASSWORDLESS.
        /// </summary>
        public MobileUsage.FlagsEnum GetMobileUsageFlags()
        {
            // If no box is checked, the result stays zero.
            MobileUsage.FlagsEnum flags = (MobileUsage.FlagsEnum) 0;

            if(cbOath.Checked)
                flags = flags | MobileUsage.FlagsEnum.ALLOW_OATH;

            // FIDO and passwordless are added only under push. If push is unchecked, any leftover
            // tick on them is dropped.
            if(cbPush.Checked)
            {
                flags = flags | MobileUsage.FlagsEnum.ALLOW_PUSH;

                if (cbPushFido.Checked)
                    flags = flags | MobileUsage.FlagsEnum.ALLOW_PUSH_WITH_FIDO;

                if(cbPasswordless.Checked)
                    flags = flags | MobileUsage.FlagsEnum.ALLOW_PASSWORDLESS;
            }

            if(cbRequireCredentials.Checked)
                flags = flags | MobileUsage.FlagsEnum.REQUIRE_CREDENTIALS;

            return flags;
        }

        protected void cbOath_Clicked(object sender, EventArgs e)
        {
            if(MobileUsageChanged != null)
                MobileUsageChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unchecking push also clears both sub-options, so checking push again starts them
        /// unticked.
        /// </summary>
        protected void cbPush_Clicked(object sender, EventArgs evt)
        {
            if (cbPush.Checked)
            {
                cbPushFido.Enabled = true;
                cbPasswordless.Enabled = true;
            }
            else
            {
                cbPushFido.Enabled = false;
                cbPushFido.Checked = false;
                cbPasswordless.Enabled = false;
                cbPasswordless.Checked = false;
            }

            if (MobileUsageChanged != null)
                MobileUsageChanged(this, EventArgs.Empty);
        }

        protected void cbPushFido_Clicked(object sender, EventArgs e)
        {
            if (MobileUsageChanged != null)
                MobileUsageChanged(this, EventArgs.Empty);
        }

        protected void cbPasswordless_Clicked(object sender, EventArgs e)
        {
            if (MobileUsageChanged != null)
                MobileUsageChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the label text, which Page_Load sets to the HTML-encoded message on the first
        /// load.
        /// </summary>
        internal string GetLabel()
        {
            return lblMobileUsage.Text;
        }
#endregion
    }
}
