/*
 * Returns the master index view and the sticker upload view, passing no model to either.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace eCoSticker.Controllers
{
    public class MasterController : Controller
    {
        // GET: /Master/
        public ActionResult Index()
        {
            return View();
        }
        // GET: /Master/UploadSticker/
        public ActionResult UploadSticker()
        {
            return View();
        }

	}
}
