/*
 * Returns the login view with no model.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace eCoSticker.Controllers
{
    public class loginController : Controller
    {
        // GET: /login/
        public ActionResult Index()
        {
            return View();
        }
    }
}
