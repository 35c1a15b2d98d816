namespace VelraVio
{
    public partial class PartnerUserImport4
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.Label lblpdivImportSummary;
        protected global::System.Web.UI.WebControls.Label lblStartTime;
        protected global::System.Web.UI.WebControls.Label lblStartTimeData;
        protected global::System.Web.UI.WebControls.Label lblEndTime;
        protected global::System.Web.UI.WebControls.Label lblEndTimeData;
        protected global::System.Web.UI.WebControls.Label lblFileName;
        protected global::System.Web.UI.WebControls.Label lblFileNameData;
        protected global::System.Web.UI.WebControls.Label lblTotalRecords;
        protected global::System.Web.UI.WebControls.Label lblTotalRecordsData;
        protected global::System.Web.UI.WebControls.Label lblUserRecordsAdded;
        protected global::System.Web.UI.WebControls.Label lblUserRecordsAddedData;
        protected global::System.Web.UI.WebControls.Label lblUserRecordsUpdated;
        protected global::System.Web.UI.WebControls.Label lblUserRecordsUpdatedData;
        protected global::System.Web.UI.WebControls.Label lblUserRecordsWithErrors;
        protected global::System.Web.UI.WebControls.Label lblUserRecordsWithErrorsData;
        protected global::System.Web.UI.WebControls.Label lblEmailErrorCount;
        protected global::System.Web.UI.WebControls.Label lblEmailErrorCountData;
        protected global::System.Web.UI.WebControls.Label lblEmailMissingCount;
        protected global::System.Web.UI.WebControls.Label lblEmailMissingCountData;
        protected global::System.Web.UI.WebControls.Label lbllEmailSuccessCount;
        protected global::System.Web.UI.WebControls.Label lbllEmailSuccessCountData;
        protected global::System.Web.UI.WebControls.Button btnClose;
        protected global::System.Web.UI.WebControls.Label lblErorListHeader;
        protected global::System.Web.UI.WebControls.PlaceHolder ErrorMap;
    }
}
