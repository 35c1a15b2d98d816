<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ClientCustomizeUaf.aspx.cs" Inherits="VelraVio.ClientCustomizeUaf" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <p><asp:Label ID="lblClient" runat="server" /> <asp:DropDownList ID="ddlClient" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClient_SelectedIndexChanged" /></p>
    <h2><asp:Label ID="lblpdivPolicyMatchCriteria" runat="server" /></h2>
    <p><asp:TextBox ID="tbxPolicyJson" runat="server" TextMode="MultiLine" Rows="20" Columns="100" /></p>
    <p>
        <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
        <asp:Button ID="btnPaste" runat="server" OnClick="btnPaste_Click" />
    </p>
    <script type="text/javascript">
        // puts the clipboard's text into the policy box
        function pasteFromClipboard() {
            navigator.clipboard.readText().then(function (text) {
                document.getElementById('<%= tbxPolicyJson.ClientID %>').value = text;
            });
        }
    </script>
</asp:Content>
