// Stand-in for SharePoint (Online and Server): the pages that EAT's browser automation (SeleniumWebSimulator and
// the Simulator processes) drives, with the ids, XPaths and texts those files look for. Not Microsoft's code.
// Clicking them changes the same tenant state that the client object model sees (Tenant.cs).
using System.Collections.Concurrent;
using System.Net;

partial class Tenant
{
    const string Layouts = "/_layouts/15/";
    readonly ConcurrentDictionary<string, string> signedIn = new(); // sign-in cookie -> account

    public static bool IsPage(string path) => path == "/" || path.StartsWith("/_forms/")
        || path.Contains(Layouts, StringComparison.OrdinalIgnoreCase);

    static string Html(string title, string body) =>
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{E(title)}</title></head><body>{body}</body></html>";

    static string E(string text) => WebUtility.HtmlEncode(text ?? "");

    static string Js(string text) => System.Text.Json.JsonSerializer.Serialize(text ?? "");

    static string SignInPage(string returnUrl, string error) => Html("Sign in", $@"
<form method=""post"" action=""/_forms/signin""><input type=""hidden"" name=""ReturnUrl"" value=""{E(returnUrl)}"">
<input id=""cred_userid_inputtext"" name=""login"" type=""text"" oninput=""check()"">
<input id=""cred_password_inputtext"" name=""passwd"" type=""password"" oninput=""check()"">
<button id=""cred_sign_in_button"" class=""button disabled_button"" type=""submit"">Sign in</button>
<p id=""cred_error"">{E(error)}</p></form>
<script>function check() {{
  var ok = document.getElementById('cred_userid_inputtext').value && document.getElementById('cred_password_inputtext').value;
  document.getElementById('cred_sign_in_button').className = ok ? 'button' : 'button disabled_button'; }}</script>");

    /// <summary>
    /// Sign-in works as SharePoint Online's does: the sign-in service has its own host (localhost) and cookie, and
    /// sends the browser back to the site's host (127.0.0.1) with a token that becomes the site's FedAuth cookie.
    /// So a browser whose site cookies were deleted is signed in again without the form.
    /// </summary>
    public async Task ServePage(HttpContext ctx)
    {
        string path = ctx.Request.Path.Value, post = ctx.Request.Method == "POST" ? "POST " : "";
        IFormCollection form = post != "" && ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
        string returnUrl = form?["ReturnUrl"].ToString() ?? ctx.Request.Query["ReturnUrl"].ToString(), html;
        string user = ctx.Request.Cookies["ESTSAUTH"] is string identity ? signedIn.GetValueOrDefault(identity) : null;
        // The sign-in name and password are checked by a plain form post to this same server,
        // whereas SharePoint Online leaves credential checks to Microsoft's sign-in service on its
        // own host.
        if (path == "/_forms/signin" && post != "" && CheckAccount(form["login"], form["passwd"]))
        {
            user = form["login"];
            string identityToken = Guid.NewGuid().ToString("N");
            signedIn[identityToken] = user;
            ctx.Response.Cookies.Append("ESTSAUTH", identityToken);
        }
        if (path.StartsWith("/_forms/") && path != "/_forms/accept")
        {
            if (user == null)
            {
                html = SignInPage(returnUrl, post != "" ? "The sign-in name or password does not match one in the tenant." : null);
            }
            else
            {
                string token = Guid.NewGuid().ToString("N");
                signedIn[token] = user;
                ctx.Response.Redirect(new Uri(returnUrl).GetLeftPart(UriPartial.Authority) + "/_forms/accept?token=" + token
                    + "&ReturnUrl=" + Uri.EscapeDataString(returnUrl));
                return;
            }
        }
        else if (path == "/_forms/accept")
        {
            ctx.Response.Cookies.Append("FedAuth", ctx.Request.Query["token"]);
            ctx.Response.Redirect(returnUrl);
            return;
        }
        else if (!(ctx.Request.Cookies["FedAuth"] is string cookie && signedIn.ContainsKey(cookie)))
        {
            // Page requests without a FedAuth cookie that is in signedIn are sent to the sign-in
            // pages on localhost at the same port, whereas SharePoint Online sends them to
            // Microsoft's sign-in service.
            ctx.Response.Redirect($"http://localhost:{ctx.Request.Host.Port}/_forms/authorize?ReturnUrl="
                + Uri.EscapeDataString($"http://{ctx.Request.Host}{path}{ctx.Request.QueryString}"));
            return;
        }
        else if (path == "/")
        {
            // In this stub the root URL opens the tenant's site collection list, whereas
            // SharePoint serves the root site's home page there.
            ctx.Response.Redirect(Layouts + "online/SiteCollections.aspx");
            return;
        }
        else
        {
            int at = path.IndexOf(Layouts, StringComparison.OrdinalIgnoreCase);
            lock (gate)
            {
                Site site = FindSite(path[..at]);
                html = site == null ? null : Page(site, (post + path[(at + Layouts.Length)..]).ToLowerInvariant(), ctx.Request.Query, form);
            }
            if (html == null) { ctx.Response.StatusCode = 404; html = Html("Not found", $"<p>{E(path)} was not found.</p>"); }
        }
        ctx.Response.ContentType = "text/html; charset=utf-8";
        await ctx.Response.WriteAsync(html);
    }

    Site FindSite(string sitePath) => sitePath == "" ? admin
        : sitePath.StartsWith("/sites/", StringComparison.OrdinalIgnoreCase)
            ? sites.Find(s => s.Name.Equals(sitePath[7..], StringComparison.OrdinalIgnoreCase)) : null;

    string Page(Site site, string page, IQueryCollection query, IFormCollection form)
    {
        List<Item> catalog = sites.Find(s => s.Lists.ContainsKey(CatalogList))?.Lists[CatalogList] ?? new();
        switch (page)
        {
            case "online/sitecollections.aspx":
                return Html("Site Collections", "<span id=\"Ribbon.TenantAdmin.SiteCollections-title\">Site Collections</span><ul>"
                    + string.Concat(sites.Select(s => $"<li><a href=\"{E(s.Url)}\">{E(s.Url)}</a></li>")) + "</ul>");

            case "addanapp.aspx": // the catalog's apps that the site does not have; the tile opens the trust dialog
                return Html("Add an app", "<div id=\"apps\">" + string.Concat(catalog
                        .Where(i => !site.Apps.Any(a => a.Title == i.Fields.GetValueOrDefault("Title")))
                        .Select(i => $"<div class=\"ms-app-tile\"><div><div title=\"{E(i.Fields["Title"])}\" onclick=\"trust(this.title)\">{E(i.Fields["Title"])}</div></div></div>"))
                    + @"</div><div id=""dlg"" style=""display:none""><div><div><h1 id=""dlgTitle""></h1></div></div>
<iframe id=""dlgFrame"" width=""600"" height=""200""></iframe></div>
<script>
var qry = decodeURIComponent((location.hash.match(/qry=([^&]*)/) || [])[1] || '').toLowerCase();
document.querySelectorAll('#apps > div').forEach(function (t) { if (t.textContent.toLowerCase().indexOf(qry) < 0) t.style.display = 'none'; });
function trust(title) {
  var h = document.getElementById('dlgTitle');
  h.title = h.textContent = 'Do you trust ' + title + '?';
  document.getElementById('dlgFrame').src = 'appinv.aspx?title=' + encodeURIComponent(title);
  document.getElementById('dlg').style.display = 'block';
}</script>");

            case "appinv.aspx":
                return Html("Trust", $"<form method=\"post\"><input type=\"hidden\" name=\"title\" value=\"{E(query["title"])}\">"
                    + "<button id=\"ctl00_PlaceHolderMain_BtnAllow\" type=\"submit\">Trust It</button></form>");

            case "post appinv.aspx": // installs the catalog's package, then the site contents open
            {
                Item item = catalog.Find(i => i.Fields.GetValueOrDefault("Title") == form["title"]);
                try { AddApp(site, sites.Find(s => s.Lists.ContainsKey(CatalogList)).Files[item?.Fields["FileLeafRef"] ?? ""]); }
                catch (Exception e) { return Html("Error", $"<p>The app cannot be added to this site. {E(e.Message)}</p>"); }
                return Html("Trusted", $"<script>window.top.location.href = {Js(site.Url + Layouts + "viewlsts.aspx")};</script>");
            }

            case "viewlsts.aspx": // site contents: a tile per list and per app; an app's tile opens the callout with Remove
                return Html("Site Contents", "<ul>" + string.Concat(site.Lists.Keys.Select(l => $"<li>{E(l)}</li>")) + "</ul><div id=\"apps\">"
                    + string.Concat(site.Apps.Select(a => $"<div class=\"ms-vl-tile\" data-id=\"{a.Id}\" onclick=\"callout(this)\"><div><div>"
                        + $"<a class=\"ms-vl-apptitle\" title=\"{E(a.Title)}\" href=\"#\">{E(a.Title)}</a></div></div></div>"))
                    + @"</div><div id=""callout"" style=""display:none""><a class=""ms-calloutLink"" title=""Remove"" href=""#"" onclick=""removeApp(); return false;"">Remove</a></div>
<script>
var current;
function callout(tile) { current = tile; document.getElementById('callout').style.display = 'block'; }
function removeApp() {
  if (!confirm('Are you sure you want to remove this app?')) return;
  var request = new XMLHttpRequest();
  request.open('POST', 'viewlsts.aspx');
  request.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
  request.onload = function () {
    var a = current.querySelector('a');
    a.className = 'ms-vl-disabledapp';
    a.textContent = 'We are removing your app';
    document.getElementById('callout').style.display = 'none';
  };
  request.send('remove=' + current.getAttribute('data-id'));
}</script>");

            case "post viewlsts.aspx":
                // The app leaves the site as soon as this returns, whereas SharePoint uninstalls
                // an app in the background and its tile shows it as being removed for a while.
                site.Apps.RemoveAll(a => a.Id.ToString() == form["remove"]);
                return Html("Removed", "<p>Removed.</p>");

            case "appmonitoringdetails.aspx":
            {
                AppInstance app = site.Apps.Find(a => Guid.TryParse(query["AppInstanceId"], out Guid id) && a.Id == id);
                return Html("App Details", app == null ? "<p>The app was not found.</p>"
                    : $"<h1>{E(app.Title)}</h1><span id=\"ctl00_PlaceHolderMain_appVersionProperties\">{E(app.Version)}</span>");
            }

            case "start.aspx": // the App Catalog's library view, with its search box and upload dialog
                if (!site.Lists.ContainsKey(CatalogList)) return null;
                // Search here deletes the rows that don't match from the page in the browser,
                // whereas SharePoint's list search asks the server for the matching items.
                return Html("Apps for SharePoint", @"<input id=""inplaceSearchDiv_WPQ2_lsinput"" type=""text"">
<a id=""inplaceSearchDiv_WPQ2_lsimg"" href=""#"" onclick=""search(); return false;"">Search</a>
<a id=""QCB1_Button2"" href=""#"" onclick=""document.getElementById('dlg').style.display = 'block'; return false;"">Upload</a>
<table id=""onetidDoclibViewTbl0""><thead><tr><th></th><th></th><th>Title</th><th>Name</th><th>ID</th><th>App Version</th></tr></thead><tbody>"
                    + string.Concat(site.Lists[CatalogList].Select(i => $"<tr><td></td><td></td><td>{E(i.Fields.GetValueOrDefault("Title"))}</td>"
                        + $"<td><a href=\"#\">{E(Path.GetFileNameWithoutExtension(i.Fields.GetValueOrDefault("FileLeafRef")))}</a></td>"
                        + $"<td>{i.Id}</td><td>{E(i.Fields.GetValueOrDefault("AppVersion"))}</td></tr>"))
                    + @"</tbody></table>
<div id=""dlg"" style=""display:none""><iframe class=""ms-dlgFrame"" src=""Upload.aspx"" width=""600"" height=""200""></iframe></div>
<script>
function search() {
  var text = document.getElementById('inplaceSearchDiv_WPQ2_lsinput').value.toLowerCase();
  document.querySelectorAll('#onetidDoclibViewTbl0 tbody tr').forEach(function (row) {
    if (row.textContent.toLowerCase().indexOf(text) < 0) row.remove();
  });
}</script>");

            case "upload.aspx":
                return Html("Upload", @"<form method=""post"" enctype=""multipart/form-data""><table><tr>
<td><input id=""ctl00_PlaceHolderMain_ctl02_ctl04_InputFile"" name=""file"" type=""file""></td></tr></table>
<input id=""ctl00_PlaceHolderMain_ctl01_RptControls_btnOK"" type=""submit"" value=""OK""></form>");

            case "post upload.aspx":
            {
                IFormFile file = form.Files["file"];
                var bytes = new MemoryStream();
                file?.CopyTo(bytes);
                string result = file == null ? "No file was chosen."
                    : Store(site, file.FileName, bytes.ToArray()) is string error ? error : $"The file {file.FileName} was uploaded successfully.";
                return Html("Upload", $"<table class=\"ms-core-tableNoSpace\"><tr><td><table><tr><td>{E(result)}</td></tr></table></td></tr></table>");
            }
        }
        return null;
    }
}
