/*
 * Serves sticker management views and an Upload action that takes posted XML files with an
 * ecodocument root and stores their contents through one database transaction. For each file, four
 * data parts become Sys_FileAttach rows tied to the query-string id, and an EcoSticker row is
 * written with the vehicle fields from the info element and the IDs of those attachments. The
 * action answers with JSON: status 1 with the file name and a transaction id, or status 0 with a
 * message.
 */
using ICON.Database;
using ICON.Provider;
using ICON.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace eCoSticker.Controllers
{
    public class ManageStickerController : Controller
    {
        // GET: /ManageSticker/
        public ActionResult Index()
        {
            return View();
        }
        public ActionResult Detail()
        {
            return View();
        }

        public ActionResult Upload()
        {
            // May be null when the query has no id; it is stored unchanged as the sticker's VCId
            // and as each attachment's RefId.
            string VCId = Request.QueryString["id"];

            // Blocks the request thread for three seconds before any work starts.
            System.Threading.Thread.Sleep(3000);

            bool bStatus = true;

            string sFilename = "";
            // One id for all the files of this upload
            string ID = Guid.NewGuid().ToString("N");

            Connection objCon = StaticVariable.GetDB();

            objCon.Open();
            try
            {
                // Every insert below runs inside this transaction; the early returns for a bad
                // content type or a missing root leave before Commit, and finally still disposes
                // the connection.
                objCon.BeginTransaction();


                // Read file information
                foreach (string file in Request.Files)
                {
                    var postedFile = Request.Files[file];

                    // This is an exact string match, so a type such as application/xml is
                    // rejected.
                    if (postedFile.ContentType != "text/xml")
                    {
                        return Json(new { status = 0, message = "Error in upload file" });
                    }

                    // Load XML Document from Post File
                    System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();

                    // With no resolver, the parser does not fetch external DTDs or entities that
                    // the file refers to.
                    xDoc.XmlResolver = null;

                    xDoc.Load(postedFile.InputStream);

                    sFilename = postedFile.FileName;


                    // Read Xml information
                    System.Xml.XmlNodeList xNodeList = xDoc.SelectNodes("ecodocument");


                    // On the document node this path matches only the root element, so the list
                    // holds one node when the root is named ecodocument and none otherwise.
                    if(xNodeList.Count<=0)
                    {
                       return Json(new { status = 0, message = "Error ,Data not math" });
                    }


                    // Built once per file; with one node it ends with four entries, and their
                    // order (thumbnail, picture, sticker image, pdf) must match the switch cases
                    // below.
                    List<string> fileData = new List<string>();

                    ICON.Database.EcoSticker eco = new ICON.Database.EcoSticker();

                    foreach (System.Xml.XmlNode xNode in xNodeList)
                    {
                        eco.Id = ID;

                        eco.VCId = VCId;

                        // A missing element makes SelectSingleNode return null and InnerXml throw,
                        // which the catch turns into the generic upload error.
                        eco.Brand = xNode.SelectSingleNode("info/brand").InnerXml;

                        eco.VINNO = xNode.SelectSingleNode("info/vinno").InnerXml;

                        eco.Model = xNode.SelectSingleNode("info/model").InnerXml;

                        eco.Grade = xNode.SelectSingleNode("info/grade").InnerXml;

                        eco.CompanyInfo = xNode.SelectSingleNode("info/companyinfo").InnerXml;

                        eco.CarId = xNode.SelectSingleNode("info/carid").InnerXml;

                        fileData.Add(xNode.SelectSingleNode("image/thumbnail").InnerXml);

                        fileData.Add(xNode.SelectSingleNode("image/picture").InnerXml);

                        fileData.Add(xNode.SelectSingleNode("sticker/image").InnerXml);

                        fileData.Add(xNode.SelectSingleNode("sticker/pdf").InnerXml);


                         
                        //Save to database Info
                        Sys_FileAttach fileAttach;

                        // Each part becomes its own attachment row with a fresh GUID, flagged
                        // temporary and keyed to VCId rather than the upload ID; that GUID goes
                        // into the matching eco field.
                        for (int i = 0; i < fileData.Count; i++)
                        {

                            fileAttach = new Sys_FileAttach();

                         
                            switch (i)
                            {
                                case 0:
                                {
                                    fileAttach.ID = Guid.NewGuid().ToString("N");
                                    fileAttach.RefId = VCId;
                                    fileAttach.IsTemp = true;
                                    fileAttach.FileData = fileData[i];
                                    fileAttach.FileDescription = "image/thumbnail";

                                    eco.Img_Thumnail = fileAttach.ID;

                                    fileAttach.ExecCommand.Insert(objCon);

                                    break;
                                }
                                    case 1:
                                {
                                    fileAttach.ID = Guid.NewGuid().ToString("N");
                                    fileAttach.RefId = VCId;
                                    fileAttach.IsTemp = true;
                                    fileAttach.FileData = fileData[i];
                                    fileAttach.FileDescription = "image/picture";

                                     eco.Img_Picture = fileAttach.ID;

                                    fileAttach.ExecCommand.Insert(objCon);

                                    break;
                                }
                                    case 2:
                                {
                                       fileAttach.ID = Guid.NewGuid().ToString("N");
                                    fileAttach.RefId = VCId;
                                    fileAttach.IsTemp = true;
                                    fileAttach.FileData = fileData[i];
                                    fileAttach.FileDescription = "sticker/image";

                                     eco.Stk_Picture = fileAttach.ID;

                                    fileAttach.ExecCommand.Insert(objCon);

                                    break;
                                }
                                    case 3:
                                {
                                     fileAttach.ID = Guid.NewGuid().ToString("N");
                                    fileAttach.RefId = VCId;
                                    fileAttach.IsTemp = true;
                                    fileAttach.FileData = fileData[i];
                                    fileAttach.FileDescription = "sticker/pdf";

                                    eco.Stk_Pdf = fileAttach.ID;

                                    fileAttach.ExecCommand.Insert(objCon);

                                    break;

                                }


                                // Reached only for indexes past 3.
                                default:
                                    break;
                            }
                                                    
                        }

                          eco.Privatekey=xNode.SelectSingleNode("privatekey").InnerXml;

                        eco.Status = "Temp";

                        eco.CreateBy ="Administrator";

                        eco.CreateDate =System.DateTime.Now;

                        eco.ModifyBy ="Administrator";

                        // Reusing CreateDate makes both stamps the same instant.
                        eco.ModifyDate = eco.CreateDate;


                        // Inserted after the attachments so its Img and Stk fields already hold
                        // their IDs.
                        eco.ExecCommand.Insert(objCon);


                   
                    }
                   

                }

                objCon.Commit();
            }
            catch (Exception)
            {
                // The exception is discarded; the client sees only the generic message below.
                bStatus = false;
               
            }
            finally
            {
                objCon.Dispose();

            }

            if (bStatus)
            {

                // TransactionId is the one ID given to every EcoSticker row of this upload.
                return Json(new { status = 1, Filename = sFilename, TransactionId = ID });
            }
            else
            {

                return Json(new { status = 0, message = "Error ,Can't upload this file" });
            }




        }
    }
}
