// Stand-in for SharePoint (Online and Server) used by EAT's client object model replacement
// (stubs/Microsoft.SharePoint.Client). Not Microsoft's code. This file holds the tenant state (loaded from
// tenant.json) and runs the ProcessQuery operations and app-catalog uploads against it, under one lock.
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

class Item { public int Id; public Dictionary<string, string> Fields = new(); }
class AppInstance { public Guid Id; public string Title, Version; }
class CustomAction { public Guid Id; public string Location, ScriptBlock; public int Sequence; }

class Site
{
    public string Name, Title, Url;
    public Guid Id;
    public List<Guid> Features = new();
    public List<CustomAction> CustomActions = new();
    public List<AppInstance> Apps = new();
    public Dictionary<string, List<Item>> Lists = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, byte[]> Files = new(StringComparer.OrdinalIgnoreCase); // app catalog packages by file name
}

partial class Tenant
{
    const string AggregatedList = "DO_NOT_DELETE_SPLIST_TENANTADMIN_AGGREGATED_SITECOLLECTIONS";
    const string CatalogList = "Apps for SharePoint";
    static readonly Guid SideLoading = new("AE3A1339-61F5-4f8f-81A7-ABD2DA956A7D");
    static readonly Regex CatalogFile = new(@"^/sites/appcatalog/AppCatalog/([^/]+\.app)$", RegexOptions.IgnoreCase);

    readonly object gate = new();
    readonly string dataPath, baseUrl;
    List<(string User, string Password)> accounts = new();
    List<string> appLists = new(); // the lists that the app makes in the site it is installed on
    Site admin;
    List<Site> sites = new();

    public Tenant(string dataPath, string baseUrl) { this.dataPath = dataPath; this.baseUrl = baseUrl; }

    public static JsonObject Error(string message) => new() { ["error"] = message };

    // ---- loading -------------------------------------------------------------------------------------

    public void Load()
    {
        JsonNode root = JsonNode.Parse(File.ReadAllText(dataPath));
        var newAccounts = root["accounts"].AsArray()
            .Select(a => ((string)a["user"], (string)a["password"])).ToList();
        Site newAdmin = ReadSite(root["admin"], "", baseUrl);
        var newSites = root["sites"].AsArray()
            .Select(n => ReadSite(n, (string)n["name"], $"{baseUrl}/sites/{(string)n["name"]}")).ToList();
        foreach (Site site in newSites.Where(s => s.Lists.ContainsKey(CatalogList)))
            foreach (Item item in site.Lists[CatalogList].Where(i => i.Fields.GetValueOrDefault("FileLeafRef") is { Length: > 0 }))
            {
                string file = item.Fields["FileLeafRef"];
                site.Files[file] = BuildPackage(Path.GetFileNameWithoutExtension(file),
                    item.Fields.GetValueOrDefault("AppVersion") ?? "1.0.0.0", item.Fields.GetValueOrDefault("Title"));
            }
        var newAppLists = root["appLists"]?.AsArray().Select(n => (string)n).ToList() ?? new();
        lock (gate) { accounts = newAccounts; admin = newAdmin; sites = newSites; appLists = newAppLists; }
    }

    static Site ReadSite(JsonNode n, string name, string url)
    {
        string Str(JsonNode v) => ValueText(v)?.Replace("{siteUrl}", url);
        var site = new Site { Name = name, Url = url, Title = Str(n["title"]), Id = Guid.Parse((string)n["id"]) };
        foreach (JsonNode f in n["features"]?.AsArray() ?? new JsonArray()) site.Features.Add(Guid.Parse((string)f));
        foreach (JsonNode a in n["customActions"]?.AsArray() ?? new JsonArray())
            site.CustomActions.Add(new CustomAction { Id = Guid.Parse((string)a["id"]), Location = Str(a["location"]),
                ScriptBlock = Str(a["scriptBlock"]), Sequence = (int?)a["sequence"] ?? 0 });
        foreach (JsonNode a in n["apps"]?.AsArray() ?? new JsonArray())
            site.Apps.Add(new AppInstance { Id = Guid.Parse((string)a["id"]), Title = Str(a["title"]), Version = Str(a["version"]) });
        foreach (var (title, items) in n["lists"]?.AsObject() ?? new JsonObject())
            site.Lists[title] = items.AsArray().Select((it, i) => new Item { Id = i + 1,
                Fields = it.AsObject().ToDictionary(f => f.Key, f => Str(f.Value)) }).ToList();
        return site;
    }

