using EAT.Business.Service;
using EAT.Commons.Constants;
using EAT.Commons.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EAT.Tests
{
    /// <summary>
    /// Sets the program up as Global.asax does, against the SharePoint stand-in and the site that ./eat.sh test starts.
    /// </summary>
    public static class TestSetup
    {
        public const string SharePointUrl = "http://127.0.0.1:8091";

        public const string Account = "admin@cysarex.onmicrosoft.com";

        public const string Password = "Passw0rd!";

        public const string SiteUrl = "http://127.0.0.1:8080";

        public static readonly string Root = FindRoot();

        static TestSetup()
        {
            PropertiesUtil.CreateInstance(Path.Combine(Root, "002_EATPresentation", "System.properties"));
            PropertiesUtil.GetInstance().Add(EATConstants.KEY_PhantomJS_Path, Path.Combine(Root, "002_EATPresentation", EATConstants.VAL_PhantomJS_Path));
            string preferences = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Preference.properties");
            File.WriteAllText(preferences, "");
            PreferenceUtil.CreateInstance(preferences);
            SystemUtil.GetInstance().SetUp();
        }

        private static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "EAT.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        public static string Site(string name)
        {
            return SharePointUrl + "/sites/" + name;
        }

        /// <summary>
        /// The stand-in's tenant goes back to its data file.
        /// </summary>
        public static void ResetSharePoint()
        {
            using (WebClient client = new WebClient())
            {
                client.UploadString(SharePointUrl + "/_standin/reset", "");
            }
        }

        /// <summary>
        /// A signed-in service of the route, with an empty site cache, over a fresh tenant.
        /// </summary>
        public static ISharePointService SignIn(string route)
        {
            ResetSharePoint();
            ISharePointService service = SharePointServiceFactory.GetInstance().CreateService(route);
            string message;
            Assert.True(service.Login(SharePointUrl, Account, Password, out message), message);
            service.GetAdmin().RemoveBatchAll();
            service.ClearCache();
            return service;
        }
    }

    /// <summary>
    /// A browser session with the running site: cookies kept, answers read as JSON.
    /// </summary>
    public class WebSession : IDisposable
    {
        private readonly HttpClient _client;

        public WebSession()
        {
            _client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
            {
                BaseAddress = new Uri(TestSetup.SiteUrl),
                Timeout = TimeSpan.FromMinutes(10)
            };
        }

        public HttpResponseMessage Send(HttpMethod method, string path, HttpContent content = null)
        {
            return _client.SendAsync(new HttpRequestMessage(method, path) { Content = content }).Result;
        }

        public string Get(string path)
        {
            return Send(HttpMethod.Get, path).Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Posts form fields (name, value, name, value ...; a name may repeat for a list).
        /// </summary>
        public string Post(string action, params string[] fields)
        {
            List<KeyValuePair<string, string>> form = new List<KeyValuePair<string, string>>();
            for (int i = 0; i + 1 < fields.Length; i += 2)
            {
                form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            }
            return Send(HttpMethod.Post, "/Default/" + action, new FormUrlEncodedContent(form)).Content.ReadAsStringAsync().Result;
        }

        public static object Parse(string json)
        {
            return new JavaScriptSerializer().DeserializeObject(json);
        }

        public Dictionary<string, object> PostJson(string action, params string[] fields)
        {
            return (Dictionary<string, object>)Parse(Post(action, fields));
        }

        public Dictionary<string, object> SignIn(string route)
        {
            return PostJson("Login", "url", TestSetup.SharePointUrl, "username", TestSetup.Account, "password", TestSetup.Password, "route", route);
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
