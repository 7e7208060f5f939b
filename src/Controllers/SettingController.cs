/*
 * Returns the settings views for the overview, account, configuration and printer pages, each with
 * no model passed.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace eCoSticker.Controllers
{
    public class SettingController : Controller
    {
        // GET: /Setting/
        public ActionResult Index()
        {
            return View();
        }

        // GET: /Setting/AccountSetting/
        public ActionResult AccountSetting()
        {
            return View();
        }
        // GET: /Setting/ConfigSetting/
        public ActionResult ConfigSetting()
        {
            return View();
        }

        // GET: /Setting/PrinterSetting/
        public ActionResult PrinterSetting()
        {
            return View();
        }
	}
}
