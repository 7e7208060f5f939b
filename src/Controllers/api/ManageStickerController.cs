/*
 * Serves a Web API for eco stickers. It runs grid and detail queries over Master_VC rows, their
 * active EcoSticker rows and their VIN rows, saves an uploaded sticker, streams stored attachments
 * and prints per-VIN stickers. Every action opens its own connection from StaticVariable.GetDB and
 * disposes it in a finally block. Printing runs as a chain: Generatevinno stamps the VIN text and
 * a Code 128 barcode onto the Master_VC's sticker image, saves it to disk and records the path,
 * then calls PrintSticker. PrintSticker prints that file, counts and logs the print, and calls
 * GenerateXml to write an XML result file into the configured working folder. Each helper in that
 * chain opens a separate connection, so a row written by one is read back from the database by the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using ICON.Provider;
using ICON.Database;
using ICON.Utilities;
using System.Dynamic;
using System.Data;
using System.Drawing;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using iTextSharp.text.pdf;
using Convert = ICON.Utilities.Convert;

namespace eCoSticker.Controllers.api
{
    /// <summary>
    /// Actions take a dynamic JSON body, or a query id for getimage, and mostly answer with a
    /// ResponseObject whose status is "1" on success and "0" on a handled failure.
    /// </summary>
    public class ManageStickerController : ApiController
    {
        /// <summary>
        /// Returns one page of the Master_VC grid, each row joined with its active EcoSticker if
        /// there is one and a count of its VIN rows. The whole filtered result is read and paged in
        /// memory.
        /// </summary>
        [HttpPost, ActionName("getEcosticker")]
        public dynamic LoadEcosticker(dynamic param)
        {
            // CurrentPage is zero-based here, because the page is taken by skipping CurrentPage *
            // PageSize rows.
            GridOption gridOption = Convert.ToObject<GridOption>(param.gridOption);
            // objSearch is a dictionary of filter values, and only its "vcno" key is read.
            dynamic objSearch = Convert.ToObject<Dictionary<string, object>>(param.objSearch);

            Connection conn = StaticVariable.GetDB();
            conn.Open();
            try
            {
                StringBuilder sql = new StringBuilder();
                var sqlParam = new ParameterCollection();

                sql.AppendLine("select ");
                // rw numbers rows in CreateDate order over the whole filtered set, not per page.
                sql.AppendLine("	ROW_NUMBER() OVER( ORDER BY mv.CreateDate) AS rw,");
                sql.AppendLine("	mv.Id as VCId,");
                sql.AppendLine("	mv.VCNO,");
                sql.AppendLine("	mv.CreateDate,");
                // Style 103 gives dd/mm/yyyy. The hour is appended unpadded and the minute is
                // left-padded to two digits, so 9:05 gives "9:05" and 14:30 gives "14:30".
                sql.AppendLine("	CONVERT(VARCHAR, mv.CreateDate, 103) + ' ' + CONVERT(VARCHAR, DATEPART(hh, mv.CreateDate)) + ':' + RIGHT('0' + CONVERT(VARCHAR, DATEPART(mi, mv.CreateDate)), 2) AS vcCreateDate,");
                sql.AppendLine("	mv.Status as vc_Status ,");
                // es.* adds every EcoSticker column, which comes back null for a Master_VC row
                // with no active sticker. cnt_VINNO counts the VIN rows linked to the Master_VC
                // row.
                sql.AppendLine("	es.* ,");
                sql.AppendLine("	(select count(VCId) from Master_VINNO where VCId = mv.Id) as cnt_VINNO");
                sql.AppendLine("from ");
                sql.AppendLine("Master_VC mv");
                // The status test sits in the join condition, not the WHERE clause, so Master_VC
                // rows without an active sticker still appear.
                sql.AppendLine("left join EcoSticker es  on mv.Id = es.VCId and  es.Status = 'active' ");
                sql.AppendLine("");

                // "where 1=1" lets optional filters be appended uniformly with "and".
                sql.AppendLine(" where 1=1 ");

                if (objSearch.ContainsKey("vcno"))
                {
                    // The filter is added only when the key exists and its value is not the empty
                    // string. A null value passes this test and is sent as "", giving the pattern
                    // '%%', which matches every non-null VCNO.
                    if(objSearch["vcno"] != "")
                    {
                        // The parameter is wrapped in % inside the SQL, so it matches as a
                        // substring of VCNO, and LIKE wildcards typed into the value keep their
                        // meaning.
                        sql.AppendLine("    and mv.VCNO  like '%' + @vcno + '%'");
                        sqlParam.AddWithValue("@vcno", (string)objSearch["vcno"] ?? "");
                    }
                     
                }

                var table = conn.ExecuteQuery(sql.ToString(), sqlParam);

                PageInfo pageInfo = new PageInfo();
                pageInfo.CurrentPage = gridOption.CurrentPage;
                pageInfo.RecordPerPage = gridOption.PageSize;
                // TotalRecord is the row count before paging, so the grid can work out how many
                // pages exist.
                pageInfo.TotalRecord = table.Rows.Count;

                // Every row is converted first, then the page is cut with Skip/Take. CurrentPage 2
                // with PageSize 10 skips 20 rows and returns rows 21–30, and a page past the end
                // yields an empty sequence.
                var list = new List<dynamic>();
                foreach (DataRow row in table.Rows)
                {
                    list.Add(Convert.ConvertRowToClass(row));
                }

                //Paging
                var result = list.Skip(gridOption.CurrentPage * gridOption.PageSize).Take(gridOption.PageSize);
                return new ResponseObject { status = "1", message = "success", data = new { data = result, info = pageInfo } };
            }
            catch (Exception ex)
            {
                // Exceptions propagate unchanged, while the finally block still disposes the
                // connection.
                throw;
            }
            finally
            {
                conn.Dispose();
            }

        }

        /// <summary>
        /// Returns the Master_VC row matching the posted Id, converted by ConvertRowToClass on the
        /// whole table.
        /// </summary>
        [HttpPost, ActionName("getvcdata")]
        public dynamic LoadVC_DATA(dynamic param)
        {
            dynamic objSearch = Convert.ToObject<Dictionary<string, object>>(param.objSearch);

            Connection conn = StaticVariable.GetDB();
            conn.Open();
            try
            {
                StringBuilder sql = new StringBuilder();
                var sqlParam = new ParameterCollection();

                sql.AppendLine("select ");
                sql.AppendLine(" * ");
                sql.AppendLine(" from ");
                sql.AppendLine(" Master_VC ");
                sql.AppendLine(" where Id = @id");
                // A missing "Id" key throws from the dictionary indexer, and a null value is sent
                // as "".
                sqlParam.AddWithValue("@id", (string)objSearch["Id"] ?? "");

                var table = conn.ExecuteQuery(sql.ToString(), sqlParam);

                return new ResponseObject { status = "1", message = "success", data = Convert.ConvertRowToClass(table) };
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                conn.Dispose();
            }

        }

        /// <summary>
        /// Uses the same projection as the getEcosticker grid, restricted to one Master_VC Id and
        /// without paging.
        /// </summary>
        [ActionName("getvieweco"), HttpPost]
        public dynamic GetViewEco(dynamic param)
        {
            dynamic objSearch = Convert.ToObject<Dictionary<string, object>>(param.objSearch);

            Connection conn = StaticVariable.GetDB();
            conn.Open();
            try
            {
                StringBuilder sql = new StringBuilder();
                var sqlParam = new ParameterCollection();

                sql.AppendLine("select ");
                sql.AppendLine("	mv.Id as VCId,");
                sql.AppendLine("	mv.VCNO,");
                sql.AppendLine("	mv.CreateDate,");
                sql.AppendLine("	CONVERT(VARCHAR, mv.CreateDate, 103) + ' ' + CONVERT(VARCHAR, DATEPART(hh, mv.CreateDate)) + ':' + RIGHT('0' + CONVERT(VARCHAR, DATEPART(mi, mv.CreateDate)), 2) AS vcCreateDate,");
                sql.AppendLine("	mv.Status as vc_Status ,");
                sql.AppendLine("	es.* ,");
                sql.AppendLine("	(select count(VCId) from Master_VINNO where VCId = mv.Id) as cnt_VINNO");
                sql.AppendLine("from ");
                sql.AppendLine("Master_VC mv");
                sql.AppendLine("left join EcoSticker es  on mv.Id = es.VCId and  es.Status = 'active' ");
                sql.AppendLine("");

                sql.AppendLine(" where mv.Id = @id");
                sqlParam.AddWithValue("@id", (string)objSearch["Id"] ?? "");

                var table = conn.ExecuteQuery(sql.ToString(), sqlParam);

                return new ResponseObject { status = "1", message = "success", data = Convert.ConvertRowToClass(table) };
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Looks up EcoSticker rows by their own Id, not by VCId.
        /// </summary>
        [ActionName("getecodata"), HttpPost]
        public dynamic LoadEcoDATA(dynamic param)
        {
            dynamic objSearch = Convert.ToObject<Dictionary<string, object>>(param.objSearch);

            Connection conn = StaticVariable.GetDB();
            conn.Open();
            try
            {
                StringBuilder sql = new StringBuilder();
                var sqlParam = new ParameterCollection();

                sql.AppendLine("select ");
                sql.AppendLine( "* ");
                sql.AppendLine("from");
                sql.AppendLine("EcoSticker");
                sql.AppendLine("where");
                sql.AppendLine("Id = @id");
                sqlParam.AddWithValue("@id", (string)objSearch["Id"] ?? "");

                var table = conn.ExecuteQuery(sql.ToString(), sqlParam);
                 
                return new ResponseObject { status = "1", message = "success", data = Convert.ConvertRowToClass(table) };
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Finalizes an uploaded sticker inside one transaction. The posted EcoSticker and its
        /// Master_VC become active, its four attachments become permanent, and leftover temporary
        /// attachments and Temp sticker rows for the same VC are deleted.
        /// </summary>
        [ActionName("saveuploadecosticker"), HttpPost]
        public dynamic SaveUploadEcoSticker(dynamic param)
        {
            EcoSticker eco = Convert.ToObject<EcoSticker>(param.eCo);

            // These four attachment Ids are the files kept. Any other attachment for the VC still
            // marked temporary is removed further down.
            var listId = new List<string>();
            listId.Add(eco.Img_Thumnail);
            listId.Add(eco.Img_Picture);
            listId.Add(eco.Stk_Picture);
            listId.Add(eco.Stk_Pdf);

            Connection conn = StaticVariable.GetDB();
            conn.Open();

            try
            {
                // Every following write shares this transaction and is committed only after the
                // last delete succeeds.
                conn.BeginTransaction();

                eco.Status = "active";
                // ModifyBy is always set to "Administrator", and ModifyDate uses local server
                // time.
                eco.ModifyBy = "Administrator";
                eco.ModifyDate = DateTime.Now;

                eco.ExecCommand.Update(conn);

                // A new Master_VC with only Id and Status set is passed to Update; which columns
                // Update writes depends on that class.
                var vc = new Master_VC();
                vc.Id = eco.VCId;
                vc.Status = "active";
                vc.ExecCommand.Update(conn);
                     
                 
                foreach (string imageId in listId)
                {
                    // Each kept attachment is flagged non-temporary before the cleanup below.
                    // Running the delete first would remove these files too.
                    var atc = new Sys_FileAttach { ID = imageId, IsTemp = false };
                    atc.ExecCommand.Update(conn);
                }
                 

                var delsql = new StringBuilder();
                // Removes every attachment referencing this VC that is still marked temporary,
                // which after the loop above excludes the four kept files.
                delsql.AppendLine("Delete  Sys_FileAttach  where RefId = @refid and IsTemp = 1");
                var attachParam = new ParameterCollection();
                attachParam.AddWithValue("@refid", eco.VCId);
                conn.ExecuteCommand(delsql.ToString(),attachParam);


               delsql = new StringBuilder();
                // Removes draft sticker rows for the VC. The row saved above is not matched
                // because its Status was just set to "active".
                delsql.AppendLine("Delete  EcoSticker  where VCId = @vcid and Status = 'Temp' ");
                var stickerParam = new ParameterCollection();
                stickerParam.AddWithValue("@vcid", eco.VCId);
                conn.ExecuteCommand(delsql.ToString(), stickerParam);


                // Reached only when every step above succeeded.
                conn.Commit();
                return new ResponseObject { status = "1", message = "success" };
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Streams a Sys_FileAttach row's Base64 FileData as raw bytes, always labelled
        /// application/pdf whatever file was stored.
        /// </summary>
        [HttpGet, ActionName("getimage")]
        public HttpResponseMessage getImage(string id)
        {
            byte[] previewBuffer = null;

            Connection conn = StaticVariable.GetDB();
            conn.Open();
            try
            {
                var param = new ParameterCollection();
                param.AddWithValue("@Id", id);
                var dt = conn.ExecuteQuery("select * from Sys_FileAttach where Id =@Id",param);


                var atc = new Sys_FileAttach();

                if (dt.Rows.Count > 0)
                {
                    atc.ExecCommand.Load(dt.Rows[0]);
                }else
                {
                    // An unknown Id returns an empty 500 response.
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
                    // FileData is Base64 text. A malformed value throws FormatException, which the
                    // catch turns into a 500.
                    previewBuffer = System.Convert.FromBase64String(atc.FileData);
            }
            catch
            {
                // Any failure, in the lookup or in decoding, yields an empty 500 response.
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
            finally
            {
                conn.Dispose();
            }

            // The response is built after the finally block has closed the connection, since only
            // the decoded byte array is needed here.
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new ByteArrayContent(previewBuffer);
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");

            return result;
        }

        /// <summary>
        /// Returns one page of Master_VINNO rows for a Master_VC, paged in memory the same way as
        /// getEcosticker.
        /// </summary>
        [ActionName("getvin"), HttpPost]
        public dynamic LoadVIN_DATA(dynamic param)
        {
            GridOption gridOption = Convert.ToObject<GridOption>(param.gridOption);
            dynamic objSearch = Convert.ToObject<Dictionary<string, object>>(param.objSearch);

            Connection conn = StaticVariable.GetDB();
            conn.Open();
            try
            {
                StringBuilder sql = new StringBuilder();
                var sqlParam = new ParameterCollection();

                sql.AppendLine("select ");
                sql.AppendLine(" * ");
                sql.AppendLine(" from ");
                sql.AppendLine(" Master_VINNO ");
                sql.AppendLine(" where VCId = @id");
                // The posted Id is the Master_VC's Id, matched against VCId, not a VIN row Id.
                sqlParam.AddWithValue("@id", (string)objSearch["Id"] ?? "");

                var table = conn.ExecuteQuery(sql.ToString(), sqlParam);

                PageInfo pageInfo = new PageInfo();
                pageInfo.CurrentPage = gridOption.CurrentPage;
                pageInfo.RecordPerPage = gridOption.PageSize;
                // TotalRecord counts all VIN rows of the VC before paging.
                pageInfo.TotalRecord = table.Rows.Count;

                var list = new List<dynamic>();
                foreach (DataRow row in table.Rows)
                {
                    list.Add(Convert.ConvertRowToClass(row));
                }

                //Paging
                var result = list.Skip(gridOption.CurrentPage * gridOption.PageSize).Take(gridOption.PageSize);
                return new ResponseObject { status = "1", message = "success", data = new { data = result, info = pageInfo } };
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Runs the getEcosticker query but converts the whole table in one call and pages whatever
        /// that call returns.
        /// </summary>
        [ActionName("gettest"),HttpPost]
        public dynamic GetTest(dynamic param)
        {
            GridOption gridOption = Convert.ToObject<GridOption>(param.gridOption);
            dynamic objSearch = Convert.ToObject<Dictionary<string, object>>(param.objSearch);

            Connection conn = StaticVariable.GetDB();
            conn.Open();
            try
            {
                StringBuilder sql = new StringBuilder();
                var sqlParam = new ParameterCollection();

                sql.AppendLine("select ");
                sql.AppendLine("	ROW_NUMBER() OVER( ORDER BY mv.CreateDate) AS rw,");
                sql.AppendLine("	mv.Id as VCId,");
                sql.AppendLine("	mv.VCNO,");
                sql.AppendLine("	mv.CreateDate,");
                sql.AppendLine("	CONVERT(VARCHAR, mv.CreateDate, 103) + ' ' + CONVERT(VARCHAR, DATEPART(hh, mv.CreateDate)) + ':' + RIGHT('0' + CONVERT(VARCHAR, DATEPART(mi, mv.CreateDate)), 2) AS vcCreateDate,");
                sql.AppendLine("	mv.Status as vc_Status ,");
                sql.AppendLine("	es.* ,");
                sql.AppendLine("	(select count(VCId) from Master_VINNO where VCId = mv.Id) as cnt_VINNO");
                sql.AppendLine("from ");
                sql.AppendLine("Master_VC mv");
                sql.AppendLine("left join EcoSticker es  on mv.Id = es.VCId and  es.Status = 'active' ");
                sql.AppendLine("");

                sql.AppendLine(" where 1=1 ");

                if (objSearch.ContainsKey("vcno"))
                {
                    if(objSearch["vcno"] != "")
                    {
                        sql.AppendLine("    and mv.VCNO  like '%' + @vcno + '%'");
                        sqlParam.AddWithValue("@vcno", (string)objSearch["vcno"] ?? "");
                    }
                     
                }

                var table = conn.ExecuteQuery(sql.ToString(), sqlParam);

                PageInfo pageInfo = new PageInfo();
                pageInfo.CurrentPage = gridOption.CurrentPage;
                pageInfo.RecordPerPage = gridOption.PageSize;
                pageInfo.TotalRecord = table.Rows.Count;

                var list = Convert.ConvertRowToClass(table);

                //Paging
                var result = list.Skip(gridOption.CurrentPage * gridOption.PageSize).Take(gridOption.PageSize);
                return new ResponseObject { status = "1", message = "success", data = new { data = result, info = pageInfo } };
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Prepares and prints the sticker for one VIN row. obj carries the VIN row "Id", the
        /// printer "printId" and the "user" written to the print log.
        /// </summary>
        [ActionName("generatevinno"),HttpPost]
        public dynamic Generatevinno(dynamic param)
        {
            dynamic obj = Convert.ToObject<Dictionary<string, object>>(param.obj);
            Connection conn = StaticVariable.GetDB();
            conn.Open();

            try
            {
                string printId = (string)obj["printId"];
                string user = (string)obj["user"];
                var vinno = new Master_VINNO(conn, (string)obj["Id"]);
                // An active VIN already has a stamped sticker file, so it is printed again without
                // redrawing.
                if (vinno.Status == "active")
                {
                    return PrintSticker(vinno.Id,printId,user);
                }

                var sqlParam = new ParameterCollection();
                // The template image belongs to the VIN's Master_VC and is found by RefId = VCId.
                sqlParam.AddWithValue("@vc", vinno.VCId);
                var sql = new StringBuilder();
                sql.AppendLine("select ");
                sql.AppendLine(" * ");
                sql.AppendLine(" from ");
                sql.AppendLine(" Sys_FileAttach ");
                sql.AppendLine(" where ");
                sql.AppendLine(" RefId = @vc ");
                sql.AppendLine(" and ");
                // Only an attachment described as 'sticker/image' serves as the template.
                sql.AppendLine(" FileDescription = 'sticker/image' ");

                var table = conn.ExecuteQuery(sql.ToString(), sqlParam);

                Sys_FileAttach fileAttach = new Sys_FileAttach();
                // If no template exists, Rows[0] throws and the outer catch returns status "0"
                // with the exception message. If several exist, the first returned row is used.
                fileAttach.ExecCommand.Load(table.Rows[0]);

                var base64_image = fileAttach.FileData;

               var image_vinno = vinno.VINNO;
                // This is the pixel position of the VIN text on the template; the barcode is drawn
                // at the same height near the left edge.
                PointF dataPosition = new PointF(750, 1405);
                // Each VIN maps to one file, temp\Images\<VIN>.jpg under the application's base
                // directory. If that folder does not exist, Save fails.
                String stickerPath = System.AppDomain.CurrentDomain.BaseDirectory + "temp\\Images\\" + image_vinno + ".jpg";

                // Encodes the VIN as a Code 128 barcode with the checksum options switched on.
                var barcode = new Barcode128();
                barcode.CodeType = Barcode.CODE128;
                barcode.ChecksumText = true;
                barcode.GenerateChecksum = true;
                barcode.Code = image_vinno;
                // CreateDrawingImage renders black bars on white at the barcode's own size, and
                // the bitmap is stretched when drawn below.
                Bitmap barcodeBitmap = new Bitmap(barcode.CreateDrawingImage(System.Drawing.Color.Black, System.Drawing.Color.White)); 
	

                // The template is decoded from Base64 and drawn on directly in memory.
                System.Drawing.Image image = Base64ToImage(base64_image);
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(image))
                {
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                using (System.Drawing.Font arialFont = new System.Drawing.Font("Arial", 16))
                {
                    // The VIN text goes at (750,1405) in 16-point Arial, and the barcode is
                    // stretched into a 300×20 rectangle at (50,1405). Both positions are fixed to
                    // the template's layout.
                    graphics.DrawString(image_vinno, arialFont, System.Drawing.Brushes.Black, dataPosition);
                    graphics.DrawImage(barcodeBitmap, 50, 1405, 300, 20);
                     
                  }
                 

               }
                    
               // The file must be saved before the record update and before PrintSticker, which
               // reopens it through StickerRef.
               image.Save(stickerPath);
                image.Dispose();
                barcodeBitmap.Dispose();

                // Marking the VIN active makes later calls skip redrawing. StickerRef holds the
                // file path, and StorageMethod "path" records that it is one.
                vinno.Status = "active";
                vinno.StickerRef = stickerPath;
                vinno.StorageMethod = "path";
                vinno.ExecCommand.Update(conn);

                // PrintSticker reloads this VIN on its own connection, so it sees the StickerRef
                // just written.
                return PrintSticker(vinno.Id, printId, user);

            }
            catch (Exception ex)
            {
                // Failures here return an anonymous object with the same status and message shape
                // instead of a ResponseObject.
                return new { status = "0", message = ex.Message };
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Decodes a Base64 string into a System.Drawing.Image backed by a MemoryStream over the
        /// decoded bytes.
        /// </summary>
        public System.Drawing.Image Base64ToImage(string base64String)
        {
            // Convert Base64 String to byte[]
            byte[] imageBytes = System.Convert.FromBase64String(base64String);
            // The stream is not disposed, because GDI+ needs the source stream open for the
            // lifetime of the Image built from it.
            System.IO.MemoryStream ms = new System.IO.MemoryStream(imageBytes, 0, imageBytes.Length);

            // Convert byte[] to Image
            ms.Write(imageBytes, 0, imageBytes.Length);
            // The second argument turns on the color management data embedded in the image.
            System.Drawing.Image image = System.Drawing.Image.FromStream(ms, true);
            return image;
        }

        /// <summary>
        /// Looks up a VIN by exact match and returns it joined with its Master_VC, which must be
        /// active, and that VC's EcoSticker data.
        /// </summary>
        [ActionName("searchvinno"), HttpPost]
        public dynamic SearchVinno(dynamic param)
        {
            var obj = Convert.ToObject<Dictionary<string, object>>(param.obj);

            Connection conn = StaticVariable.GetDB();
            conn.Open();

            try
            {
                var sqlParam = new ParameterCollection();
                sqlParam.AddWithValue("@vin", (string)obj["VINNO"]);

                var sql = new StringBuilder();

                sql.AppendLine("select ");
                sql.AppendLine("vn.Id,");
                sql.AppendLine("vn.VINNO,");
                sql.AppendLine("vn.StickerRef,");
                sql.AppendLine("vn.VCId,");
                sql.AppendLine("vn.Status,");
                sql.AppendLine("vc.VCNO,");
                sql.AppendLine("vc.Status as vcStatus,");
                sql.AppendLine("es.Id as EcoId,");
                sql.AppendLine("es.Img_Picture,");
                sql.AppendLine("es.Stk_Picture,");
                sql.AppendLine("es.Model,es.Brand,es.Grade");
                sql.AppendLine("");
                sql.AppendLine("from Master_VINNO vn");
                sql.AppendLine("inner join Master_VC vc on (vc.Id = vn.VCId)");
                // The EcoSticker join has no status filter, so a VC with several sticker rows
                // yields one result row per sticker.
                sql.AppendLine("inner join EcoSticker es on (es.VcId = vc.Id)");
                sql.AppendLine("where vn.VINNO = @vin ");
                // VINs whose Master_VC is not active are reported as not found.
                sql.AppendLine("and vc.Status = 'active'");

                var table = conn.ExecuteQuery(sql.ToString(), sqlParam);



                var list = new List<dynamic>();
                foreach (DataRow dr in table.Rows)
                {
                    list.Add(Convert.ConvertRowToClass(dr));
                }

                // Zero rows gives status "0" with "Not Found"; otherwise all rows are returned as
                // an array.
                if (table.Rows.Count > 0)
                {
                    return new ResponseObject { status = "1", message = "success", data = list.ToArray() };
                }
                else
                {
                    return new ResponseObject { status = "0", message = "Not Found" };
                }

            } catch (Exception ex)
            {
                // Errors, including a missing "VINNO" key, come back as status "0" with the
                // exception message.
                return new ResponseObject { status = "0", message = ex.Message };
            }
            finally
            {
                conn.Dispose();
            }


        }

        /// <summary>
        /// Returns the whole Master_VINNO entity loaded by Id, including StickerRef.
        /// </summary>
        [ActionName("getimagevinno"), HttpPost]
        public dynamic GetImagevinno(dynamic param)
        {
            var obj = Convert.ToObject<Dictionary<string, object>>(param.obj);

            Connection conn = StaticVariable.GetDB();
            conn.Open();

            try
            {
                var vinno = new Master_VINNO(conn, (string)obj["Id"]);
                return new ResponseObject { status = "1", message = "success", data = vinno };
            }
            catch (Exception ex)
            {
                return new ResponseObject { status = "0", message = ex.Message };
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Prints a VIN row's stored sticker file on the printer named by a Master_Printer row. It
        /// then increments PrintCount, writes a Log_Print row and calls GenerateXml, all on its own
        /// connection.
        /// </summary>
        public dynamic PrintSticker(string Id, string PrinterId, string user)
        {
            Connection conn = StaticVariable.GetDB();
            conn.Open();

            try
            {
                var vinno = new Master_VINNO(conn, Id);
                // StickerRef is used as a file path. The file is opened only when the print job
                // requests the page.
                string filePath = vinno.StickerRef;              

                System.Drawing.Printing.PrintDocument pd = new System.Drawing.Printing.PrintDocument();
                // PaperSize units are hundredths of an inch, so 826×1169 is 8.26×11.69 inches, an
                // A4 sheet.
                pd.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("A4", 826, 1169);

                var printer = new Master_Printer(conn, PrinterId);

                // The printer is chosen by the Name stored on the Master_Printer row for
                // PrinterId.
                pd.PrinterSettings.PrinterName = printer.Name;
                pd.DefaultPageSettings.Landscape = false;
                // The handler draws one page, scaling the image to 795×1137 hundredths of an inch
                // from the graphics origin. HasMorePages stays false, so the job ends after that
                // page.
                pd.PrintPage += (object sender, System.Drawing.Printing.PrintPageEventArgs args ) => 
                {
                    using (System.Drawing.Image imageBmp = System.Drawing.Image.FromFile(filePath))
                    {
                        args.Graphics.DrawImage(imageBmp, 0, 0, 795, 1137);
                    }
                };
                // One Log_Print object serves both outcomes, and a failure entry carries the
                // exception message in Remark.
                var log = new Log_Print();
                try
                {
                   // Print runs synchronously and raises PrintPage, so a missing or unreadable
                   // sticker file throws here and lands in the inner catch.
                   pd.Print();
                   // PrintCount and the success log are written only after Print returns.
                   vinno.PrintCount = vinno.PrintCount + 1;
                   vinno.ExecCommand.Update(conn);

                   // The "N" format writes the Guid as 32 hex digits without hyphens.
                   log.Id = Guid.NewGuid().ToString("N");
                   log.PrintBy = user;
                   log.PrintDate = DateTime.Now;
                   log.PrinterName = printer.Name;
                   log.VINNo = vinno.VINNO;
                   log.ExecCommand.Insert(conn);

                    var xml = GenerateXml(vinno.Id);
                    // An XML failure is returned as status "0" even though the print, the count
                    // update and the log insert have already happened.
                    if (xml.status == "0")
                    {
                        return xml;
                    }
                }
                catch (Exception ex)
                {
                    // A fresh Id is assigned here as well, since the failure can occur before or
                    // after the success path set one.
                    log.Id = Guid.NewGuid().ToString("N");
                    log.PrintBy = user;
                    log.PrintDate = DateTime.Now;
                    log.PrinterName = printer.Name;
                    log.VINNo = vinno.VINNO;
                    log.Remark = ex.Message;
                    // If this insert itself throws, the outer catch returns status "0" with that
                    // message.
                    log.ExecCommand.Insert(conn);

                    return new ResponseObject { status = "0", message = ex.Message };
                }



                return new ResponseObject { status = "1", message = "Success" };

            }
            catch (Exception ex)
            {
                // The outer catch covers failures before printing, such as loading the VIN or
                // printer record.
                return new ResponseObject { status = "0", message = ex.Message };
            }
            finally
            {
                conn.Dispose();
            }
        }


        /// <summary>
        /// Writes a small XML result file named &lt;VIN&gt;.xml for a VIN row into the folder held
        /// in the Sys_Config "WorkingPath" value.
        /// </summary>
        public dynamic GenerateXml(string id)
        {
            Connection conn = StaticVariable.GetDB();
            conn.Open();

            try
            {
                Master_VINNO vinno = new Master_VINNO(conn, id);
                Sys_Config config = new Sys_Config(conn, "WorkingPath");

                System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "\t";
                settings.NewLineOnAttributes = true;

                // The folder and file name are joined with "/", and XmlWriter.Create overwrites an
                // existing file of the same name.
                string path = config.Value + "/" + vinno.VINNO + ".xml";


                using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(path, settings))
                {
                    writer.WriteStartDocument();
                    // The root element holds four children in this order: sDeviceID (the VIN row's
                    // Id), tTime, VIN, and OK_NOK, which is always "OK".
                    writer.WriteStartElement("tabMESInterfacePMCDeviceQU");

                    writer.WriteElementString("sDeviceID", vinno.Id);
                    // tTime is local server time as 14 digits with no separators: year, month,
                    // day, 24-hour hour, minute, second.
                    writer.WriteElementString("tTime", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    writer.WriteElementString("VIN", vinno.VINNO);
                    writer.WriteElementString("OK_NOK", "OK");

                    // WriteEndDocument closes the still-open root element, and disposing the
                    // writer flushes the file.
                    writer.WriteEndDocument();

                }
                
                 return new ResponseObject { status = "1", message = "Success" };
            }
            catch (Exception ex)
            {
                // Failures such as a missing folder come back as status "0", which PrintSticker
                // passes on to its caller.
                return new ResponseObject { status = "0", message = ex.Message };
            }
            finally
            {
                conn.Dispose();
            }
        }


    }
}
