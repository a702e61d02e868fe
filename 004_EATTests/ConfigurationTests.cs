/*
 * Checks the Server route service on live sites: saving configuration, user profile and plugin
 * lists, creating or updating the custom action that carries a site's load script, uninstalling,
 * and a configuration batch that copies a reference site to others. Loaded fetches a site's status
 * and then its app configuration into the same SiteEntity, and each test reads flags and lists off
 * that entity after a save. The batch test turns mail on, runs the batch synchronously and then
 * reads the mail log written under the test root.
 */
using EAT.Business.Batch;
using EAT.Business.Service;
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EAT.Tests
{
    /// <summary>
    /// Saving configuration, the Cysarex custom action, uninstalling, and the configuration batch, on route Server.
    /// </summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// xUnit builds an instance per test, so each test gets its own signed-in service.
        /// </summary>
        private readonly ISharePointService service = TestSetup.SignIn(EATConstants.RouteServer);

        private SiteEntity Loaded(string name)
        {
            // LoadAppConfigs is given only the URL, yet the lists and flags read later appear on
            // this same entity.
            SiteEntity site = service.LoadSiteStatus(TestSetup.Site(name));
            service.LoadAppConfigs(site.Url);
            return site;
        }

        [Fact]
        public void SavesWriteTheLists()
        {
            SiteEntity sales = service.GetSiteEntity(TestSetup.Site("sales"));
            // Each save answers null when it succeeds.
            Assert.Null(service.SaveConfig(sales, new List<WTConfigEntity> { new WTConfigEntity { Title = "Use Hosted JS", Group = "General", WTConfigValue = "1" } }));
            Assert.Null(service.SaveUserProfile(sales, new List<WTUserProfileEntity> { new WTUserProfileEntity { Title = "Office", Group = "User Profile", WTUserProfileValue = "1" } }));
            Assert.Null(service.SavePlugins(sales, new List<WTPluginsEntity> { new WTPluginsEntity { Title = "DCS ID", Group = "Plugins", WTPluginsValue = "DCSABC123_4X5Y" } }));

            // The return value is ignored and the checks read sales, so the entity from
            // GetSiteEntity is the one that loading fills.
            Loaded("sales");
            // HostedJSEnabled follows the saved Use Hosted JS value, and after loading WTConfig
            // holds four entries.
            Assert.True(sales.HostedJSEnabled && sales.ValidDCSEnabled);
            Assert.Equal("1", sales.WTUserProfile.Single(p => p.Title == "Office").WTUserProfileValue);
            Assert.Equal(4, sales.WTConfig.Count);
        }

        [Fact]
        public void CustomActionIsCreatedWhenMissingAndUpdatedWhenItsScriptDiffers()
        {
            SiteEntity sales = Loaded("sales");
            sales.CysarexLoadJs = "window.cysarexConfig = { site: '" + sales.Url + "' };";
            // sales has no custom action yet; validation creates one, stores its id as
            // wtCustomActionId, and the action's script then equals the site's load script.
            Assert.Null(service.ValidateCysarexCustomAction(sales, service.GetSiteConfigValue(sales, "wtCustomActionId")));
            string id = (string)service.GetSiteConfigValue(sales, "wtCustomActionId");
            Assert.Equal(sales.CysarexLoadJs, service.GetScriptBlock(sales, id));

            SiteEntity marketing = Loaded("marketing");
            object markedId = service.GetSiteConfigValue(marketing, "wtCustomActionId");
            marketing.CysarexLoadJs = "window.cysarexConfig = { changed: true };";
            // marketing already has an action; a changed script is written into it while the
            // stored id stays the same.
            Assert.Null(service.ValidateCysarexCustomAction(marketing, markedId));
            Assert.Equal(marketing.CysarexLoadJs, service.GetScriptBlock(marketing, markedId));
            Assert.Equal(markedId, service.GetSiteConfigValue(marketing, "wtCustomActionId"));
        }

        [Fact]
        public void UninstallTurnsTrackingOffAndRemovesTheCustomActionAndTheAssetsList()
        {
            SiteEntity marketing = Loaded("marketing");
            // Each step answers null on success, and a second custom action uninstall only warns
            // because the action is already gone.
            Assert.Null(service.UninstallCysarex(marketing));
            Assert.Null(service.UninstallCysarexCustomAction(marketing));
            Assert.Null(service.UninstallCysarexAssetsList(marketing));

            Assert.Equal(ResultMsg.TypeWarn, service.UninstallCysarexCustomAction(marketing).MsgType);
            Loaded("marketing");
            // After reloading, tracking is off and no load script is left.
            Assert.False(marketing.TrackEnabled);
            Assert.Null(marketing.CysarexLoadJs);
        }

        [Fact]
        public void ConfigurationBatchCopiesTheReferenceSiteAndMailsTheResult()
        {
            // Mail is turned on to the given address so the batch result is written to the mail
            // log read at the end.
            service.SetUserPreference(true, "batch@cysarex.local", null);
            string marketing = TestSetup.Site("marketing"), engineering = TestSetup.Site("engineering");
            BatchManager batchMgr = service.GetBatchMgr();
            // The cast gives access to AddWTConfig and the other reference-list setters.
            BatchConfigEntity batch = (BatchConfigEntity)batchMgr.CreateConfigBatch(new List<string> { marketing, engineering });

            // marketing's configuration with Enable Tracking set to 0 is saved to marketing and
            // added as the batch's reference, keyed by marketing's URL.
            List<WTConfigEntity> config = service.GetWTConfigForProcess(Loaded("marketing")).Cast<WTConfigEntity>().ToList();
            config.Single(c => c.Title == "Enable Tracking").WTConfigValue = "0";
            Assert.Null(service.SaveConfig(service.GetSiteEntity(marketing), config));
            batch.AddWTConfig(marketing, config);
            batch.AddWTUserProfile(marketing, new List<WTUserProfileEntity> { new WTUserProfileEntity { Title = "Department", Group = "User Profile", WTUserProfileValue = "0" } });
            batch.AddWTPlugins(marketing, new List<WTPluginsEntity>());
            // The checks that follow read the final state, so Run has finished the batch before it
            // returns.
            batch.Run(null);
            // Mail is switched off again so later tests send none.
            service.SetUserPreference(false, "", null);

            Assert.Equal(EATConstants.BatchStatusCompleted, batch.BatchState);
            Assert.All(batch.DicBatchUpdateSite.Values, s => Assert.Equal(EATConstants.BatchSiteStatusCompleted, s.Status));
            // engineering now matches the reference: tracking off, hosted JS on, Department 0 and
            // no load script, while its app version stays 1.0.0.2.
            SiteEntity target = Loaded("engineering");
            Assert.False(target.TrackEnabled);
            Assert.True(target.HostedJSEnabled);
            Assert.Equal("0", target.WTUserProfile.Single(p => p.Title == "Department").WTUserProfileValue);
            Assert.Null(target.CysarexLoadJs);
            Assert.Equal("1.0.0.2", service.LoadAppVersionFromConfig(target));
            Assert.Contains("Subject: SharePoint Batch Configuration Completed - " + batch.BatchNo,
                File.ReadAllText(Path.Combine(TestSetup.Root, ".run", "logs", "smtp.log")));
        }
    }
}
