// Stand-in for Microsoft's SharePoint client object model: webs, sites, lists, user custom actions,
// features and apps, as EAT calls them. See ClientContext.cs. Not Microsoft's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.SharePoint.Client
{
    public class Web : ClientObject
    {
        internal Web(ClientContext context) : base(context)
        {
            Lists = new ListCollection(context);
        }

        public ListCollection Lists { get; private set; }

        internal override Dictionary<string, object> LoadOp()
        {
            return Op("web");
        }

        public AppInstance LoadAndInstallApp(Stream appPackageStream)
        {
            AppInstance instance = new AppInstance(Context, null);
            Context.AddQuery(Op("installApp", "package", Base64(appPackageStream)), instance.Fill);
            return instance;
        }
    }

    public class Site : ClientObject
    {
        internal Site(ClientContext context) : base(context)
        {
            Features = new FeatureCollection(context);
            UserCustomActions = new UserCustomActionCollection(context);
        }

        public Guid Id { get; private set; }

        public FeatureCollection Features { get; private set; }

        public UserCustomActionCollection UserCustomActions { get; private set; }

        internal override Dictionary<string, object> LoadOp()
        {
            return Op("site");
        }

        internal override void Fill(object result)
        {
            Id = new Guid((string)((Dictionary<string, object>)result)["id"]);
        }
    }

    public class ListCollection
    {
        private readonly ClientContext _context;

        internal ListCollection(ClientContext context)
        {
            _context = context;
        }

        public List GetByTitle(string title)
        {
            return new List(_context, title);
        }
    }

    public class List : ClientObject
    {
        internal List(ClientContext context, string title) : base(context)
        {
            Title = title;
        }

        public string Title { get; private set; }

        public ListItemCollection GetItems(CamlQuery query)
        {
            // Only the RowLimit of the view XML is read in this stub. The Query part, such as a
            // Where or OrderBy, is ignored and all items come back, unlike SharePoint, which
            // applies the CAML query.
            Match rowLimit = Regex.Match(query.ViewXml ?? "", @"<RowLimit[^>]*>\s*(\d+)\s*</RowLimit>");
            return new ListItemCollection(this, rowLimit.Success ? int.Parse(rowLimit.Groups[1].Value) : (int?)null);
        }

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            // The creation information is ignored in this stub, so a folder or leaf name set on it
            // has no effect, unlike SharePoint, which uses it.
            return new ListItem(this, 0, new Dictionary<string, object>());
        }

        public void DeleteObject()
        {
            Context.AddQuery(Op("deleteList", "list", Title), null);
        }
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }

        public static CamlQuery CreateAllItemsQuery()
        {
            return new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\"><Query></Query></View>" };
        }
    }

    public class ListItemCreationInformation
    {
    }

    public class ListItemCollection : ClientObjectList<ListItem>
    {
        internal ListItemCollection(List list, int? rowLimit)
            : base(list.Context, () => Op("items", "list", list.Title, "rowLimit", rowLimit),
                r => new ListItem(list, (int)r["id"], (Dictionary<string, object>)r["fields"]))
        {
        }
    }

    public class ListItem : ClientObject
    {
        private readonly List _list;

        private readonly Dictionary<string, object> _changes = new Dictionary<string, object>();

        private readonly Dictionary<string, object> _fieldValues;

        internal ListItem(List list, int id, Dictionary<string, object> fieldValues) : base(list.Context)
        {
            _list = list;
            Id = id;
            _fieldValues = fieldValues;
        }

        public int Id { get; private set; }

        public object this[string fieldName]
        {
            get
            {
                object value;
                return _fieldValues.TryGetValue(fieldName, out value) ? value : null;
            }
            set
            {
                _fieldValues[fieldName] = value;
                _changes[fieldName] = value;
            }
        }

        public void Update()
        {
            if (Id == 0)
            {
                Context.AddQuery(Op("addItem", "list", _list.Title, "fields", new Dictionary<string, object>(_changes)),
                    r => Id = (int)((Dictionary<string, object>)r)["id"]);
            }
            else
            {
                Context.AddQuery(Op("updateItem", "list", _list.Title, "id", Id, "fields", new Dictionary<string, object>(_changes)), null);
            }
            _changes.Clear();
        }

        public void DeleteObject()
        {
            Context.AddQuery(Op("deleteItem", "list", _list.Title, "id", Id), null);
        }
    }

    public class UserCustomActionCollection : ClientObjectList<UserCustomAction>
    {
        internal UserCustomActionCollection(ClientContext context)
            : base(context, () => Op("customActions"), r => new UserCustomAction(context, r))
        {
        }

        public UserCustomAction Add()
        {
            return new UserCustomAction(Context, null);
        }
    }

    public class UserCustomAction : ClientObject
    {
        internal UserCustomAction(ClientContext context, Dictionary<string, object> values) : base(context)
        {
            if (values != null)
            {
                Id = new Guid((string)values["id"]);
                Location = (string)values["location"];
                ScriptBlock = (string)values["scriptBlock"];
                Sequence = (int)values["sequence"];
            }
        }

        public Guid Id { get; private set; }

        public string Location { get; set; }

        public string ScriptBlock { get; set; }

        public int Sequence { get; set; }

        public void Update()
        {
            if (Id == Guid.Empty)
            {
                Context.AddQuery(Op("addCustomAction", "location", Location, "scriptBlock", ScriptBlock, "sequence", Sequence),
                    r => Id = new Guid((string)((Dictionary<string, object>)r)["id"]));
            }
            else
            {
                Context.AddQuery(Op("updateCustomAction", "id", Id.ToString(), "location", Location, "scriptBlock", ScriptBlock, "sequence", Sequence), null);
            }
        }

        public void DeleteObject()
        {
            Context.AddQuery(Op("deleteCustomAction", "id", Id.ToString()), null);
        }
    }

    public enum FeatureDefinitionScope
    {
        None
    }

    public class Feature : ClientObject
    {
        internal Feature(ClientContext context, Guid definitionId) : base(context)
        {
            DefinitionId = definitionId;
        }

        public Guid DefinitionId { get; private set; }
    }

    public class FeatureCollection : ClientObjectList<Feature>
    {
        internal FeatureCollection(ClientContext context)
            : base(context, () => Op("features"), r => new Feature(context, new Guid((string)r["definitionId"])))
        {
        }

        public Feature Add(Guid featureId, bool force, FeatureDefinitionScope featdefScope)
        {
            // force and featdefScope are dropped in this stub, unlike SharePoint, which sends them
            // to the server.
            Context.AddQuery(Op("addFeature", "id", featureId.ToString()), null);
            return new Feature(Context, featureId);
        }

        public void Remove(Guid featureId, bool force)
        {
            // force is dropped here too.
            Context.AddQuery(Op("removeFeature", "id", featureId.ToString()), null);
        }

        public ClientQuery<Feature> Where(Func<Feature, bool> predicate)
        {
            return new ClientQuery<Feature>(this, predicate);
        }
    }

    public class AppInstance : ClientObject
    {
        internal AppInstance(ClientContext context, Dictionary<string, object> values) : base(context)
        {
            if (values != null)
            {
                Fill(values);
            }
        }

        public Guid Id { get; private set; }

        public string Title { get; private set; }

        internal override void Fill(object result)
        {
            Dictionary<string, object> values = (Dictionary<string, object>)result;
            Id = new Guid((string)values["id"]);
            Title = (string)values["title"];
        }

        public void Uninstall()
        {
            Context.AddQuery(Op("uninstallApp", "id", Id.ToString()), null);
        }

        public void Upgrade(Stream appPackageStream)
        {
            Context.AddQuery(Op("upgradeApp", "id", Id.ToString(), "package", Base64(appPackageStream)), null);
        }
    }

    public static class AppCatalog
    {
        public static ClientObjectList<AppInstance> GetAppInstances(ClientContext context, Web web)
        {
            // The web argument is ignored, so the instances are those of the context's site,
            // whereas SharePoint returns those of the given web.
            return new ClientObjectList<AppInstance>(context, () => ClientObject.Op("appInstances"), r => new AppInstance(context, r));
        }
    }

    public static class File
    {
        /// <summary>
        /// Uploads the stream to the server-relative URL of the context's host.
        /// </summary>
        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            Uri uri = new Uri(context.Url);
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                context.Send("PUT", uri.GetLeftPart(UriPartial.Authority) + serverRelativeUrl, "application/octet-stream", memory.ToArray());
            }
        }
    }
}
