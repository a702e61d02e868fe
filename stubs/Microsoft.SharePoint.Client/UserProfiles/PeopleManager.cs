// Stand-in for Microsoft's SharePoint client object model: the namespace Microsoft.SharePoint.Client.UserProfiles,
// which EAT's simulator files import but whose members EAT does not call. Not Microsoft's code.
namespace Microsoft.SharePoint.Client.UserProfiles
{
    /// <summary>
    /// Empty here, unlike the client library's PeopleManager, which has members.
    /// </summary>
    internal static class PeopleManager
    {
    }
}
