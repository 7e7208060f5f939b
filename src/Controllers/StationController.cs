/*
 * Returns the station index and info views, passing no model to either.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace eCoSticker.Controllers
{
    public class StationController : Controller
    {
        // GET: /Station/
        public ActionResult Index()
        {
            return View();
        }
        // GET: /Station/Info/
        public ActionResult Info()
        {
            return View();
        }
	}
}
