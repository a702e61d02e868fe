// The script of the Index page: calls DefaultController's actions and shows their answers.
var pageStart = 0, pageSize = 50, total = 0;
var valueOf = { wtconfig: "WTConfigValue", wtplugins: "WTPluginsValue", WTUserProfile: "WTUserProfileValue" };
var saveOf = { wtconfig: "SaveWTConfig", wtplugins: "SaveWTPlugins", WTUserProfile: "SaveWTUserProfile" };

function $(id) { return document.getElementById(id); }

// A ResultMsg answer is shown in the message line; other data is shown below and handed to done.
// after, when given, gets every answer.
function show(answer, done, after) {
    var message = $("message");
    if (answer && answer.MsgType) {
        message.className = answer.MsgType;
        message.textContent = (answer.MsgSubject ? answer.MsgSubject + ": " : "") + answer.MsgContent;
        if (answer.MsgType === "timeout") signedOut();
    } else {
        message.className = "";
        message.textContent = "";
        $("output").textContent = JSON.stringify(answer, null, 2);
        if (done) done(answer);
    }
    if (after) after(answer);
}

function send(verb, url, body, done, after) {
    var request = new XMLHttpRequest();
    request.open(verb, url);
    if (typeof body === "string") request.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
    request.onload = function () {
        var answer;
        try { answer = JSON.parse(request.responseText); }
        catch (e) { answer = { MsgType: "error", MsgSubject: url, MsgContent: request.status + " " + request.statusText }; }
        show(answer, done, after);
    };
    request.send(body);
}

// Fields as the controller declares them; an array becomes repeated fields.
function encode(fields) {
    var parts = [];
    for (var name in fields) {
        [].concat(fields[name]).forEach(function (value) {
            if (value !== undefined && value !== null) parts.push(encodeURIComponent(name) + "=" + encodeURIComponent(value));
        });
    }
    return parts.join("&");
}

function post(action, fields, done, after) { send("POST", "/Default/" + action, encode(fields || {}), done, after); }

function get(action, fields, done) { send("GET", "/Default/" + action + "?" + encode(fields || {}), null, done); }

function on(id, handler) { $(id).onclick = function (event) { event.preventDefault(); handler(); }; }

function selectedUrls() {
    return [].slice.call(document.querySelectorAll("#sites input:checked")).map(function (box) { return box.value; });
}

function checkedAttributes() {
    return [].slice.call(document.querySelectorAll("#attributes input:checked")).map(function (box) { return box.value; });
}

function cell(row, text) {
    var td = row.insertCell();
    td.textContent = text === undefined || text === null ? "" : text;
    return td;
}

function button(td, text, handler) {
    var b = document.createElement("button");
    b.textContent = text;
    b.onclick = handler;
    td.appendChild(b);
}

function showPage(page) {
    pageStart = page.StartIndex;
    pageSize = page.PageSize;
    total = page.Total;
    $("pageInfo").textContent = total ? (pageStart + 1) + "-" + (pageStart + page.Data.length) + " of " + total : "no site collections";
    var rows = $("sites");
    rows.innerHTML = "";
    page.Data.forEach(function (site) {
        var row = rows.insertRow();
        var box = document.createElement("input");
        box.type = "checkbox";
        box.value = site.Url;
        row.insertCell().appendChild(box);
        var link = document.createElement("a");
        link.href = "#";
        link.textContent = site.Url;
        link.onclick = function () { $("siteUrl").value = site.Url; return false; };
        row.insertCell().appendChild(link);
        [site.IsWAAInstalled, site.WAAVersion, site.TrackEnabled, site.UserProfileCollectionEnabled,
            site.ValidDCSEnabled, site.HostedJSEnabled, site.Status].forEach(function (value) { cell(row, value); });
    });
}

// Loads the site collections page after page (as Sync does) and shows the first page.
function loadSites(index) {
    post("LoadSites", { index: index }, function (page) {
        if (index === 0) showPage(page);
        else $("pageInfo").textContent = "1-" + Math.min(pageSize, page.Total) + " of " + page.Total;
        if (page.Total >= index + page.PageSize) loadSites(index + page.PageSize);
    });
}

// Config items in the editor; value names the item's value property (WTConfigValue ... or Value of an import).
function showConfig(items, value) {
    var rows = $("config");
    rows.innerHTML = "";
    items.forEach(function (item) {
        var row = rows.insertRow();
        [item.Title, item[value], item.Group].forEach(function (value) {
            var input = document.createElement("input");
            input.value = value === undefined || value === null ? "" : value;
            row.insertCell().appendChild(input);
        });
    });
}

