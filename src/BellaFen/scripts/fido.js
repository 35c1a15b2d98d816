// FIDO2 (WebAuthn) security keys through the site's relay api/fido/v2/{type}/{subtype} (posted as
// application/fido+json: Mono answers application/json posts to a page as page-method calls, and the
// 003 API takes +json types), signed with the session token the page method
// CreateFidoServerSessionToken hands out.

function fidoPost(url, body, token, contentType) {
  var headers = { 'Content-Type': (contentType || 'application/fido+json') + '; charset=utf-8' };
  if (token) headers['Authorization'] = 'Bearer ' + token;
  return fetch(url, { method: 'POST', headers: headers, body: JSON.stringify(body) })
    .then(function (r) { return r.json(); });
}

function fidoSessionToken(page) {
  return fidoPost(page + '/CreateFidoServerSessionToken', {}, null, 'application/json').then(function (r) { return r.d; });
}

function fidoBytes(value) {
  var s = atob(value.replace(/-/g, '+').replace(/_/g, '/'));
  return Uint8Array.from(s, function (c) { return c.charCodeAt(0); });
}

function fidoText(buffer) {
  return btoa(String.fromCharCode.apply(null, new Uint8Array(buffer))).replace(/\+/g, '-').replace(/\//g, '_').replace(/=+$/, '');
}

// Registers a new security key on the signed-in user's token.
function enrollFidoKey(page) {
  fidoSessionToken(page).then(function (token) {
    return fidoPost('api/fido/v2/attestation/options', {}, token).then(function (options) {
      options.challenge = fidoBytes(options.challenge);
      options.user.id = fidoBytes(options.user.id);
      (options.excludeCredentials || []).forEach(function (c) { c.id = fidoBytes(c.id); });
      return navigator.credentials.create({ publicKey: options });
    }).then(function (credential) {
      return fidoPost('api/fido/v2/attestation/result', {
        id: credential.id, rawId: fidoText(credential.rawId), type: credential.type,
        response: { clientDataJSON: fidoText(credential.response.clientDataJSON), attestationObject: fidoText(credential.response.attestationObject) }
      }, token);
    });
  }).then(function () { window.location.reload(); }, function (e) { alert(e); });
}

// Signs in (or completes the second factor) with a registered security key.
function signInWithFidoKey(page) {
  fidoSessionToken(page).then(function (token) {
    return fidoPost('api/fido/v2/assertion/options', { username: document.getElementById('tbxUser_Name').value }, token).then(function (options) {
      options.challenge = fidoBytes(options.challenge);
      (options.allowCredentials || []).forEach(function (c) { c.id = fidoBytes(c.id); });
      return navigator.credentials.get({ publicKey: options });
    }).then(function (assertion) {
      return fidoPost('api/fido/v2/assertion/result', {
        id: assertion.id, rawId: fidoText(assertion.rawId), type: assertion.type,
        response: { clientDataJSON: fidoText(assertion.response.clientDataJSON), authenticatorData: fidoText(assertion.response.authenticatorData),
          signature: fidoText(assertion.response.signature), userHandle: assertion.response.userHandle ? fidoText(assertion.response.userHandle) : null }
      }, token);
    });
  }).then(function () { window.location.href = 'main.aspx'; }, function (e) { alert(e); });
}
