/*
 * Holds the resource keys that pages pass to the message lookup, so each key is written once as a
 * compile-checked name instead of a loose string. Each value is identical to its constant's name.
 * The keys are grouped by prefix: GEN_ for texts shared by pages, and frmTitle…_aspx for one
 * page's title and its Label and Msg entries.
 */
namespace SyleLioClassLib.Constants
{
    /// <summary>Names of texts of Resources/SystemMessages.txt that pages look up (SyleLioMessageUtility): each constant is its key.</summary>
    public static class SystemMsgConstant
    {
        /// <summary>
        /// GEN_ keys are the generic buttons and notices any page may reuse. The lookup matches the
        /// value, not the constant's name, so renaming a constant alone leaves the lookup intact,
        /// while changing a value needs the same key in the text file.
        /// </summary>
        public const string GEN_ButtonClose = "GEN_ButtonClose";
        public const string GEN_ButtonLogin = "GEN_ButtonLogin";
        public const string GEN_ButtonOK = "GEN_ButtonOK";
        public const string GEN_ButtonUpdate = "GEN_ButtonUpdate";
        public const string GEN_DataPasswordUpdatedSuccessfully = "GEN_DataPasswordUpdatedSuccessfully";
        /// <summary>
        /// The bare page key is the page's title; keys with Label caption its fields and keys with
        /// Msg are its notices, e.g. MsgNeedSubject and MsgNeedBody.
        /// </summary>
        public const string frmTitleBroadcastMessage_aspx = "frmTitleBroadcastMessage_aspx";
        public const string frmTitleBroadcastMessage_aspxLabelBody = "frmTitleBroadcastMessage_aspxLabelBody";
        public const string frmTitleBroadcastMessage_aspxLabelCopy = "frmTitleBroadcastMessage_aspxLabelCopy";
        public const string frmTitleBroadcastMessage_aspxLabelDefaultSubject = "frmTitleBroadcastMessage_aspxLabelDefaultSubject";
        public const string frmTitleBroadcastMessage_aspxLabelDistributionList = "frmTitleBroadcastMessage_aspxLabelDistributionList";
        public const string frmTitleBroadcastMessage_aspxLabelEmailFormat = "frmTitleBroadcastMessage_aspxLabelEmailFormat";
        public const string frmTitleBroadcastMessage_aspxLabelSubject = "frmTitleBroadcastMessage_aspxLabelSubject";
        public const string frmTitleBroadcastMessage_aspxMsgNeedBody = "frmTitleBroadcastMessage_aspxMsgNeedBody";
        public const string frmTitleBroadcastMessage_aspxMsgNeedSubject = "frmTitleBroadcastMessage_aspxMsgNeedSubject";
        public const string frmTitleBroadcastMessage_aspxMsgSendIssueError = "frmTitleBroadcastMessage_aspxMsgSendIssueError";
        public const string frmTitleBroadcastMessage_aspxMsgSendIssueErrorNoAdmins = "frmTitleBroadcastMessage_aspxMsgSendIssueErrorNoAdmins";
        public const string frmTitleBroadcastMessage_aspxMsgSent = "frmTitleBroadcastMessage_aspxMsgSent";
        public const string frmTitleBroadcastMessage_aspxMsgSentWithWarning = "frmTitleBroadcastMessage_aspxMsgSentWithWarning";
        /// <summary>
        /// The change-password keys follow the same title, Label and Msg pattern. Because these are
        /// const strings, their values are built into each caller when it compiles, so a changed
        /// value reaches another assembly only after that assembly is rebuilt.
        /// </summary>
        public const string frmTitleChangePassword_aspx = "frmTitleChangePassword_aspx";
        public const string frmTitleChangePassword_aspxLabelConfirmPassword = "frmTitleChangePassword_aspxLabelConfirmPassword";
        public const string frmTitleChangePassword_aspxLabelNewPassword = "frmTitleChangePassword_aspxLabelNewPassword";
        public const string frmTitleChangePassword_aspxLabelOldPassword = "frmTitleChangePassword_aspxLabelOldPassword";
        public const string frmTitleChangePassword_aspxMsgCurrentPasswordIsIncorrect = "frmTitleChangePassword_aspxMsgCurrentPasswordIsIncorrect";
        public const string frmTitleChangePassword_aspxMsgCurrentPasswordMissing = "frmTitleChangePassword_aspxMsgCurrentPasswordMissing";
        public const string frmTitleChangePassword_aspxMsgNoUser = "frmTitleChangePassword_aspxMsgNoUser";
        public const string frmTitleChangePassword_aspxMsgPasswordExpired = "frmTitleChangePassword_aspxMsgPasswordExpired";
        public const string frmTitleChangePassword_aspxMsgPasswordsDoNotMatch = "frmTitleChangePassword_aspxMsgPasswordsDoNotMatch";
        public const string frmTitleChangePassword_aspxMsgPasswordsSame = "frmTitleChangePassword_aspxMsgPasswordsSame";
        public const string frmTitleChangePassword_aspxMsgSameCurrentPassword = "frmTitleChangePassword_aspxMsgSameCurrentPassword";
        public const string frmTitleChangePassword_aspxMsgSmallPasssword = "frmTitleChangePassword_aspxMsgSmallPasssword";
        /// <summary>
        /// frmTitlePrefix stands apart from the page groups and carries no page suffix.
        /// </summary>
        public const string frmTitlePrefix = "frmTitlePrefix";
    }
}
