<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="manageclientcustomizeorpowershellscript.aspx.cs" Inherits="VelraVio.ClientCustomizeSsoDownloadCert" %>
<form id="form1" runat="server"></form>
