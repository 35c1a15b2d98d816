/*
 * Answers a heartbeat request by handing the current HTTP context to HealthMonitor.CheckHeartBeat
 * on each page load, and creates one traced SPLog for the whole type.
 */
using System;
using SyleLioClassLib.Monitor;
using SoltaVex.Logger;

namespace AuthServerAPIHTML
{
	public partial class CheckServerHeartBeat : System.Web.UI.Page
	{
		static CheckServerHeartBeat()
		{
			Log = new SPLog(delegate(string errorMessage) { });			
			Log.TraceOn = true;
		}

		protected void Page_Load(object sender, EventArgs e)
		{			
			this.ProcessRequest();
		}

		private void ProcessRequest()
		{
			HealthMonitor.CheckHeartBeat(this.Context);
		}

		private static readonly SPLog Log;	
	
	}
}
