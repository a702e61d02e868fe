using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

namespace EAT.Tests
{
    /// <summary>
    /// Jobs through the running site, as the page calls them.
    /// </summary>
    public class SiteJobsTests
    {
        public SiteJobsTests()
        {
            TestSetup.ResetSharePoint();
        }

        [Fact]
        public void SignInRefusesAWrongPasswordAndASecondAccountAndIsAudited()
        {
            using (WebSession session = new WebSession())
            {
                Dictionary<string, object> failed = session.PostJson("Login", "url", TestSetup.SharePointUrl, "username", TestSetup.Account, "password", "wrong", "route", "Server");
                Assert.Equal("error", failed["MsgType"]);
                Assert.Contains("password does not match", (string)failed["MsgContent"]);

                Assert.Equal("success", session.SignIn("Server")["MsgType"]);
                Dictionary<string, object> second = session.PostJson("Login", "url", TestSetup.SharePointUrl, "username", "other@cysarex.onmicrosoft.com", "password", TestSetup.Password, "route", "Server");
                Assert.Equal("Session Issue", second["MsgSubject"]);

                string file = ((object[])WebSession.Parse(session.Post("GetAuditLogFiles"))).Cast<string>().Last();
                Assert.Equal("success", session.PostJson("Logout")["MsgType"]);
                Assert.Equal("timeout", session.PostJson("ClearCache")["MsgType"]);
                session.SignIn("Server");
                string log = session.Get("/Default/DownloadAuditLogFile?fileName=" + Path.GetFileName(file));
                Assert.Contains(TestSetup.Account + " [127.0.0.1], Login in", log);
                Assert.Contains(TestSetup.Account + " [127.0.0.1], Log out", log);
            }
        }

        [Fact]
        public void ListingQueuesTheLoadAppBatchForTheSitesWithTheApp()
        {
            using (WebSession session = new WebSession())
            {
                session.SignIn("Server");
                session.Post("ClearCache");
                Dictionary<string, object> page = session.PostJson("LoadSites", "index", "0");
                Assert.Equal(6, page["Total"]);
                Thread.Sleep(1000);
                Dictionary<string, object> batch = session.PostJson("GetLoadAppBatch");
                Assert.Equal(new[] { TestSetup.Site("marketing"), TestSetup.Site("sales"), TestSetup.Site("engineering") },
                    ((object[])batch["SitesList"]).Select(s => ((Dictionary<string, object>)s)["Url"]));

                Dictionary<string, object> app = (Dictionary<string, object>)WebSession.Parse(session.Get("/Default/LoadApp?url=" + TestSetup.Site("engineering")));
                Assert.Equal("1", app["ValidDCSEnabled"]);
                Assert.Equal("0", app["HostedJSEnabled"]);
            }
        }

        [Fact]
        public void ExportedConfigurationImportsBackAndABrokenFileIsRefused()
        {
            using (WebSession session = new WebSession())
            {
                session.SignIn("Server");
                string xml = session.Get("/Default/ExportConfigs?url=" + TestSetup.Site("engineering"));
                Assert.Contains("<Value>DCSABC123_4X5Y</Value>", xml);
                Assert.False(session.Send(HttpMethod.Get, "/Default/ExportConfigs?url=" + TestSetup.Site("hr")).IsSuccessStatusCode);

                Dictionary<string, object> imported = Import(session, xml);
                Assert.Equal(TestSetup.Site("engineering"), imported["Url"]);
                Assert.Equal(4, ((object[])imported["WTConfig"]).Length);
                Assert.Equal("The uploaded configuration file is invalid.", Import(session, "<WAAConfig><Url>")["MsgContent"]);
            }
        }

        private static Dictionary<string, object> Import(WebSession session, string xml)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(xml)), "configFile", "WAAConfigurations.xml");
            return (Dictionary<string, object>)WebSession.Parse(session.Send(HttpMethod.Post, "/Default/ImportConfigs", form).Content.ReadAsStringAsync().Result);
        }
    }
}
