/*
 * The TEA-disk page script (ES5, for the WebBrowser control). Buttons call the program through
 * window.external (UiBridge); the program calls the global app* functions below by name.
 */
var host = window.external;

function $(id) {
    return document.getElementById(id);
}

function setText(id, text) {
    $(id).textContent = text == null ? "" : String(text);
}

/* The controls that must not be used while a scan or recovery runs. */
var busyControls = ["sourcePath", "browseSource", "wholeDrive", "deepScan", "scanButton", "outputPath",
    "browseOutput", "recoverButton", "selectAll", "selectNone"];

function saveSettings() {
    host.SetSetting("sourcePath", $("sourcePath").value);
    host.SetSetting("outputPath", $("outputPath").value);
    host.SetSetting("wholeDrive", $("wholeDrive").checked ? "1" : "0");
    host.SetSetting("deepScan", $("deepScan").checked ? "1" : "0");
}

function pathsChanged() {
    setText("warning", host.GetWarning($("sourcePath").value, $("outputPath").value));
    saveSettings();
}

function showDrives() {
    var drives = JSON.parse(host.GetDrives() || "[]");
    var list = $("drives");
    list.innerHTML = "";
    for (var i = 0; i < drives.length; i++) {
        var drive = drives[i];
        var button = document.createElement("button");
        button.textContent = drive.root + (drive.label ? " " + drive.label : "") + " (" + drive.format +
            (drive.size ? ", " + drive.size : "") + (drive.removable ? ", removable" : "") + ")";
        button.setAttribute("data-root", drive.root);
        button.onclick = function () {
            $("sourcePath").value = this.getAttribute("data-root");
            pathsChanged();
        };
        list.appendChild(button);
    }
}

function browse(fieldId, call) {
    var chosen = call($(fieldId).value);
    if (chosen) {
        $(fieldId).value = chosen;
        pathsChanged();
    }
}

function rowBoxes() {
    return $("resultRows").getElementsByTagName("input");
}

function checkAll(checked) {
    var boxes = rowBoxes();
    for (var i = 0; i < boxes.length; i++) boxes[i].checked = checked;
}

function appSetStatus(kind, title, detail) {
    $("status").className = kind;
    setText("statusTitle", title);
    setText("statusDetail", detail);
}

function appClearResults(title, detail) {
    $("resultRows").innerHTML = "";
    setText("totals", "");
    setText("resultsTitle", title);
    setText("resultsDetail", detail);
    $("resultsMessage").style.display = "";
}

function appSetProgress(current, total, label) {
    var percent = total > 0 ? Math.min(100, Math.round(current * 100 / total)) : 0;
    $("progressBar").style.width = percent + "%";
    setText("progressLabel", total > 0 ? label + " " + percent + "%" : "");
}

function appLogBatch(text) {
    var log = $("log");
    log.appendChild(document.createTextNode(text));
    log.scrollTop = log.scrollHeight;
}

function appSetCandidates(json) {
    var rows = JSON.parse(json);
    var body = $("resultRows");
    body.innerHTML = "";
    var fields = ["path", "sizeText", "modified", "storage", "status", "condition", "source"];
    for (var i = 0; i < rows.length; i++) {
        var row = document.createElement("tr");
        var cell = document.createElement("td");
        if (rows[i].can) {
            var box = document.createElement("input");
            box.type = "checkbox";
            box.value = rows[i].i;
            cell.appendChild(box);
        }
        row.appendChild(cell);
        for (var f = 0; f < fields.length; f++) {
            cell = document.createElement("td");
            cell.textContent = rows[i][fields[f]];
            row.appendChild(cell);
        }
        body.appendChild(row);
    }
    $("resultsMessage").style.display = rows.length > 0 ? "none" : "";
    if (rows.length === 0) {
        setText("resultsTitle", "No deleted files found");
        setText("resultsDetail", "See the log for tips.");
    }
}

function appScanComplete(total, recoverable) {
    setText("totals", total + " found, " + recoverable + " recoverable");
    appSetStatus("ok", "Scan complete", total + " item(s) found, " + recoverable + " recoverable.");
}

function appRecoveryComplete(text, isProblem) {
    setText("recoveryResult", text);
    $("recoveryResult").className = isProblem ? "problem" : "";
    appSetStatus(isProblem ? "error" : "ok", "Recovery finished", text);
}

function appSetBusy(busy) {
    for (var i = 0; i < busyControls.length; i++) $(busyControls[i]).disabled = busy;
    var drives = $("drives").getElementsByTagName("button");
    for (var d = 0; d < drives.length; d++) drives[d].disabled = busy;
    $("cancelButton").disabled = !busy;
    if (!busy) appSetProgress(0, 0, "");
}

function appSetMaximized(maximized) {
    $("maximizeButton").innerHTML = maximized ? "&#10064;" : "&#9633;";
    $("maximizeButton").title = maximized ? "Restore" : "Maximize";
}

$("minimizeButton").onclick = function () { host.MinimizeWindow(); };
$("maximizeButton").onclick = function () { host.MaximizeRestoreWindow(); };
$("closeButton").onclick = function () { host.CloseWindow(); };
$("titleBar").onmousedown = function (e) {
    e = e || window.event;
    var target = e.target || e.srcElement;
    if (e.button === 0 && target.tagName !== "BUTTON") host.StartDrag();
};
$("browseSource").onclick = function () {
    browse("sourcePath", function (current) { return host.BrowseForSource(current); });
};
$("browseOutput").onclick = function () {
    browse("outputPath", function (current) { return host.BrowseForOutput(current); });
};
$("sourcePath").onchange = pathsChanged;
$("outputPath").onchange = pathsChanged;
$("wholeDrive").onclick = saveSettings;
$("deepScan").onclick = saveSettings;
$("scanButton").onclick = function () {
    host.Scan($("sourcePath").value, $("wholeDrive").checked, $("deepScan").checked);
};
$("cancelButton").onclick = function () { host.Cancel(); };
$("selectAll").onclick = function () { checkAll(true); };
$("selectNone").onclick = function () { checkAll(false); };
$("recoverButton").onclick = function () {
    var chosen = [];
    var boxes = rowBoxes();
    for (var i = 0; i < boxes.length; i++) {
        if (boxes[i].checked) chosen.push(boxes[i].value);
    }
    setText("recoveryResult", "");
    host.Recover($("outputPath").value, chosen.join(","), $("sourcePath").value);
};
$("openOutput").onclick = function () { host.OpenFolder($("outputPath").value); };

$("sourcePath").value = host.GetSetting("sourcePath");
$("outputPath").value = host.GetSetting("outputPath");
$("wholeDrive").checked = host.GetSetting("wholeDrive") === "1";
$("deepScan").checked = host.GetSetting("deepScan") === "1";
setText("warning", host.GetWarning($("sourcePath").value, $("outputPath").value));
showDrives();
host.UiReady();
