/*
 * Static helpers that build the application's base address from the current request, open a
 * database connection from app settings and give a user record as JSON.
 */
using Newtonsoft.Json;
using System;
using System.Configuration;

namespace eCoSticker
{
    public static class StaticVariable
    {

        public static String Root()
        {
            var http = System.Web.HttpContext.Current;

            var address = new Uri(http.Request.Url.AbsoluteUri);

            var authority = address.GetLeftPart(UriPartial.Authority);

            // Joins scheme, host and any port with the application's virtual path, which is "/"
            // when the application runs at the site root.
            return authority + http.Request.ApplicationPath;
        }

        public static ICON.Provider.Connection GetDB()
        {
            string db = "";

            // Without a db setting, an empty string is passed to the Connection constructor.
            if (ConfigurationManager.AppSettings["db"] != null)
            {
                db = ConfigurationManager.AppSettings["db"].ToString();
            }

            return new ICON.Provider.Connection(db);

        }

        public static object OnlineUser()
        {
            var staff = new { UserId = "", UserName = "", DisplayName = "" };
          
           // Returns a JSON string whose three fields are empty, typed as object.
           return JsonConvert.SerializeObject(staff);

        }
    }
}
