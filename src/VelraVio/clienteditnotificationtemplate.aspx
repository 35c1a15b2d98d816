<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="frmClientEditNotificationTemplate.aspx.cs" Inherits="VelraVio.ClientEditNotificationTemplate" ValidateRequest="false" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <script type="text/javascript">
        // Puts the chosen placeholder into the body at the cursor.
        function insertPlaceholder() {
            var list = document.getElementById('<%= ddlPlaceholders.ClientID %>');
            var body = document.getElementById('<%= tbxBody.ClientID %>');
            if (!list || !body || !list.value) { return false; }
            var start = body.selectionStart || 0, end = body.selectionEnd || 0;
            body.value = body.value.substring(0, start) + list.value + body.value.substring(end);
            updateCharCount();
            return false;
        }
        // Shows the HTML body as a page of its own.
        function previewHtml() {
            var body = document.getElementById('<%= tbxBody.ClientID %>');
            var preview = window.open('', 'templatepreview', 'width=800,height=600,scrollbars=yes');
            if (preview && body) { preview.document.open(); preview.document.write(body.value); preview.document.close(); }
            return false;
        }
        // Counts the body's characters against the transport's limit.
        function updateCharCount() {
            var body = document.getElementById('<%= tbxBody.ClientID %>');
            var count = document.getElementById('<%= lblCharCount.ClientID %>');
            if (body && count) { count.innerHTML = count.innerHTML.replace(/^\d+/, body.value.length); }
        }
    </script>
    <h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
    <p>
        <asp:LinkButton ID="btlSave" runat="server" OnClick="btnSave_Click" /> |
        <asp:LinkButton ID="btlClose" runat="server" OnClick="btnCancel_Click" />
    </p>
    <asp:Panel ID="pnlAccessDenied" runat="server" Visible="false">
        <asp:Label ID="lblAccessDenied" runat="server" ForeColor="Red" />
    </asp:Panel>
    <asp:Panel ID="pnlEditor" runat="server">
        <fieldset>
            <legend><asp:Label ID="lblTemplateInfoHeader" runat="server" /></legend>
            <table>
                <tr><td><asp:Label ID="lblTenantLabel" runat="server" /></td>
                    <td><asp:TextBox ID="tbxTenantName" runat="server" ReadOnly="true" />
                        <asp:DropDownList ID="ddlPartner" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlPartner_SelectedIndexChanged" Visible="false" /></td></tr>
                <tr><td><asp:Label ID="lblTemplateNameLabel" runat="server" /></td><td><asp:TextBox ID="tbxTemplateName" runat="server" Columns="50" /></td></tr>
                <tr><td><asp:Label ID="lblTemplateCodeLabel" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlTemplateCode" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlTemplateCode_SelectedIndexChanged" /></td></tr>
                <tr><td><asp:Label ID="lblNotificationTypeLabel" runat="server" /></td><td><asp:TextBox ID="tbxNotificationType" runat="server" ReadOnly="true" /></td></tr>
                <tr><td><asp:Label ID="lblIsDefaultLabel" runat="server" /></td>
                    <td><asp:CheckBox ID="chkIsDefault" runat="server" /> <asp:Label ID="lblIsDefaultHelp" runat="server" Text="The template of its code that messages are sent with." /></td></tr>
                <tr><td><asp:Label ID="lblIsActiveLabel" runat="server" /></td><td><asp:CheckBox ID="chkIsActive" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblContentFormatLabel" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlContentFormat" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlContentFormat_SelectedIndexChanged" /></td></tr>
            </table>
        </fieldset>
        <asp:Panel ID="pnlEmailFields" runat="server">
            <fieldset>
                <legend><asp:Label ID="lblEmailSettingsHeader" runat="server" /></legend>
                <table>
                    <tr><td><asp:Label ID="lblFromNameLabel" runat="server" /></td><td><asp:TextBox ID="tbxFromName" runat="server" Columns="50" /></td></tr>
                    <tr><td><asp:Label ID="lblFromAddressLabel" runat="server" /></td><td><asp:TextBox ID="tbxFromAddress" runat="server" Columns="50" /></td></tr>
                    <tr><td><asp:Label ID="lblSubjectLabel" runat="server" /></td><td><asp:TextBox ID="tbxSubject" runat="server" Columns="80" /></td></tr>
                </table>
            </fieldset>
        </asp:Panel>
        <fieldset>
            <legend><asp:Label ID="lblBodyLabel" runat="server" /></legend>
            <asp:TextBox ID="tbxBody" runat="server" TextMode="MultiLine" Rows="14" Columns="100" onkeyup="updateCharCount();" /><br />
            <asp:Label ID="lblCharCount" runat="server" /><br />
            <asp:Label ID="lblPlaceholdersLabel" runat="server" />
            <asp:DropDownList ID="ddlPlaceholders" runat="server" />
            <asp:Button ID="btnInsertPlaceholder" runat="server" Text="Insert" OnClientClick="return insertPlaceholder();" UseSubmitBehavior="false" />
            <asp:Label ID="lblPlaceholderHelp" runat="server" Text="Placeholders are written {{name}} and filled when the message is sent." />
        </fieldset>
        <p>
            <asp:Button ID="btnSave" runat="server" OnClick="btnSave_Click" />
            <asp:Button ID="btnCancel" runat="server" OnClick="btnCancel_Click" />
            <asp:Button ID="btnResetDefault" runat="server" OnClick="btnResetDefault_Click" />
            <asp:Button ID="btnPreviewHtml" runat="server" Text="Preview" OnClientClick="return previewHtml();" UseSubmitBehavior="false" />
            <asp:Button ID="btnSendTest" runat="server" OnClick="btnSendTest_Click" />
        </p>
    </asp:Panel>
</asp:Content>
