// Token page (main.aspx) helpers named by its code-behind and grid.

// Shows the "register security key" button only for tokens of a FIDO OTP type (8 U2F, 24 FIDO2 UV, 25 FIDO2 2FA).
function toggleEnrollButton(otpType) {
  var button = document.getElementById('btnEnroll');
  if (button) button.style.display = (otpType == 8 || otpType == 24 || otpType == 25) ? '' : 'none';
}

// Icon links of the security key grid: raises the page's scriptEventCommand with the command and the key id.
function raisesGridEvent(commandName, keyId) {
  eo_TriggerServerEvent('scriptEventCommand', commandName, keyId);
}