function configAction(action) {
    var type = $("configType").value;
    get(action, { url: $("siteUrl").value, configType: type }, function (items) { showConfig(items, valueOf[type]); });
}

function saveConfig() {
    var type = $("configType").value, fields = { url: $("siteUrl").value, batchNo: $("batchNo").value };
    [].slice.call($("config").rows).forEach(function (row, i) {
        var inputs = row.querySelectorAll("input");
        fields["data[" + i + "].Title"] = inputs[0].value;
        fields["data[" + i + "]." + valueOf[type]] = inputs[1].value;
        fields["data[" + i + "].Group"] = inputs[2].value;
    });
    post(saveOf[type], fields);
}

function showBatch(batch) {
    if (batch.BatchType === "Configuration" && batch.BatchState === "") $("batchNo").value = batch.BatchNo;
    var rows = $("batchSites");
    rows.innerHTML = "";
    batch.SitesList.forEach(function (site) {
        var row = rows.insertRow();
        cell(row, site.Url);
        cell(row, site.Status);
        cell(row, site.CurrentStep);
        cell(row, site.StatusDesc.map(function (m) { return m.MsgSubject + ": " + m.MsgContent; }).join("; "));
        button(row.insertCell(), "Watch", function () { post("WatchSiteInBatch", { batchNo: batch.BatchNo, url: site.Url }); });
    });
}

function showBatchs(batchs) {
    var rows = $("batchs");
    rows.innerHTML = "";
    batchs.forEach(function (batch) {
        var row = rows.insertRow();
        [batch.BatchNo, batch.BatchType, batch.BatchState, batch.StartTime, batch.EndTime].forEach(function (value) { cell(row, value); });
        var td = row.insertCell();
        button(td, "Sites", function () { post("GetBatchByNo", { batchNo: batch.BatchNo }, showBatch); });
        button(td, "Trigger", function () { post("TriggerBatch", { batchNo: batch.BatchNo }); });
        button(td, "End", function () { post("EndBatch", { batchNo: batch.BatchNo }); });
        button(td, "Remove", function () { post("RemoveBatch", { batchNo: batch.BatchNo }); });
    });
}

function createBatch(action, fields) {
    fields.urls = selectedUrls();
    post(action, fields, function (batch) { showBatchs([batch]); showBatch(batch); });
}

// Lists files (full paths on the server) with a download link by file name.
function showFiles(list, files, download) {
    list.innerHTML = "";
    files.forEach(function (file) {
        var name = file.split(/[\\/]/).pop(), item = document.createElement("li"), link = document.createElement("a");
        link.href = "/Default/" + download + "?fileName=" + encodeURIComponent(name);
        link.textContent = name;
        item.appendChild(link);
        list.appendChild(item);
    });
}

function loadPackages() {
    post("GetWAAPackages", {}, function (packages) {
        var select = $("appName"), list = $("packages");
        select.innerHTML = "";
        list.innerHTML = "";
        packages.forEach(function (name) {
            select.add(new Option(name, name));
            var item = document.createElement("li");
            item.appendChild(document.createTextNode(name + " "));
            button(item, "Remove", function () { post("RemoveAppFile", { deleteFileName: name }, null, loadPackages); });
            button(item, "Upload to the App Catalog", function () { post("UploadToAppCatalog", { appFileName: name }); });
            list.appendChild(item);
        });
    });
}

function upload(action, form, done, after) {
    send("POST", "/Default/" + action, new FormData(form), done, after);
}

function signedOut() {
    $("work").className = "hidden";
    $("loginForm").className = "";
}

function signedIn() {
    $("work").className = "";
    $("loginForm").className = "hidden";
    loadSites(0);
    loadPackages();
    post("GetUserPreference", {}, function (preference) {
        $("isReceive").checked = preference.isReceiveMail;
        $("emailAddress").value = preference.mailAddress || "";
        $("appCatalogAddress").value = preference.appCatalogAddress || "";
    });
}

$("loginForm").onsubmit = function (event) {
    event.preventDefault();
    send("POST", "/Default/Login", encode({
        url: this.url.value, username: this.username.value, password: this.password.value,
        route: (this.querySelector("[name=route]:checked") || this.querySelector("[name=route]")).value
    }), null, function (answer) { if (answer.MsgType === "success") signedIn(); });
};

