// Client script of the admin portal (Site2.Master and the pages): the functions the server code
// names in the markup it writes (toasts, grid commands and check boxes, copy buttons, windows,
// the menus' exports), the page help and the onboarding tour.

// Toasts: a message box at the top of the page that goes away after a while.
function showToast(kind, message) {
    var container = document.getElementById('toast-container');
    if (!container) {
        container = document.createElement('div');
        container.id = 'toast-container';
        document.body.appendChild(container);
    }
    var toast = document.createElement('div');
    toast.className = 'toast toast-' + kind;
    toast.textContent = message;
    container.appendChild(toast);
    setTimeout(function () { container.removeChild(toast); }, 8000);
}
function toastError(message) { showToast('error', message); }
function toastWarning(message) { showToast('warning', message); }
function toastInfo(message) { showToast('info', message); }
function toastSuccess(message) { showToast('success', message); }

// Grid row commands: a postback to the page's EO ScriptEvent (eo_TriggerServerEvent) with the
// command's name and argument.
function raiseScriptEvent(scriptEventId, name, arg) {
    var markers = document.querySelectorAll('[data-eo-scriptevent]');
    if (markers.length == 1 && !document.querySelector('[data-eo-scriptevent$="$' + scriptEventId + '"]')) {
        scriptEventId = markers[0].getAttribute('data-eo-scriptevent');
    }
    eo_TriggerServerEvent(scriptEventId, name, arg);
}
function raisesGridEvent(name, arg) { raiseScriptEvent('scriptEventCommand', name, arg); }
function raisesGridEventSms(name, arg) { raiseScriptEvent('scriptEventSmsCommand', name, arg); }
function raisesGridEventVoice(name, arg) { raiseScriptEvent('scriptEventVoiceCommand', name, arg); }

// A grid header's check box ticks or clears every row of its grid.
function checkAllRows() {
    var header = window.event ? window.event.target : null;
    if (!header) {
        return;
    }
    var table = header.closest('table');
    var boxes = table ? table.querySelectorAll('input.eo-grid-check') : [];
    for (var i = 0; i < boxes.length; i++) {
        boxes[i].checked = header.checked;
    }
}
function check_all() { checkAllRows(); }
function check_all_apps() { checkAllRows(); }
function check_all_sms() { checkAllRows(); }
function check_all_voice() { checkAllRows(); }

// Copy buttons: the text of a field to the clipboard, and a "copied" label shown.
function copyToClipboard(fieldId, labelId) {
    var field = fieldId ? document.getElementById(fieldId) : document.querySelector('textarea, input[type=text]');
    if (!field) {
        return;
    }
    field.select();
    if (navigator.clipboard) {
        navigator.clipboard.writeText(field.value);
    } else {
        document.execCommand('copy');
    }
    var label = labelId ? document.getElementById(labelId) : null;
    if (label) {
        label.style.display = 'inline';
    }
}
function copyOidcSecret(fieldId, labelId) { copyToClipboard(fieldId, labelId); }

// Windows.
function openWindow(url, title) {
    return window.open(url, '_blank');
}
function openCenteredWindow(url, title, width, height, features) {
    var left = Math.max(0, (screen.width - width) / 2);
    var top = Math.max(0, (screen.height - height) / 2);
    return window.open(url, title, features + ', width=' + width + ', height=' + height + ', left=' + left + ', top=' + top);
}

// The SSO page's certificate: shown or hidden, and downloaded.
function toggleCert() {
    var area = document.querySelector('[id$="tbxCert"]');
    if (area) {
        area.style.display = area.style.display == 'none' ? '' : 'none';
    }
}
function downloadCert() {
    openCenteredWindow('clientcustomizessodownloadcert.aspx', 'Print', 700, 450, 'location=0, status=0, toolbar=0');
}

// The menus' exports and the audit refresh.
function ExportTokens() { window.location.href = 'DeviceReport.aspx'; }
function ExportUsers() { window.location.href = 'partneruser_report.aspx'; }
function ExportLog() { window.location.href = 'AuditExport.aspx'; }
function CellPostBack() { __doPostBack('', ''); }

// Page help (the master's HelpJson) and the onboarding tour (TourStepsJson).
function togglePageHelp() {
    var panel = document.getElementById('pageHelp');
    if (!panel) {
        return;
    }
    if (panel.style.display == 'none') {
        var text = [];
        for (var key in portalHelp) {
            text.push(typeof portalHelp[key] == 'string' ? portalHelp[key] : JSON.stringify(portalHelp[key]));
        }
        panel.textContent = text.join('\n');
        panel.style.display = '';
    } else {
        panel.style.display = 'none';
    }
}
function startTour() {
    var steps = portalTours[portalTourName] || [];
    var index = 0;
    function showStep() {
        if (index >= steps.length) {
            finishTour();
            return;
        }
        var popover = steps[index].popover;
        var text = popover.title + '\n\n' + popover.description;
        index++;
        if (window.confirm(text)) {
            showStep();
        }
    }
    showStep();
}
function finishTour() {
    var request = new XMLHttpRequest();
    request.open('POST', portalTourStatusUrl);
    request.send();
    portalTourCompleted = true;
}

// The dashboard's charts: every hidden field whose id ends with "Chart" holds the JSON of a chart
// (or a list of them): its type, the element to draw in, and rows (a header row, then a label and
// the values a row). Bars are drawn as blocks as wide as their share of the largest value; a pie as
// each slice's share in per cent.
function DrawCharts() {
    var fields = document.querySelectorAll('input[type=hidden][id$="Chart"]');
    for (var i = 0; i < fields.length; i++) {
        if (!fields[i].value) {
            continue;
        }
        var models = JSON.parse(fields[i].value);
        models = models instanceof Array ? models : [models];
        for (var m = 0; m < models.length; m++) {
            drawChart(models[m]);
        }
    }
}
function drawChart(model) {
    var container = document.getElementById(model.ContainerName);
    if (!container || !model.Data || model.Data.length < 2) {
        return;
    }
    var header = model.Data[0];
    var rows = model.Data.slice(1);
    var largest = 0, total = 0;
    rows.forEach(function (row) { row.slice(1).forEach(function (value) { largest = Math.max(largest, value); total += value; }); });
    var html = '<table class="chart chart-' + model.ChartType + '"><tr>' + header.map(function (name) { return '<th>' + name + '</th>'; }).join('') + '</tr>';
    rows.forEach(function (row) {
        html += '<tr><td>' + row[0] + '</td>';
        row.slice(1).forEach(function (value) {
            var share = model.ChartType == 'Pie' ? Math.round(100 * value / (total || 1)) + '%' : '';
            html += '<td><span class="bar" style="display:inline-block;background:#2874a6;height:10px;width:' + Math.round(200 * value / (largest || 1)) + 'px"></span> ' + value + ' ' + share + '</td>';
        });
        html += '</tr>';
    });
    container.innerHTML = html + '</table>';
}
