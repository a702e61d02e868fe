/*
 * Drives the running site over HTTP through a WebSession signed in on the Server route, checking
 * app package upload and removal, uploads to the app catalog, and the deploy, upgrade, undeploy
 * and version-loading batches along with batch listing, ending and removal. The constructor resets
 * SharePoint, signs in, clears the cache, points the catalog preference at the appcatalog site and
 * deletes every stored package, so each test starts with an empty package list; Dispose closes the
 * session. Package builds an app zip in memory, Upload posts it as a form, and RunBatch starts a
 * batch action and polls it until it reports Completed, with SiteOf picking one site's row from
 * the answer. OnlineTests reuses these static helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

namespace EAT.Tests
{
    /// <summary>
    /// App packages, versions, app batches and batch management through the running site, on route Server.
    /// </summary>
    public class AppTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own session, set up by
        /// the constructor and closed by Dispose.
        /// </summary>
        private readonly WebSession session = new WebSession();

        public AppTests()
        {
            // The reset comes before sign-in so that sign-in and every check below start from the
            // same SharePoint data, whatever an earlier test changed.
            TestSetup.ResetSharePoint();
            session.SignIn("Server");
            // Drops site data that the site cached during earlier tests.
            session.Post("ClearCache");
            // Fields go as name and value pairs: mail is off, with an empty address, and the
            // catalog address is the appcatalog site, which AWrongAppCatalogAddressIsReported
            // later replaces.
            session.Post("SetUserPreference", "isReceive", "false", "emailAddress", "", "appCatalogAddress", TestSetup.Site("appcatalog"));
            // The answer is a JSON array of stored file names; removing each one lets
            // UploadAppKeepsAPackageOncePerVersionAndRefusesOthers expect exactly one package
            // after its uploads.
            foreach (object package in (object[])WebSession.Parse(session.Post("GetWAAPackages")))
            {
                session.Post("RemoveAppFile", "deleteFileName", (string)package);
            }
        }

        public void Dispose()
        {
            session.Dispose();
        }

        /// <summary>
        /// An app package: a zip whose AppManifest.xml names the app and its version.
        /// </summary>
        public static byte[] Package(string name, string version)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // The writer is disposed first, closing the entry, and then the archive, which
                // writes the zip's directory; ToArray must come after both, or the bytes are not a
                // complete zip.
                using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create))
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("AppManifest.xml").Open()))
                {
                    // The name and version are pasted into the Name and Version attributes without
                    // escaping; the tests then expect the stored file to be called
                    // name-version.app, such as CysarexAdvancedAnalytics-1.0.0.5.app.
                    writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?><App xmlns=\"http://schemas.microsoft.com/sharepoint/2012/app/manifest\" Name=\""
                        + name + "\" Version=\"" + version + "\"><Properties><Title>Cysarex Advanced Analytics</Title></Properties></App>");
                }
                return memory.ToArray();
            }
        }

        public static string Upload(WebSession session, byte[] package)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            // The form part is always named appPackages and always carries the same upload file
            // name, whatever app name the manifest inside holds.
            form.Add(new ByteArrayContent(package), "appPackages", "CysarexAdvancedAnalytics.app");
            // Result blocks until the body is read; the body is parsed as a JSON object holding
            // MsgType and MsgContent.
            Dictionary<string, object> answer = (Dictionary<string, object>)WebSession.Parse(session.Send(HttpMethod.Post, "/Default/UploadApp", form).Content.ReadAsStringAsync().Result);
            // Joining type and text lets a test match the type with StartsWith, as with "success",
            // or a phrase of the text with Contains.
            return answer["MsgType"] + ": " + answer["MsgContent"];
        }

        /// <summary>
        /// Creates a batch with the action and waits until it is completed.
        /// </summary>
        public static Dictionary<string, object> RunBatch(WebSession session, string action, params string[] fields)
        {
            // The action's fields are posted, and the BatchNo in its answer identifies the batch
            // to poll.
            string batchNo = (string)session.PostJson(action, fields)["BatchNo"];
            // 600 polls, 500 ms apart, allow about five minutes before the wait gives up.
            for (int i = 0; i < 600; i++)
            {
                Dictionary<string, object> batch = session.PostJson("GetBatchByNo", "batchNo", batchNo);
                // Only the batch state ends the wait; sites inside a Completed batch can still
                // carry Error or Warning, which the tests check separately.
                if ((string)batch["BatchState"] == "Completed")
                {
                    return batch;
                }
                Thread.Sleep(500);
            }
            // The exception message is the action name, so a failure shows which batch never
            // completed.
            throw new TimeoutException(action);
        }

        public static Dictionary<string, object> SiteOf(Dictionary<string, object> batch, string url)
        {
            // Single throws when no site, or more than one site, in SitesList has the URL, so a
            // site missing from the batch fails the test here.
            return ((object[])batch["SitesList"]).Cast<Dictionary<string, object>>().Single(s => (string)s["Url"] == url);
        }

        [Fact]
        public void UploadAppKeepsAPackageOncePerVersionAndRefusesOthers()
        {
            // A second upload of the same name and version is refused as existing, a manifest
            // naming another app is refused, and bytes that are not a zip are called invalid, so
            // only the first upload is stored.
            Assert.StartsWith("success", Upload(session, Package("CysarexAdvancedAnalytics", "1.0.0.5")));
            Assert.Contains("already exists", Upload(session, Package("CysarexAdvancedAnalytics", "1.0.0.5")));
            Assert.Contains("is not in CysarexAdvancedAnalytics.app", Upload(session, Package("SomethingElse", "1.0.0.5")));
            Assert.Contains("invalid", Upload(session, Encoding.UTF8.GetBytes("no zip")));
            Assert.Equal(new object[] { "CysarexAdvancedAnalytics-1.0.0.5.app" }, WebSession.Parse(session.Post("GetWAAPackages")));

            Assert.Equal("success", session.PostJson("RemoveAppFile", "deleteFileName", "CysarexAdvancedAnalytics-1.0.0.5.app")["MsgType"]);
            Assert.Empty((object[])WebSession.Parse(session.Post("GetWAAPackages")));
        }

        [Fact]
        public void UploadToAppCatalogChangesTheUploadedVersion()
        {
            // With reload true the version is read anew, and after the reset the catalog reports
            // 1.0.0.3.
            Assert.Equal("1.0.0.3", session.PostJson("GetUploadedAppVersion", "reload", "true")["version"]);
            Upload(session, Package("CysarexAdvancedAnalytics", "1.0.0.7"));
            Assert.Equal("success", session.PostJson("UploadToAppCatalog", "appFileName", "CysarexAdvancedAnalytics-1.0.0.7.app")["MsgType"]);
            Assert.Equal("1.0.0.7", session.PostJson("GetUploadedAppVersion", "reload", "false")["version"]);
        }

        [Fact]
        public void AWrongAppCatalogAddressIsReported()
        {
            Upload(session, Package("CysarexAdvancedAnalytics", "1.0.0.5"));
            // Pointing the preference at the nocatalog site makes the next catalog upload fail
            // with the setup message.
            session.Post("SetUserPreference", "isReceive", "false", "emailAddress", "", "appCatalogAddress", TestSetup.Site("nocatalog"));
            Assert.Equal("Please set AppCatalog site address correctly in the Setup dialog!",
                session.PostJson("UploadToAppCatalog", "appFileName", "CysarexAdvancedAnalytics-1.0.0.5.app")["MsgContent"]);
        }

        [Fact]
        public void DeployUpgradeAndUndeployBatchesChangeTheSites()
        {
            Upload(session, Package("CysarexAdvancedAnalytics", "1.0.0.5"));
            Upload(session, Package("CysarexAdvancedAnalytics", "1.0.0.6"));
            string hr = TestSetup.Site("hr"), sales = TestSetup.Site("sales"), finance = TestSetup.Site("finance");

            // The urls field is repeated once per site; hr ends Completed and sales Warning, so
            // one site's warning does not keep the batch from completing.
            Dictionary<string, object> deploy = RunBatch(session, "CreateBatchDeploy", "urls", hr, "urls", sales, "appName", "CysarexAdvancedAnalytics-1.0.0.5.app");
            Assert.Equal("Completed", SiteOf(deploy, hr)["Status"]);
            Assert.Equal("Warning", SiteOf(deploy, sales)["Status"]);
            Assert.Equal(true, session.PostJson("LoadSite", "url", hr)["IsWAAInstalled"]);
            Assert.Equal("1.0.0.5", session.PostJson("LoadSite", "url", hr)["WAAVersion"]);

            Dictionary<string, object> upgrade = RunBatch(session, "CreateUpgradeRequest", "urls", hr, "appName", "CysarexAdvancedAnalytics-1.0.0.6.app");
            Assert.Equal("Completed", SiteOf(upgrade, hr)["Status"]);
            // The installed version is read by a GET with the URL placed unencoded in the query.
            Assert.Equal("1.0.0.6", ((Dictionary<string, object>)WebSession.Parse(session.Get("/Default/GetInstalledWAAVersion?url=" + hr)))["WAAVersion"]);

            // finance ends with Warning rather than Error, and hr afterwards reports the app as no
            // longer installed.
            Dictionary<string, object> undeploy = RunBatch(session, "CreateBatchUndeploy", "urls", hr, "urls", finance);
            Assert.Equal("Completed", SiteOf(undeploy, hr)["Status"]);
            Assert.Equal("Warning", SiteOf(undeploy, finance)["Status"]);
            Assert.Equal(false, session.PostJson("RefreshSite", "url", hr)["IsWAAInstalled"]);

            RunBatch(session, "CreateUpgradeRequest", "urls", finance, "appName", "CysarexAdvancedAnalytics-1.0.0.5.app");
            Assert.Equal("1.0.0.5", session.PostJson("LoadSite", "url", finance)["WAAVersion"]);
        }

        [Fact]
        public void VersionsAreSavedAndLoadedInABatch()
        {
            string marketing = TestSetup.Site("marketing"), hr = TestSetup.Site("hr");
            // The version saved for marketing is what the load-version batch reads back for it,
            // while hr in the same batch ends in Error.
            session.PostJson("SaveVersionNumber", "urls", marketing, "versionNumber", "2.0.0.0");
            Dictionary<string, object> batch = RunBatch(session, "CreateBatchLoadVersion", "urls", marketing, "urls", hr);
            Assert.Equal("2.0.0.0", SiteOf(batch, marketing)["WAAVersion"]);
            Assert.Equal("Completed", SiteOf(batch, marketing)["Status"]);
            Assert.Equal("Error", SiteOf(batch, hr)["Status"]);
        }

        [Fact]
        public void BatchesAreListedEndedAndRemoved()
        {
            string marketing = TestSetup.Site("marketing"), hr = TestSetup.Site("hr");
            // first has run to completion; the batch made by CreateBatch is not run, which is why
            // it must be ended before removal.
            Dictionary<string, object> first = RunBatch(session, "CreateBatchLoadVersion", "urls", marketing, "urls", hr);
            Dictionary<string, object> config = session.PostJson("CreateBatch", "urls", hr);
            string configNo = (string)config["BatchNo"], firstNo = (string)first["BatchNo"];

            // The newest batch is the last one, and its previous batch is the completed
            // load-version batch.
            Assert.Equal(configNo, session.PostJson("GetLastBatch")["BatchNo"]);
            Assert.Equal(firstNo, session.PostJson("GetBatchByNo", "batchNo", configNo)["PrevBatchNo"]);
            Assert.Equal(2, ((object[])WebSession.Parse(session.Post("GetBatchs"))).Length);
            // marketing, which is not among the config batch's URLs, answers with the subject
            // Watch Site Pending, while hr, which is in the batch but not yet run, has a null
            // Status.
            Assert.Equal("Watch Site Pending", session.PostJson("WatchSiteInBatch", "batchNo", configNo, "url", marketing)["MsgSubject"]);
            Assert.Null(session.PostJson("WatchSiteInBatch", "batchNo", configNo, "url", hr)["Status"]);

            // Removing a batch that has not been ended is refused; after EndBatch the same removal
            // succeeds and the batch can no longer be found.
            Assert.Equal("error", session.PostJson("RemoveBatch", "batchNo", configNo)["MsgType"]);
            session.PostJson("EndBatch", "batchNo", configNo);
            Assert.Equal("success", session.PostJson("RemoveBatch", "batchNo", configNo)["MsgType"]);
            Assert.Equal("No batch to process.", session.PostJson("GetBatchByNo", "batchNo", configNo)["MsgContent"]);

            // Single requires exactly one listed file ending in Working.txt; only its file name is
            // sent to the download action.
            string file = Path.GetFileName(((object[])WebSession.Parse(session.Post("GetBatchFiles"))).Cast<string>().Single(f => f.EndsWith("Working.txt")));
            string log = session.Get("/Default/DownloadBatchFile?fileName=" + file);
            // The working log records the start of the first batch and hr's LoadVersion error.
            Assert.Contains("-Start-" + firstNo, log);
            Assert.Contains(hr + " LoadVersion Error", log);
        }
    }
}
