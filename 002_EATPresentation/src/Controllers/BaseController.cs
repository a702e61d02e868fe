using System.Web.Mvc;

namespace EAT.Presentation.Controllers
{
    /// <summary>
    /// The base of the site's controllers.
    /// </summary>
    public abstract class BaseController : Controller
    {
    }
}
