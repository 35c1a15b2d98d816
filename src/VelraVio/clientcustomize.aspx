<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="clientcustomize.aspx.cs" Inherits="VelraVio.ClientCustomize" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <script type="text/javascript">
        // The ticked template rows go to the server as a comma list in hdnCheckedEmailIds.
        function collectCheckedTemplates(className, hiddenId) {
            var ids = [];
            var boxes = document.querySelectorAll('input.' + className);
            for (var i = 0; i < boxes.length; i++) { if (boxes[i].checked) { ids.push(boxes[i].getAttribute('data-id')); } }
            document.getElementById(hiddenId).value = ids.join(',');
        }
        function check_all() {
            var boxes = document.querySelectorAll('input.template-check');
            var state = boxes.length > 0 && !boxes[0].checked;
            for (var i = 0; i < boxes.length; i++) { boxes[i].checked = state; }
            collectCheckedTemplates('template-check', '<%= hdnCheckedEmailIds.ClientID %>');
        }
        document.addEventListener('change', function (e) {
            if (e.target.classList && e.target.classList.contains('template-check')) {
                collectCheckedTemplates('template-check', '<%= hdnCheckedEmailIds.ClientID %>');
            }
        });
    </script>
    <h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
    <p>
        <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" /> |
        <asp:LinkButton ID="btlClose" runat="server" OnClick="btnAction_Close" />
    </p>
    <fieldset>
        <legend><asp:Label ID="lblpdivSMTPSettings" runat="server" /></legend>
        <asp:CheckBox ID="chkSetCustomSMTP" runat="server" AutoPostBack="true" OnCheckedChanged="chkSetCustomSMTP_CheckedChanged" /><br />
        <asp:Label ID="lblSmtpWebConfigNote" runat="server" />
        <asp:PlaceHolder ID="phCustomSmtpFields" runat="server">
            <table>
                <tr><td><asp:Label ID="lblSMTPHost" runat="server" /></td><td><asp:TextBox ID="tbxSMTPServerHost" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblSMTPPort" runat="server" /></td><td><asp:TextBox ID="tbxSMTPPort" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblSMTPUsername" runat="server" /></td><td><asp:TextBox ID="tbxSMTPUsername" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblSMTPPassword" runat="server" /></td><td><asp:TextBox ID="tbxSMTPPassword" runat="server" />
                    <asp:ImageButton ID="btnShowPassword" runat="server" ImageUrl="images/icons-mini/view_black_white.png" AlternateText="Show" OnClick="btnShowPassword_Click" /></td></tr>
            </table>
        </asp:PlaceHolder>
        <p><asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" /></p>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lblpdivEmailSettings" runat="server" /></legend>
        <p>
            <asp:LinkButton ID="hplNewEmailTemplate" runat="server" OnClick="hplNewEmailTemplate_Click" /> |
            <asp:LinkButton ID="hplDeleteSelected" runat="server" OnClick="hplDeleteSelected_Click" />
        </p>
        <eo:Grid ID="GridEmailTemplates" runat="server" KeyField="TemplateId">
            <Columns>
                <eo:GridColumn DataField="CheckboxHtml" Width="30" />
                <eo:GridColumn DataField="ActionHtml" Width="80" />
                <eo:GridColumn DataField="TemplateCode" />
                <eo:GridColumn DataField="TemplateName" />
                <eo:GridColumn DataField="ActiveDisplay" />
                <eo:GridColumn DataField="DefaultDisplay" />
            </Columns>
        </eo:Grid>
        <eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
        <asp:HiddenField ID="hdnCheckedEmailIds" runat="server" />
    </fieldset>
    <p><asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" /></p>
    <eo:Dialog ID="Dialog1" runat="server">
        <asp:Image ID="iconurl" runat="server" ImageUrl="images/icons-mini/attention.png" AlternateText="" />
        <asp:Label ID="lblMessage" runat="server" />
        <p>
            <asp:Button ID="btnConfirm" runat="server" Text="OK" OnClick="btnConfirm_Click" />
            <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
        </p>
    </eo:Dialog>
</asp:Content>
