<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="SyleLioIdSpinner.ascx.cs" Inherits="VelraVio.Controls.SyleLioIdSpinner" %>
<asp:Image ID="imgUpdateProgress" runat="server" ImageUrl="~/images/icons-mini/spinner.png" AlternateText="Loading..." CssClass="spinner" />
