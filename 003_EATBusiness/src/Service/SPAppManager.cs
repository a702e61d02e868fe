/*
 * Installs, upgrades and uninstalls app packages on a SharePoint web through the client object
 * model. Deploy and Upgrade each put their work between EnsureSideLoadingFeature and
 * RemoveSideLoadingFeature, which turn on the site feature with id SideLoadingFeatureId only for
 * the length of the call. The static sideLoadingSites list is shared by all callers and records
 * the sites where that feature was already active, so the removal step leaves it in place there.
 * Undeploy and Upgrade choose installed apps by matching their Title against
 * EATConstants.AppNames.
 */
using EAT.Commons.Constants;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace EAT.Business.Service
{
    public class SPAppManager
    {
        private static readonly Guid SideLoadingFeatureId = new Guid("AE3A1339-61F5-4f8f-81A7-ABD2DA956A7D");

        public static AppInstance Deploy(ClientContext context, string appFullPath)
        {

            // Called outside the try so that, if enabling the feature fails, the finally block
            // does not try to remove it.
            EnsureSideLoadingFeature(context);
            try
            {
                using (FileStream fs = System.IO.File.OpenRead(appFullPath))
                {
                    // The install request reaches the server only at the ExecuteQuery below, while
                    // the using block still holds the package file open.
                    AppInstance appInstance = context.Web.LoadAndInstallApp(fs);
                    context.Load(appInstance);
                    context.ExecuteQuery();
                    return appInstance;
                }
            }
            finally
            {
                // Runs whether the install succeeded or threw, so the feature stays on afterwards
                // only for sites that had it before Deploy.
                RemoveSideLoadingFeature(context);
            }
        }

        public static void Undeploy(ClientContext context)
        {
            ClientObjectList<AppInstance> appInstanceCollection = AppCatalog.GetAppInstances(context, context.Web);

            context.Load(appInstanceCollection);
            // One round trip loads every app instance of the current web; each match then gets its
            // own uninstall request, so every app whose Title is in EATConstants.AppNames is
            // removed, not just the first.
            context.ExecuteQuery();
            foreach (AppInstance installedApp in appInstanceCollection)
            {
                if (EATConstants.AppNames.Contains(installedApp.Title))
                {
                    installedApp.Uninstall();
                    context.ExecuteQuery();
                }
            }
        }

        public static AppInstance Upgrade(ClientContext context, string appFilePath)
        {
            EnsureSideLoadingFeature(context);

            try
            {
                ClientObjectList<AppInstance> appInstanceCollection = AppCatalog.GetAppInstances(context, context.Web);

                context.Load(appInstanceCollection);
                context.ExecuteQuery();
                // Only the first instance whose Title matches is upgraded and returned; null is
                // returned when none match.
                foreach (AppInstance installedApp in appInstanceCollection)
                {
                    if (EATConstants.AppNames.Contains(installedApp.Title))
                    {
                        using (FileStream fs = System.IO.File.OpenRead(appFilePath))
                        {
                            installedApp.Upgrade(fs);
                            context.ExecuteQuery();
                            return installedApp;
                        }
                    }
                }
                return null;
            }
            finally
            {
                RemoveSideLoadingFeature(context);
            }
        }

        /// <summary>
        /// Ids of site collections whose feature was already active when EnsureSideLoadingFeature
        /// checked it; being static, it is shared across every context and call.
        /// </summary>
        private static List<Guid> sideLoadingSites = new List<Guid>();

        private static void EnsureSideLoadingFeature(ClientContext ctx)
        {
            Site s = ctx.Site;
            ctx.Load(s, site => site.Id);
            ctx.ExecuteQuery();
            // Any entry left from an earlier call is dropped first, so the id is added back below
            // only if the feature is active right now.
            if (sideLoadingSites.Contains(s.Id))
            {
                sideLoadingSites.Remove(s.Id);
            }
            IEnumerable<Feature> features = ctx.LoadQuery(ctx.Site.Features.Where(f => f.DefinitionId == SideLoadingFeatureId));
            ctx.ExecuteQuery();
            if (features.Any())
            {
                sideLoadingSites.Add(s.Id);
            }
            else
            {
                // Activates the feature with force set to true without recording the site id, so
                // RemoveSideLoadingFeature will deactivate it afterwards.
                ctx.Site.Features.Add(SideLoadingFeatureId, true, FeatureDefinitionScope.None);
                ctx.ExecuteQuery();
            }
        }

        private static void RemoveSideLoadingFeature(ClientContext ctx)
        {
            Site s = ctx.Site;
            ctx.Load(s, site => site.Id);
            ctx.ExecuteQuery();
            // A recorded site had the feature before the operation began, so it is left active.
            if (sideLoadingSites.Contains(s.Id))
            {
                return;
            }
            IEnumerable<Feature> features = ctx.LoadQuery(ctx.Site.Features.Where(f => f.DefinitionId == SideLoadingFeatureId));
            ctx.ExecuteQuery();
            if (features.Any())
            {
                ctx.Site.Features.Remove(SideLoadingFeatureId, true);
                sideLoadingSites.Remove(s.Id);
                ctx.ExecuteQuery();
            }
        }
    }
}
