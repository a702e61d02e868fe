using EAT.Commons.Constants;
using EAT.Commons.Entities;

namespace EAT.Business.Service
{
    /// <summary>
    /// Makes the SharePoint service of a route: Online or Server
    /// </summary>
    public class SharePointServiceFactory
    {
        private static SharePointServiceFactory instance;

        private SharePointServiceFactory()
        {
        }

        public static SharePointServiceFactory GetInstance()
        {
            if (instance == null)
            {
                instance = new SharePointServiceFactory();
            }
            return instance;
        }

        /// <summary>
        /// The service for a sign-in on the route chosen on the page.
        /// </summary>
        public ISharePointService CreateService(string route)
        {
            return CreateService(route, null);
        }

        /// <summary>
        /// The service for a user who has signed in: his route, account and password.
        /// </summary>
        public ISharePointService CreateService(AdminUserEntity admin)
        {
            return CreateService(admin.Route, admin);
        }

        private ISharePointService CreateService(string route, AdminUserEntity admin)
        {
            if (route == EATConstants.RouteServer)
            {
                return new ServerSharePointService(admin);
            }
            return new OnlineSharePointService(admin);
        }
    }
}