    static byte[] BuildPackage(string name, string version, string title)
    {
        XNamespace ns = "http://schemas.microsoft.com/sharepoint/2012/app/manifest";
        var manifest = new XDocument(new XElement(ns + "App", new XAttribute("Name", name), new XAttribute("Version", version),
            new XElement(ns + "Properties", new XElement(ns + "Title", title ?? name))));
        var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry("AppManifest.xml").Open(), new UTF8Encoding(false)))
            manifest.Save(writer);
        return buffer.ToArray();
    }

    // ---- requests ------------------------------------------------------------------------------------

    public bool Authenticate(string header)
    {
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        string pair;
        try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())); }
        catch (FormatException) { return false; }
        int colon = pair.IndexOf(':');
        return colon >= 0 && CheckAccount(pair[..colon], pair[(colon + 1)..]);
    }

    /// <summary>False when the path is under /sites/ and names a site collection that the tenant does not hold.</summary>
    public bool HoldsSite(string path)
    {
        if (!path.StartsWith("/sites/", StringComparison.OrdinalIgnoreCase)) return true;
        lock (gate) return FindSite("/sites/" + path[7..].Split('/')[0]) != null;
    }

    bool CheckAccount(string user, string password)
    {
        lock (gate)
            return accounts.Any(a => string.Equals(a.User, user, StringComparison.OrdinalIgnoreCase) && a.Password == password);
    }

    public (int, JsonNode) ProcessQuery(string sitePath, JsonArray ops)
    {
        lock (gate)
        {
            Site site = FindSite(sitePath);
            if (site == null) return (404, Error($"Site {baseUrl}{sitePath} was not found."));
            var results = new JsonArray();
            foreach (JsonNode op in ops)
            {
                try { results.Add(Run(site, op ?? new JsonObject())); }
                catch (Exception e) { return (500, Error(e.Message)); }
            }
            return (200, new JsonObject { ["results"] = results });
        }
    }

    public (int, JsonNode) Upload(string path, byte[] bytes)
    {
        lock (gate)
        {
            Match m = CatalogFile.Match(path);
            Site catalog = sites.Find(s => s.Name.Equals("appcatalog", StringComparison.OrdinalIgnoreCase));
            // Only a PUT of a file into /sites/appcatalog/AppCatalog is stored, and only when a
            // site named appcatalog exists. Any other upload path gives 404 here, whereas
            // SharePoint takes an upload into any document library.
            if (!m.Success || catalog == null) return (404, Error($"PUT {path} was not found."));
            return Store(catalog, m.Groups[1].Value, bytes) is string error ? (500, Error(error)) : (200, new JsonObject());
        }
    }

    /// <summary>Adds or replaces (same file name) the package in the App Catalog; answers the error, or null.</summary>
    string Store(Site catalog, string file, byte[] bytes)
    {
        string title, version;
        try { (title, version, _) = ReadPackage(bytes); }
        catch (InvalidOperationException e) { return e.Message; }
        List<Item> list = catalog.Lists.TryGetValue(CatalogList, out var l) ? l : catalog.Lists[CatalogList] = new();
        Item item = list.Find(i => string.Equals(i.Fields.GetValueOrDefault("FileLeafRef"), file, StringComparison.OrdinalIgnoreCase));
        if (item == null) list.Add(item = new Item { Id = list.Select(i => i.Id).DefaultIfEmpty().Max() + 1 });
        item.Fields["Title"] = title;
        item.Fields["FileLeafRef"] = file;
        item.Fields["AppVersion"] = version;
        catalog.Files[file] = bytes;
        return null;
    }

    // ---- operations ----------------------------------------------------------------------------------

    JsonNode Run(Site site, JsonNode op)
    {
        switch (Text(op, "op"))
        {
            case "web": return new JsonObject { ["title"] = site.Title, ["url"] = site.Url };
            case "site": return new JsonObject { ["id"] = site.Id.ToString() };
            case "features":
                return new JsonArray(site.Features.Select(f => (JsonNode)new JsonObject { ["definitionId"] = f.ToString() }).ToArray());
            case "addFeature":
            {
                Guid id = Id(op);
                if (site.Features.Contains(id)) throw Fail($"Feature {id} is already activated.");
                site.Features.Add(id);
                return null;
            }
            case "removeFeature":
            {
                Guid id = Id(op);
                if (!site.Features.Remove(id)) throw Fail($"Feature {id} is not activated.");
                return null;
            }
            case "appInstances": return new JsonArray(site.Apps.Select(AppJson).ToArray());
            case "installApp":
            {
                RequireSideLoading(site);
                return AppJson(AddApp(site, Package(op)));
            }
            case "uninstallApp":
                site.Apps.Remove(FindApp(site, Id(op)));
                return null;
            case "upgradeApp":
            {
                RequireSideLoading(site);
                AppInstance app = FindApp(site, Id(op));
                (_, string version, Version parsed) = ReadPackage(Package(op));
                if (parsed <= (Version.TryParse(app.Version, out Version installed) ? installed : new Version(0, 0)))
                    throw Fail("The app version must be higher than the installed version.");
                app.Version = version;
                return null;
            }
            case "items":
            {
                IEnumerable<Item> items = GetList(site, Text(op, "list"), false).OrderBy(i => i.Id);
                if (op["rowLimit"] != null) items = items.Take(Number(op, "rowLimit"));
                return new JsonArray(items.Select(i => (JsonNode)new JsonObject { ["id"] = i.Id,
                    ["fields"] = new JsonObject(i.Fields.Select(f => KeyValuePair.Create(f.Key, (JsonNode)f.Value))) }).ToArray());
            }
            case "addItem":
            {
                List<Item> list = GetList(site, Text(op, "list"), true);
                // Ids are the highest present plus one (1 for an empty list), here and in Store.
                // Deleting the last item therefore lets its id be used again, unlike SharePoint,
                // which never reuses a list item id.
                var item = new Item { Id = list.Select(i => i.Id).DefaultIfEmpty().Max() + 1, Fields = Fields(op) };
                list.Add(item);
                return new JsonObject { ["id"] = item.Id };
            }
            case "updateItem":
            {
                Item item = FindItem(site, op);
                foreach (var (name, value) in Fields(op)) item.Fields[name] = value;
                return null;
            }
            case "deleteItem":
                GetList(site, Text(op, "list"), true).Remove(FindItem(site, op));
                return null;
            case "deleteList":
                GetList(site, Text(op, "list"), true);
                site.Lists.Remove(Text(op, "list"));
                return null;
            case "customActions":
                return new JsonArray(site.CustomActions.Select(a => (JsonNode)new JsonObject { ["id"] = a.Id.ToString(),
                    ["location"] = a.Location, ["scriptBlock"] = a.ScriptBlock, ["sequence"] = a.Sequence }).ToArray());
            case "addCustomAction":
            {
                var action = new CustomAction { Id = Guid.NewGuid(), Location = Text(op, "location"),
                    ScriptBlock = Text(op, "scriptBlock", false), Sequence = op["sequence"] == null ? 0 : Number(op, "sequence") };
                site.CustomActions.Add(action);
                return new JsonObject { ["id"] = action.Id.ToString() };
            }
            case "updateCustomAction":
            {
                CustomAction action = FindAction(site, Id(op));
                if (op["location"] != null) action.Location = Text(op, "location");
                if (op.AsObject().ContainsKey("scriptBlock")) action.ScriptBlock = Text(op, "scriptBlock", false);
                if (op["sequence"] != null) action.Sequence = Number(op, "sequence");
                return null;
            }
            case "deleteCustomAction":
                site.CustomActions.Remove(FindAction(site, Id(op)));
                return null;
            case var other: throw Fail($"Unknown operation '{other}'.");
        }
    }

    List<Item> GetList(Site site, string title, bool write)
    {
        if (site == admin && title.Equals(AggregatedList, StringComparison.OrdinalIgnoreCase))
        {
            if (write) throw Fail($"List '{title}' is maintained by the tenant and cannot be changed.");
            return sites.Select((s, i) => new Item { Id = i + 1, Fields = new() {
                ["Title"] = s.Title, ["SiteUrl"] = s.Url, ["SiteId"] = s.Id.ToString() } }).ToList();
        }
        return site.Lists.TryGetValue(title, out var list) ? list
            : throw Fail($"List '{title}' does not exist at site with URL '{site.Url}'.");
    }

    Item FindItem(Site site, JsonNode op) => GetList(site, Text(op, "list"), true).Find(i => i.Id == Number(op, "id"))
        ?? throw Fail("Item does not exist. It may have been deleted by another user.");

    static AppInstance FindApp(Site site, Guid id) => site.Apps.Find(a => a.Id == id)
        ?? throw Fail($"App instance {id} was not found on this site.");

    static CustomAction FindAction(Site site, Guid id) => site.CustomActions.Find(a => a.Id == id)
        ?? throw Fail($"User custom action {id} was not found.");

    /// <summary>Installs the package on the site; the app makes its lists (appLists) there.</summary>
    AppInstance AddApp(Site site, byte[] package)
    {
        (string title, string version, _) = ReadPackage(package);
        if (site.Apps.Any(a => string.Equals(a.Title, title, StringComparison.OrdinalIgnoreCase)))
            throw Fail("The app is already installed on this site.");
        var app = new AppInstance { Id = Guid.NewGuid(), Title = title, Version = version };
        site.Apps.Add(app);
        foreach (string list in appLists) site.Lists.TryAdd(list, new());
        return app;
    }

    static void RequireSideLoading(Site site)
    {
        if (!site.Features.Contains(SideLoading)) throw Fail("Sideloading of apps is not enabled on this site.");
    }

    static JsonNode AppJson(AppInstance a) => new JsonObject { ["id"] = a.Id.ToString(), ["title"] = a.Title, ["version"] = a.Version };

    /// <summary>Title (Properties/Title, else App/@Name) and version of an app package; any flaw: "Invalid app package."</summary>
    static (string Title, string Version, Version Parsed) ReadPackage(byte[] bytes)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            ZipArchiveEntry entry = zip.Entries.First(e => e.FullName.Equals("AppManifest.xml", StringComparison.OrdinalIgnoreCase));
            XElement root;
            using (Stream s = entry.Open()) root = XDocument.Load(s).Root;
            string version = ((string)root.Attribute("Version"))?.Trim();
            string title = root.Elements().Where(e => e.Name.LocalName == "Properties").Elements()
                .Where(e => e.Name.LocalName == "Title").Select(e => e.Value.Trim()).FirstOrDefault(t => t.Length > 0)
                ?? ((string)root.Attribute("Name"))?.Trim();
            if (root.Name.LocalName == "App" && !string.IsNullOrEmpty(title) && Version.TryParse(version, out Version parsed))
                return (title, version, parsed);
        }
        catch (Exception) { } // not a zip, no manifest, bad XML: all the same to the caller
        throw Fail("Invalid app package.");
    }

    static byte[] Package(JsonNode op)
    {
        try { return Convert.FromBase64String(Text(op, "package")); }
        catch (FormatException) { throw Fail("Invalid app package."); }
    }

    static Exception Fail(string message) => new InvalidOperationException(message);

    static string Text(JsonNode op, string key, bool required = true)
    {
        JsonNode v = op[key];
        return v == null ? (required ? throw Fail($"The operation needs '{key}'.") : null) : ValueText(v);
    }

    static string ValueText(JsonNode v) => v == null ? null : v.GetValueKind() == JsonValueKind.String ? (string)v : v.ToJsonString();

    static int Number(JsonNode op, string key) => int.TryParse(Text(op, key), out int n) ? n : throw Fail($"'{key}' must be a whole number.");

    static Guid Id(JsonNode op) => Guid.TryParse(Text(op, "id"), out Guid g) ? g : throw Fail("'id' must be a guid.");

    static Dictionary<string, string> Fields(JsonNode op) => (op["fields"] as JsonObject ?? throw Fail("The operation needs 'fields'."))
        .ToDictionary(f => f.Key, f => ValueText(f.Value));
}
