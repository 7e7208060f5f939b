/*
 * Serves a POST web API action that reads the Master_Printer rows whose Status is 'active' and
 * returns them, converted by ConvertRowToClass, in a ResponseObject with status "1" and message
 * "success". The connection comes from StaticVariable.GetDB and is opened before the query runs.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using ICON.Provider;
using Newtonsoft.Json;
using System.Web.Http;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Data;
using ICON.Utilities;
using System.Net.Mail;

namespace eCoSticker.Controllers.api
{
    public class QueryController : ApiController
    {

        [ActionName("getPrinter"), HttpPost]
        public object LoadPrinter(dynamic param)
        {
            dynamic obj = param.obj.ToObject<Dictionary<string, object>>();
            var db = StaticVariable.GetDB();
            db.Open();
            // The using block disposes db whether the action returns or throws.
            using (db)
            {
                try
                {
                    StringBuilder sbd = new StringBuilder();
                    sbd.AppendLine("select ");
                    sbd.AppendLine("* ");
                    sbd.AppendLine("from ");
                    sbd.AppendLine("Master_Printer ");
                    sbd.AppendLine("where ");
                    sbd.AppendLine("Status = 'active' ");

                    DataTable data = db.ExecuteQuery(sbd.ToString());

                    return new ResponseObject
                    {
                        status = "1",
                        message = "success",
                        data = ICON.Utilities.Convert.ConvertRowToClass(data)
                    };
                }
                catch (Exception)
                {
                    // Rethrowing with a bare throw keeps the original exception and its stack
                    // trace, and db is still disposed as the exception leaves the using block.
                    throw;
                }
            }

        }

    }
}