get("getVersion", {}, function (answer) { $("version").textContent = "API " + answer.version; });
on("logout", function () { send("POST", "/Default/Logout", "", null, signedOut); });
on("loadSites", function () { loadSites(0); });
on("search", function () { post("Search", { condition: $("searchText").value }, showPage); });
on("searchByCondition", function () {
    post("SearchByCondition", { searchText: $("searchText").value, waaIsInstalled: $("waaIsInstalled").value, attributeList: checkedAttributes() }, showPage);
});
on("filterSites", function () {
    post("FilterSites", { conditions: checkedAttributes(), urls: selectedUrls() }, function (urls) {
        [].slice.call(document.querySelectorAll("#sites input")).forEach(function (box) { box.checked = urls.indexOf(box.value) >= 0; });
    });
});
$("selectAll").onchange = function () {
    var checked = this.checked;
    [].slice.call(document.querySelectorAll("#sites input")).forEach(function (box) { box.checked = checked; });
};
on("prevPage", function () { post("SearchByIndex", { index: Math.max(0, pageStart - pageSize) }, showPage); });
on("nextPage", function () { if (pageStart + pageSize < total) post("SearchByIndex", { index: pageStart + pageSize }, showPage); });

on("loadSite", function () { post("LoadSite", { url: $("siteUrl").value }); });
on("refreshSite", function () { post("RefreshSite", { url: $("siteUrl").value }); });
on("loadApp", function () { get("LoadApp", { url: $("siteUrl").value }); });
on("installedVersion", function () { get("GetInstalledWAAVersion", { url: $("siteUrl").value }); });
on("getConfig", function () { configAction("GetConfig"); });
on("getDefaultConfig", function () { configAction("GetDefaultConfig"); });
on("getConfigForProcess", function () { configAction("GetConfigForProcess"); });
on("addConfigItem", function () { showConfig([].slice.call($("config").rows).map(function (row) {
    var inputs = row.querySelectorAll("input");
    return { Title: inputs[0].value, Value: inputs[1].value, Group: inputs[2].value };
}).concat([{ Title: "", Value: "", Group: "" }]), "Value"); });
on("saveConfig", saveConfig);
on("saveScript", function () { post("GetSiteConfigValue", { url: $("siteUrl").value, cysarexLoadJs: $("cysarexLoadJs").value, batchNo: $("batchNo").value }); });
on("exportConfigs", function () { window.location = "/Default/ExportConfigs?" + encode({ url: $("siteUrl").value }); });
$("importForm").onsubmit = function (event) {
    event.preventDefault();
    upload("ImportConfigs", this, function (config) {
        var type = $("configType").value;
        showConfig(config[{ wtconfig: "WTConfig", wtplugins: "WTPlugins", WTUserProfile: "WTUserProfile" }[type]], "Value");
    });
};
on("uninstallCysarex", function () { post("UninstallCysarex", { url: $("siteUrl").value }); });
on("uninstallCustomAction", function () { post("UninstallCysarexCustomAction", { url: $("siteUrl").value }); });
on("uninstallAssetsList", function () { post("UninstallCysarexAssetsList", { url: $("siteUrl").value }); });

on("createBatch", function () { createBatch("CreateBatch", {}); });
on("createBatchDeploy", function () { createBatch("CreateBatchDeploy", { appName: $("appName").value }); });
on("createUpgradeRequest", function () { createBatch("CreateUpgradeRequest", { appName: $("appName").value }); });
on("createBatchUndeploy", function () { createBatch("CreateBatchUndeploy", {}); });
on("createBatchLoadVersion", function () { createBatch("CreateBatchLoadVersion", {}); });
on("getBatchs", function () { post("GetBatchs", {}, showBatchs); });
on("getLastBatch", function () { post("GetLastBatch", {}, function (batch) { showBatchs([batch]); showBatch(batch); }); });
on("getLoadAppBatch", function () { post("GetLoadAppBatch", {}, function (batch) { showBatchs([batch]); showBatch(batch); }); });
on("getBatchFiles", function () { post("GetBatchFiles", {}, function (files) { showFiles($("batchFiles"), files, "DownloadBatchFile"); }); });

$("uploadForm").onsubmit = function (event) {
    event.preventDefault();
    upload("UploadApp", this, null, loadPackages);
};
on("getUploadedAppVersion", function () { post("GetUploadedAppVersion", { reload: $("reload").checked }); });
on("saveVersionNumber", function () { post("SaveVersionNumber", { urls: selectedUrls(), versionNumber: $("versionNumber").value }); });

on("setUserPreference", function () {
    post("SetUserPreference", { isReceive: $("isReceive").checked, emailAddress: $("emailAddress").value, appCatalogAddress: $("appCatalogAddress").value });
});
on("syncNow", function () { post("SyncData", { intervalHour: 0 }); });
on("syncLater", function () { post("SyncData", { intervalHour: $("intervalHour").value }); });
on("clearCache", function () { post("ClearCache", {}); });
on("getAuditLogFiles", function () { post("GetAuditLogFiles", {}, function (files) { showFiles($("auditLogFiles"), files, "DownloadAuditLogFile"); }); });
