<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ClientCustomizeSms.aspx.cs" Inherits="VelraVio.ClientCustomizeSms" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <script type="text/javascript">
        // Row commands of the two template grids go to their own ScriptEvent.
        function raisesGridEventSms(command, id) { eo_TriggerServerEvent('scriptEventSmsCommand', command, id); }
        function raisesGridEventVoice(command, id) { eo_TriggerServerEvent('scriptEventVoiceCommand', command, id); }
        // The ticked template rows go to the server as a comma list in the grid's hidden field.
        function collectCheckedTemplates(className, hiddenId) {
            var ids = [];
            var boxes = document.querySelectorAll('input.' + className);
            for (var i = 0; i < boxes.length; i++) { if (boxes[i].checked) { ids.push(boxes[i].getAttribute('data-id')); } }
            document.getElementById(hiddenId).value = ids.join(',');
        }
        function checkAllOf(className, hiddenId) {
            var boxes = document.querySelectorAll('input.' + className);
            var state = boxes.length > 0 && !boxes[0].checked;
            for (var i = 0; i < boxes.length; i++) { boxes[i].checked = state; }
            collectCheckedTemplates(className, hiddenId);
        }
        function check_all_sms() { checkAllOf('template-check-sms', '<%= hdnCheckedSmsIds.ClientID %>'); }
        function check_all_voice() { checkAllOf('template-check-voice', '<%= hdnCheckedVoiceIds.ClientID %>'); }
        document.addEventListener('change', function (e) {
            if (!e.target.classList) { return; }
            if (e.target.classList.contains('template-check-sms')) { collectCheckedTemplates('template-check-sms', '<%= hdnCheckedSmsIds.ClientID %>'); }
            if (e.target.classList.contains('template-check-voice')) { collectCheckedTemplates('template-check-voice', '<%= hdnCheckedVoiceIds.ClientID %>'); }
        });
    </script>
    <h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
    <p>
        <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" /> |
        <asp:LinkButton ID="btlClose" runat="server" OnClick="btnAction_Close" />
    </p>
    <fieldset>
        <legend><asp:Label ID="lblpdivSMSProviderSettings" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblSMSProvider" runat="server" /></td><td><asp:DropDownList ID="ddlSMSProvider" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlSMSProvider_SelectedIndexChanged" /></td></tr>
            <tr><td><asp:Label ID="lblSMSServerLoginName" runat="server" /></td><td><asp:TextBox ID="tbxSMSServerLoginName" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblSMSServerLoginPassword" runat="server" /></td><td><asp:TextBox ID="tbxSMSServerLoginPassword" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblSMSServerSpecific1" runat="server" /></td><td><asp:TextBox ID="tbxSMSServerSpecific1" runat="server" /><asp:TextBox ID="tbxCellPhone" runat="server" /></td></tr>
        </table>
        <p><asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" /></p>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lblpdivSMSTemplates" runat="server" /></legend>
        <p>
            <asp:LinkButton ID="hplNewSmsTemplate" runat="server" OnClick="hplNewSmsTemplate_Click" /> |
            <asp:LinkButton ID="hplDeleteSmsSelected" runat="server" OnClick="hplDeleteSmsSelected_Click" />
        </p>
        <eo:Grid ID="GridSmsTemplates" runat="server" KeyField="TemplateId">
            <Columns>
                <eo:GridColumn DataField="CheckboxHtml" Width="30" />
                <eo:GridColumn DataField="ActionHtml" Width="80" />
                <eo:GridColumn DataField="TemplateCode" />
                <eo:GridColumn DataField="TemplateName" />
                <eo:GridColumn DataField="MaxLength" />
                <eo:GridColumn DataField="ActiveDisplay" />
                <eo:GridColumn DataField="DefaultDisplay" />
            </Columns>
        </eo:Grid>
        <eo:ScriptEvent ID="scriptEventSmsCommand" runat="server" OnCommand="scriptEventSms_Command" />
        <asp:HiddenField ID="hdnCheckedSmsIds" runat="server" />
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lblpdivVoiceTemplates" runat="server" /></legend>
        <p>
            <asp:LinkButton ID="hplNewVoiceTemplate" runat="server" OnClick="hplNewVoiceTemplate_Click" /> |
            <asp:LinkButton ID="hplDeleteVoiceSelected" runat="server" OnClick="hplDeleteVoiceSelected_Click" />
        </p>
        <eo:Grid ID="GridVoiceTemplates" runat="server" KeyField="TemplateId">
            <Columns>
                <eo:GridColumn DataField="CheckboxHtml" Width="30" />
                <eo:GridColumn DataField="ActionHtml" Width="80" />
                <eo:GridColumn DataField="TemplateCode" />
                <eo:GridColumn DataField="TemplateName" />
                <eo:GridColumn DataField="MaxLength" />
                <eo:GridColumn DataField="ActiveDisplay" />
                <eo:GridColumn DataField="DefaultDisplay" />
            </Columns>
        </eo:Grid>
        <eo:ScriptEvent ID="scriptEventVoiceCommand" runat="server" OnCommand="scriptEventVoice_Command" />
        <asp:HiddenField ID="hdnCheckedVoiceIds" runat="server" />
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
