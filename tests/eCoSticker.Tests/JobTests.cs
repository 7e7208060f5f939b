/*
 * Integration tests that call the API controllers, and the MVC controller's Upload action, on the
 * database reached through StaticVariable.GetDB, checking both their JSON results and the rows
 * left behind. Json turns each result into a JObject so that assertions read fields by name.
 * Helpers seed VCs with raw SQL, create printers and find accounts, and Upload fakes just enough
 * of an HTTP request for a file post. The sticker fixture is built once, on first use by whichever
 * test needs it, and shared afterwards. Parallel runs are switched off because the tests share one
 * database file and one test changes CultureInfo.CurrentCulture.
 */
using ICON.Provider;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Xunit;
using Api = eCoSticker.Controllers.api;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eCoSticker.Tests
{
    public class JobTests
    {
        static JobTests()
        {
            // Runs once, before any test in the class touches the database, so rows seeded by an
            // earlier run do not change counts or lookups here. File.Delete does nothing when the
            // file is absent.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ecosticker-test.db"));
        }

        // A VC with two VINs, two uploads, and the second one saved.
        private static readonly Lazy<string[]> sticker = new Lazy<string[]>(() =>
        {
            // Built on first use of sticker.Value and cached by Lazy for the rest of the run. The
            // array holds the VC id, the first upload's id and the second upload's id, in that
            // order.
            string vc = NewVc("VC-STICKER");
            string first = (string)Upload(vc, "text/xml")["TransactionId"];
            string second = (string)Upload(vc, "text/xml")["TransactionId"];
            // eco["data"][0] is the second upload's row exactly as LoadEcoDATA returns it, and it
            // is passed back under the key eCo.
            JObject eco = Json(new Api.ManageStickerController().LoadEcoDATA(Body("{objSearch:{Id:'" + second + "'}}")));
            Json(new Api.ManageStickerController().SaveUploadEcoSticker(new JObject { { "eCo", eco["data"][0] } }));
            return new[] { vc, first, second };
        });

        [Fact]
        public void Upload_StoresATempStickerWithFourAttachments_AndRefusesAFileThatIsNotXml()
        {
            string vc = NewVc("VC-UPLOAD");
            JObject result = Upload(vc, "text/xml");
            Assert.Equal(1, (int)result["status"]);
            JObject eco = Json(new Api.ManageStickerController().LoadEcoDATA(Body("{objSearch:{Id:'" + result["TransactionId"] + "'}}")));
            Assert.Equal("Temp", (string)eco["data"][0]["Status"]);
            // The four attachments are the thumbnail, picture, sticker image and PDF that Upload
            // puts in the XML. They are filed under the VC id rather than the upload's id, and
            // they stay temp until the sticker is saved.
            Assert.Equal("4", Query("select count(*) from Sys_FileAttach where RefId = @id and IsTemp = 1", vc).Rows[0][0].ToString());

            // The same XML sent as text/plain is refused, so the check rests on the content type
            // and not on the content.
            Assert.Equal("Error in upload file", (string)Upload(vc, "text/plain")["message"]);
        }

        [Fact]
        public void SaveUploadEcoSticker_ActivatesTheStickerAndItsVc_AndDropsTheTempUpload()
        {
            string[] ids = sticker.Value;
            JObject view = Json(new Api.ManageStickerController().GetViewEco(Body("{objSearch:{Id:'" + ids[0] + "'}}")));
            // GetViewEco, looked up by VC id, should now return the second upload's sticker, and
            // the VC's status, read back as vc_Status, should be active.
            Assert.Equal(ids[2], (string)view["data"][0]["Id"]);
            Assert.Equal("active", (string)view["data"][0]["vc_Status"]);
            // The first upload, which was never saved, has been deleted. Four non-temp attachments
            // remain and no temp ones, so the first upload's four temp attachments are gone too.
            Assert.Equal(0, Query("select * from EcoSticker where Id = @id", ids[1]).Rows.Count);
            Assert.Equal("4", Query("select count(*) from Sys_FileAttach where RefId = @id and IsTemp = 0", ids[0]).Rows[0][0].ToString());
            Assert.Equal(0, Query("select * from Sys_FileAttach where RefId = @id and IsTemp = 1", ids[0]).Rows.Count);
        }

        [Fact]
        public void GetEcosticker_FiltersByPartOfTheVcNumber_PagesAndFormatsTheDate()
        {
            NewVc("ECO-FILTER-1");
            NewVc("ECO-FILTER-2");
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture formats dates differently from the expected string, so a match shows
            // that the date format does not follow the current culture. The finally block restores
            // the culture even if the call throws.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            JObject result;
            try
            {
                // The lower-case 'filter' matches both seeded VC numbers, and a page size of 1
                // splits them over two pages, which gives TotalRecord 2 and LastPage 2.
                result = Json(new Api.ManageStickerController().LoadEcosticker(Body("{gridOption:{CurrentPage:1,PageSize:1},objSearch:{vcno:'filter'}}")));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal(2, (int)result["data"]["info"]["TotalRecord"]);
            Assert.Equal(2, (int)result["data"]["info"]["LastPage"]);
            JToken row = Assert.Single(result["data"]["data"]);
            // Page 1 is expected to hold ECO-FILTER-2. The date is the fixed creation time that
            // NewVc writes, shown day first with the hour unpadded, and cnt_VINNO counts the two
            // VINs that NewVc inserts.
            Assert.Equal("ECO-FILTER-2", (string)row["VCNO"]);
            Assert.Equal("02/01/2026 3:04", (string)row["vcCreateDate"]);
            Assert.Equal(2, (int)row["cnt_VINNO"]);
        }

        [Fact]
        public void GetTest_ListsAndPagesTheVcs()
        {
            NewVc("ECO-TEST-1");
            // CurrentPage 0 is sent here, and the only VC whose number contains ECO-TEST comes
            // back.
            JObject result = Json(new Api.ManageStickerController().GetTest(Body("{gridOption:{CurrentPage:0,PageSize:5},objSearch:{vcno:'ECO-TEST'}}")));
            Assert.Equal("ECO-TEST-1", (string)Assert.Single(result["data"]["data"])["VCNO"]);
        }

        [Fact]
        public void GetVcData_AndGetVin_ReadByVcId()
        {
            string vc = NewVc("VC-READ");
            JObject data = Json(new Api.ManageStickerController().LoadVC_DATA(Body("{objSearch:{Id:'" + vc + "'}}")));
            Assert.Equal("VC-READ", (string)data["data"][0]["VCNO"]);
            // Page 1 of size 1 over the VC's two VINs is expected to hold the second one.
            JObject vins = Json(new Api.ManageStickerController().LoadVIN_DATA(Body("{gridOption:{CurrentPage:1,PageSize:1},objSearch:{Id:'" + vc + "'}}")));
            Assert.Equal(2, (int)vins["data"]["info"]["TotalRecord"]);
            Assert.Equal("VC-READ-V2", (string)Assert.Single(vins["data"]["data"])["VINNO"]);
        }

        [Fact]
        public void GetImage_ReturnsTheAttachmentBytes_AndAnErrorForAnUnknownId()
        {
            JObject view = Json(new Api.ManageStickerController().GetViewEco(Body("{objSearch:{Id:'" + sticker.Value[0] + "'}}")));
            // Stk_Picture holds the attachment id that getImage serves. The first byte, 0x89,
            // starts the PNG signature and matches the PNG that Upload encodes.
            byte[] bytes = new Api.ManageStickerController().getImage((string)view["data"][0]["Stk_Picture"]).Content.ReadAsByteArrayAsync().Result;
            Assert.Equal(0x89, bytes[0]);
            // An id with no attachment gives HTTP 500 rather than an empty body.
            Assert.Equal(HttpStatusCode.InternalServerError, new Api.ManageStickerController().getImage("unknown").StatusCode);
        }

        [Fact]
        public void GenerateVinno_DrawsSavesActivatesPrintsAndWritesTheXml_ThenPrintsAgain()
        {
            string vin = sticker.Value[0] + "-1";
            // A printer named PDF is created for this call. The next test shows that a name the
            // print system does not know makes the same call fail.
            JObject body = Body("{obj:{Id:'" + vin + "',printId:'" + Printer("PDF") + "',user:'tester'}}");
            Assert.Equal("1", (string)Json(new Api.ManageStickerController().Generatevinno(body))["status"]);

            // After one call the VIN row is active and its StickerRef names a file that exists.
            // There is one Log_Print row for its VIN number with a null Remark, and an XML file
            // named after the VIN number is written in /tmp.
            DataRow row = Query("select * from Master_VINNO where Id = @id", vin).Rows[0];
            Assert.Equal("active", row["Status"]);
            Assert.True(File.Exists((string)row["StickerRef"]));
            Assert.Equal(1, Query("select * from Log_Print where VINNo = @id and Remark is null", "VC-STICKER-V1").Rows.Count);
            Assert.Contains("<VIN>VC-STICKER-V1</VIN>", File.ReadAllText("/tmp/VC-STICKER-V1.xml"));

            // A second call on the same VIN raises PrintCount to 2. The comparison with the int 2
            // needs the column to come back as an int.
            new Api.ManageStickerController().Generatevinno(body);
            Assert.Equal(2, Query("select * from Master_VINNO where Id = @id", vin).Rows[0]["PrintCount"]);
        }

        [Fact]
        public void PrintSticker_AndGenerateVinno_FailForAPrinterThatCupsDoesNotKnow()
        {
            string vin = sticker.Value[0] + "-2";
            string printer = Printer("NoSuchQueue");
            // PrintSticker takes the VIN id, printer id and user as arguments rather than a JSON
            // body. With a queue name the print system does not know, both it and Generatevinno
            // report status 0.
            JObject result = Json(new Api.ManageStickerController().PrintSticker(vin, printer, "tester"));
            Assert.Equal("0", (string)result["status"]);
            JObject generated = Json(new Api.ManageStickerController().Generatevinno(Body("{obj:{Id:'" + vin + "',printId:'" + printer + "',user:'tester'}}")));
            Assert.Equal("0", (string)generated["status"]);
        }

        [Fact]
        public void SearchVinno_FindsAVinOfAnActiveVc_AndSaysNotFoundOtherwise()
        {
            string vc = sticker.Value[0];
            JObject found = Json(new Api.ManageStickerController().SearchVinno(Body("{obj:{VINNO:'VC-STICKER-V2'}}")));
            // The lookup is by VIN number and returns the VIN row, whose Id is the VC id with -2
            // appended. The fixture's save is what makes this VC active.
            Assert.Equal(vc + "-2", (string)Assert.Single(found["data"])["Id"]);
            JObject missing = Json(new Api.ManageStickerController().SearchVinno(Body("{obj:{VINNO:'NO-SUCH-VIN'}}")));
            Assert.Equal("Not Found", (string)missing["message"]);
        }

        [Fact]
        public void GetImageVinno_ReturnsTheVinAsJson()
        {
            string vc = NewVc("VC-JSON");
            object result = new Api.ManageStickerController().GetImagevinno(Body("{obj:{Id:'" + vc + "-1'}}"));
            // GetImagevinno returns a plain object, so it is round-tripped through JsonConvert to
            // read data.VINNO for the VIN <id>-1.
            Assert.Equal("VC-JSON-V1", (string)JObject.Parse(JsonConvert.SerializeObject(result))["data"]["VINNO"]);
        }

        [Fact]
        public void Printers_AreSavedListedRenamedAndDeleted_RefusingADuplicateNameOrAnEmptyId()
        {
            var setting = new Api.SettingController();
            // An empty Id means a new printer. Saving the same name again is refused with the
            // message shown, two spaces included.
            Assert.Equal("1", (string)Json(setting.savePrinter(Body("{Id:'',Name:'Office'}")))["status"]);
            Assert.Equal("Duplicate  Printer", (string)Json(setting.savePrinter(Body("{Id:'',Name:'Office'}")))["message"]);
            // Printer saves Office again, which is refused as a duplicate, and then reads back the
            // existing row's Id.
            string id = Printer("Office");
            // Passing the Id renames the existing row instead of adding one.
            // QueryController.LoadPrinter, which takes obj, is expected to list the printer under
            // its new name.
            setting.savePrinter(Body("{Id:'" + id + "',Name:'Office 2'}"));
            JObject active = Json(new Api.QueryController().LoadPrinter(Body("{obj:{}}")));
            Assert.Contains(active["data"], p => (string)p["Name"] == "Office 2");

            // An empty Id is refused. Deleting by the real Id then removes the printer from
            // SettingController's paged list.
            Assert.Equal("No value of Id.", (string)Json(setting.DeletePrinter(Body("{Id:''}")))["message"]);
            setting.DeletePrinter(Body("{Id:'" + id + "'}"));
            JObject listed = Json(setting.LoadPrinter(Body("{gridOption:{CurrentPage:0,PageSize:50}}")));
            Assert.DoesNotContain(listed["data"]["data"], p => (string)p["Id"] == id);
        }

        [Fact]
        public void Users_AreSavedWithRolesListedAndDeactivated_RefusingADuplicateEmailOrAnEmptyId()
        {
            var setting = new Api.SettingController();
            // Exactly two roles are expected, and the saves below refer to them as admin and
            // operator.
            Assert.Equal(2, Json(setting.getRole(Body("{}")))["data"].Children().Count());
            setting.SaveUser(Body("{Id:'',name:'Ann',email:'ann@example.com',password:'p',telephone:'1',roles:['admin','operator']}"));
            Assert.Equal("Duplicate  Email", (string)Json(setting.SaveUser(Body("{Id:'',name:'A',email:'ANN@example.com',password:'p',telephone:'',roles:[]}")))["message"]);
            Assert.Equal("No value of Email.", (string)Json(setting.SaveUser(Body("{Id:'',name:'N',email:'',password:'p',telephone:'',roles:['admin']}")))["message"]);
            JToken ann = Account("ann@example.com");
            // The stored password differs from the plain text that was sent. RoleName joins the
            // display names of both roles, with a leading space.
            Assert.NotEqual("p", Query("select Password from Master_User where Id = @id", (string)ann["Id"]).Rows[0][0]);
            Assert.Equal(" Admin, Operator", (string)ann["RoleName"]);

            // Saving with the existing Id and no password updates Ann and leaves her with the
            // operator role alone, so the first role reads False and the second True.
            setting.SaveUser(Body("{Id:'" + ann["Id"] + "',name:'Ann B',email:'ann@example.com',telephone:'2',roles:['operator']}"));
            JObject roles = Json(setting.getRoleByuser(Body("{Id:'" + ann["Id"] + "'}")));
            Assert.Equal("False True", roles["data"][0]["selected"] + " " + roles["data"][1]["selected"]);

            // saveAccount returns Web API's JsonResult<object>, so its Content is unwrapped before
            // Json converts it.
            var saved = (System.Web.Http.Results.JsonResult<object>)setting.saveAccount(Body("{Id:'',name:'Bob',email:'bob@example.com',password:'p',telephone:'3'}"));
            Assert.Equal("1", (string)Json(saved.Content)["status"]);
            Assert.Equal("Bob", (string)Account("bob@example.com")["Name"]);
            // A name sent as an object instead of text must not produce an exception field in the
            // response.
            saved = (System.Web.Http.Results.JsonResult<object>)setting.saveAccount(Body("{Id:'',name:{},email:'eve@example.com'}"));
            Assert.Null(Json(saved.Content)["exception"]);

            // An empty Id is refused. After Ann is deleted by Id, the first 50 rows of LoadAccount
            // no longer include her.
            Assert.Equal("No value of ID.", (string)Json(setting.Deleteuser(Body("{Id:''}")))["message"]);
            setting.Deleteuser(Body("{Id:'" + ann["Id"] + "'}"));
            Assert.Null(Account("ann@example.com"));
        }

        [Fact]
        public void Config_IsListedAndSaved_RefusingAnEmptyId()
        {
            var setting = new Api.SettingController();
            // Saving with a given Id stores the WorkingPath entry, which is expected as the first
            // row of the listing. The save after the listing shows that an empty Id is refused.
            setting.saveConfig(Body("{Id:'WorkingPath',Value:'/tmp',Description:'XML folder'}"));
            JObject list = Json(setting.LoadConfig(Body("{gridOption:{CurrentPage:0,PageSize:10}}")));
            Assert.Equal("XML folder", (string)list["data"]["data"][0]["Description"]);
            Assert.Equal("No value of ID.", (string)Json(setting.saveConfig(Body("{Id:'',Value:'x'}")))["message"]);
        }

        private static JToken Account(string email)
        {
            // Scans only the first 50 accounts and compares Username by exact, case-sensitive
            // string equality. It returns null when none matches.
            JObject list = Json(new Api.SettingController().LoadAccount(Body("{gridOption:{CurrentPage:0,PageSize:50},objSearch:{}}")));
            foreach (JToken user in list["data"]["data"])
            {
                if ((string)user["Username"] == email)
                {
                    return user;
                }
            }
            return null;
        }

        private static JObject Body(string json)
        {
            return JObject.Parse(json);
        }

        private static JObject Json(object result)
        {
            // JObject.FromObject serializes the result and throws unless it becomes a JSON object,
            // so every result read this way must be object-shaped.
            return JObject.FromObject(result);
        }

        private static DataTable Query(string sql, string id)
        {
            // Opens and disposes a connection on each call, and the filled DataTable stays
            // readable afterwards. The single parameter is always named @id, even where it carries
            // a printer name or a VIN number.
            using (Connection conn = StaticVariable.GetDB())
            {
                conn.Open();
                ParameterCollection parameters = new ParameterCollection();
                parameters.AddWithValue("@id", id);
                return conn.ExecuteQuery(sql, parameters);
            }
        }

        private static string Printer(string name)
        {
            // The save is refused when the name already exists, but the select still finds the
            // earlier row, so calling this twice with one name gives the same Id.
            new Api.SettingController().savePrinter(Body("{Id:'',Name:'" + name + "'}"));
            return (string)Query("select Id from Master_Printer where Name = @id", name).Rows[0][0];
        }

        // A VC, with the id and number given, and two VINs: <id>-1 (<vcno>-V1) and <id>-2 (<vcno>-V2).
        private static string NewVc(string vcno)
        {
            using (Connection conn = StaticVariable.GetDB())
            {
                conn.Open();
                ParameterCollection parameters = new ParameterCollection();
                // The VC id is the number in lower case, so VC-READ becomes vc-read. Callers pick
                // distinct numbers because every test in a run shares the database.
                parameters.AddWithValue("@id", vcno.ToLowerInvariant());
                parameters.AddWithValue("@vcno", vcno);
                // The creation time is fixed, so the date format can be asserted exactly.
                parameters.AddWithValue("@date", new DateTime(2026, 1, 2, 3, 4, 0));
                conn.ExecuteCommand("insert into Master_VC (Id, VCNO, Status, CreateDate) values (@id, @vcno, 'new', @date)", parameters);
                // A single statement inserts both VINs, built from the same parameters with ||
                // concatenation.
                conn.ExecuteCommand("insert into Master_VINNO (Id, VCId, VINNO, Status) values (@id || '-1', @id, @vcno || '-V1', 'new'), (@id || '-2', @id, @vcno || '-V2', 'new')", parameters);
            }
            return vcno.ToLowerInvariant();
        }

        private static JObject Upload(string vc, string contentType)
        {
            // A 1000 by 1500 white PNG, encoded as base64, fills all four image fields of the XML,
            // which is why an upload yields four attachments.
            Bitmap image = new Bitmap(1000, 1500);
            Graphics.FromImage(image).Clear(Color.White);
            MemoryStream png = new MemoryStream();
            image.Save(png, ImageFormat.Png);
            string data = System.Convert.ToBase64String(png.ToArray());
            string xml = "<ecodocument><info><brand>B</brand><vinno>V</vinno><model>M</model><grade>G</grade><companyinfo>C</companyinfo><carid>1</carid></info>"
                + "<image><thumbnail>" + data + "</thumbnail><picture>" + data + "</picture></image><sticker><image>" + data + "</image><pdf>" + data + "</pdf></sticker><privatekey>K</privatekey></ecodocument>";

            var controller = new Controllers.ManageStickerController();
            // The VC id goes in the query string under id, and the XML is the only posted file.
            // The controller context wraps the fake request so that Request.QueryString and
            // Request.Files reach the action.
            var request = new UploadRequest(vc, new UploadFile(contentType, new MemoryStream(Encoding.UTF8.GetBytes(xml))));
            controller.ControllerContext = new ControllerContext(new UploadContext(request), new RouteData(), controller);
            // Upload returns an MVC JsonResult, and its Data is the object that is turned into a
            // JObject.
            return Json(((JsonResult)controller.Upload()).Data);
        }

        /// <summary>
        /// Only ContentType, FileName and InputStream are overridden. Any other member falls
        /// through to HttpPostedFileBase, which throws NotImplementedException.
        /// </summary>
        private class UploadFile : HttpPostedFileBase
        {
            private readonly string contentType;
            private readonly Stream stream;

            public UploadFile(string contentType, Stream stream)
            {
                this.contentType = contentType;
                this.stream = stream;
            }

            public override string ContentType { get { return contentType; } }
            public override string FileName { get { return "sticker.xml"; } }
            public override Stream InputStream { get { return stream; } }
        }

        private class UploadFiles : HttpFileCollectionBase
        {
            private readonly UploadFile file;

            public UploadFiles(UploadFile file)
            {
                this.file = file;
            }

            /// <summary>
            /// Any name returns the one file, and enumeration yields the single key file, so the
            /// controller finds it whether it indexes by name or walks the keys.
            /// </summary>
            public override HttpPostedFileBase this[string name] { get { return file; } }

            public override IEnumerator GetEnumerator()
            {
                return new[] { "file" }.GetEnumerator();
            }
        }

        private class UploadRequest : HttpRequestBase
        {
            private readonly NameValueCollection query = new NameValueCollection();
            private readonly UploadFiles files;

            public UploadRequest(string vc, UploadFile file)
            {
                query["id"] = vc;
                files = new UploadFiles(file);
            }

            /// <summary>
            /// Only the query string and the files are supplied. Other request members throw
            /// NotImplementedException from HttpRequestBase.
            /// </summary>
            public override NameValueCollection QueryString { get { return query; } }
            public override HttpFileCollectionBase Files { get { return files; } }
        }

        private class UploadContext : HttpContextBase
        {
            private readonly HttpRequestBase request;

            public UploadContext(HttpRequestBase request)
            {
                this.request = request;
            }

            public override HttpRequestBase Request { get { return request; } }
        }
    }
}
