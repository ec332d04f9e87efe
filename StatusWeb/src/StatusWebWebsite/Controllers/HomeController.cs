using System.Web.Mvc;

namespace StatusWebWebsite.Controllers
{
    /// <summary>
    /// The home page and its two login links. The sign-in services are not part of this site, so
    /// both login actions lead back to the home page.
    /// </summary>
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult UseEntraIdClick()
        {
            return RedirectToAction("Index");
        }

        public ActionResult UseWindowsClick()
        {
            return RedirectToAction("Index");
        }
    }
}
