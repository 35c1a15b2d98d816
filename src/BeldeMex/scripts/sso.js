// Client script of the 009 sign-in pages and app portals, named by their markup and code-behind.

// A page method of the current page (SendPushMethod, CheckPushStatusMethod, CancelPushMethod,
// CreateFidoServerSessionToken): a JSON POST to page/Method that Mono's ScriptModule answers as {"d": result}.
function pageMethod(method, args) {
  return fetch(window.location.pathname + '/' + method, {
    method: 'POST', credentials: 'same-origin',
    headers: { 'Content-Type': 'application/json; charset=utf-8' },
    body: JSON.stringify(args || {})
  }).then(function (r) { return r.json(); }).then(function (r) { return r.d; });
}

// Shows a message in the page's message bar.
function showMessage(text) {
  var bar = document.getElementById('messages');
  if (bar && text) bar.textContent = text;
}

// Push second factor: SendPushMethod starts the request (0 SMS question, 2 the phone's app,
// 4 voice call), then CheckPushStatusMethod is polled while it answers "not yet" (9118).
var pushTimer = null;
function sendPush(deliveryMethod) {
  pageMethod('SendPushMethod', { deliveryMethod: deliveryMethod }).then(function (d) {
    var reply = JSON.parse(d);
    showMessage(reply.errorMessage);
    if (reply.errorCode === 0) pollPush();
  });
  return false;
}

function pollPush() {
  pushTimer = setTimeout(function () {
    pageMethod('CheckPushStatusMethod').then(function (d) {
      var reply = JSON.parse(d);
      if (reply.errorCode === 0) finishSignIn(reply);
      else if (reply.errorCode === 9118) pollPush();
      else showMessage(reply.errorMessage);
    });
  }, 2000);
}

function cancelPush() {
  if (pushTimer) clearTimeout(pushTimer);
  pageMethod('CancelPushMethod').then(function (d) { showMessage(JSON.parse(d).errorMessage); });
}

// After an approved push: action 2 posts the saved SAML request back to the SSO service, any
// other action opens the return URL.
function finishSignIn(reply) {
  if (reply.action === 2) {
    var form = document.createElement('form');
    form.method = 'post';
    form.action = reply.actionUrl;
    var field = document.createElement('input');
    field.type = 'hidden';
    field.name = 'SAMLRequest';
    field.value = reply.actionData;
    form.appendChild(field);
    document.body.appendChild(form);
    form.submit();
  } else {
    window.location.href = reply.actionUrl;
  }
}

function fidoBytes(value) {
  var s = atob(value.replace(/-/g, '+').replace(/_/g, '/'));
  return Uint8Array.from(s, function (c) { return c.charCodeAt(0); });
}

function fidoText(buffer) {
  return btoa(String.fromCharCode.apply(null, new Uint8Array(buffer))).replace(/\+/g, '-').replace(/\//g, '_').replace(/=+$/, '');
}

function siteRoot() {
  return window.location.pathname.indexOf('/mobile/') >= 0 ? '../' : '';
}

// The FIDO button: a security key (U2F, through Fido/server.aspx's pre_sign and sign) as the second
// factor, or a passkey (FIDO2, through the api/fido/v2 relay with the page's session token) to sign
// in without a password; the ShowSign script block of the page sets RequireFidoUserVerification.
function useFidoKey() {
  if (typeof RequireFidoUserVerification !== 'undefined' && RequireFidoUserVerification) signInWithPasskey();
  else signWithSecurityKey();
}

function fidoDoor(body) {
  return fetch(siteRoot() + 'Fido/server.aspx', {
    method: 'POST', credentials: 'same-origin',
    headers: { 'Content-Type': 'application/fido+json' }, body: JSON.stringify(body)
  }).then(function (r) { return r.json(); });
}

function signWithSecurityKey() {
  fidoDoor({ type: 'pre_sign' }).then(function (request) {
    var keys = request.SignRequest || [];
    return navigator.credentials.get({ publicKey: {
      challenge: new TextEncoder().encode(keys[0].challenge),
      allowCredentials: keys.map(function (k) { return { type: 'public-key', id: fidoBytes(k.keyHandle) }; }),
      extensions: { appid: keys[0].appId }
    } }).then(function (assertion) {
      // U2F signature data: the user-presence flags and counter of the authenticator data, then the signature
      var head = new Uint8Array(assertion.response.authenticatorData).slice(32, 37);
      var signature = new Uint8Array(assertion.response.signature);
      var signatureData = new Uint8Array(head.length + signature.length);
      signatureData.set(head);
      signatureData.set(signature, head.length);
      return fidoDoor({ type: 'sign', keyHandle: fidoText(assertion.rawId),
        clientData: fidoText(assertion.response.clientDataJSON), signatureData: fidoText(signatureData.buffer) });
    });
  }).then(function (reply) {
    if (reply.statusCode === 0 || reply.errorCode === 0) window.location.href = siteRoot() + 'default.aspx';
    else showMessage(reply.message || reply.errorMessage);
  }, function (e) { showMessage(String(e)); });
}

function fidoRelay(path, body, token) {
  return fetch(siteRoot() + 'api/fido/v2/' + path, {
    method: 'POST', credentials: 'same-origin',
    headers: { 'Content-Type': 'application/fido+json; charset=utf-8', 'Authorization': 'Bearer ' + token },
    body: JSON.stringify(body)
  }).then(function (r) { return r.json(); });
}

function signInWithPasskey() {
  pageMethod('CreateFidoServerSessionToken').then(function (token) {
    return fidoRelay('assertion/options', { username: document.getElementById('tbxUser_Name').value }, token).then(function (options) {
      options.challenge = fidoBytes(options.challenge);
      (options.allowCredentials || []).forEach(function (c) { c.id = fidoBytes(c.id); });
      return navigator.credentials.get({ publicKey: options });
    }).then(function (assertion) {
      return fidoRelay('assertion/result', {
        id: assertion.id, rawId: fidoText(assertion.rawId), type: assertion.type,
        response: { clientDataJSON: fidoText(assertion.response.clientDataJSON), authenticatorData: fidoText(assertion.response.authenticatorData),
          signature: fidoText(assertion.response.signature), userHandle: assertion.response.userHandle ? fidoText(assertion.response.userHandle) : null }
      }, token);
    }).then(function (reply) {
      // the session the FIDO server opens for the passed assertion signs in, not the page's own token
      if (reply.status === 'ok') window.location.href = window.location.pathname + '?sessionToken=' + encodeURIComponent(reply.responseData.sessionToken);
      else showMessage(reply.errorMessage);
    });
  }, function (e) { showMessage(String(e)); });
}

// App portal: the grid's Start link raises the page's scriptEventCommand; the page then opens the
// launcher in a window of its own.
function raisesGridEvent(commandName, appId) {
  eo_TriggerServerEvent('scriptEventCommand', commandName, appId);
}

function openWindow(url, name) {
  window.open(url, name);
}

function openmobileWindow(url, name) {
  window.open(url, name);
}
