/*
 * Serves the home page, setting its title in ViewBag, and a Test page; neither action passes a
 * model to its view.
 */
using ICON.Database;
using ICON.Provider;
using ICON.Utilities;
using System;
using System.Web;
using System.Web.Mvc;

namespace eCoSticker.Controllers
{
    public class HomeController : Controller
    {
        // GET: /Home/
        public ActionResult Index()
        {
            ViewBag.Title = "Home Page";

            return View();
        }

        public ActionResult Test()
        {
            return View();
        }

    }
}
