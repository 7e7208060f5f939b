/*
 * Web API endpoints for a settings screen list, create, update and remove user accounts, their
 * role mappings, system configuration values and printers. Every action takes a dynamic JSON body,
 * opens its own connection from StaticVariable.GetDB() and disposes it in a finally block or
 * before an early return, so no connection is shared between calls. The list actions read every
 * matching row, convert each one to an object, and page the list in memory, returning a PageInfo
 * alongside the page. Most writes run inside a transaction on that connection and commit just
 * before the success response. Validation failures return an anonymous object with status 0
 * instead.
 */
using ICON.Database;
using ICON.Provider;
using ICON.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Web.Http;

namespace eCoSticker.Controllers.api
{
    public class SettingController : ApiController
    {
        /// <summary>
        /// Returns one page of active users with their role names. The SQL reads every active user,
        /// and the paging happens afterwards in C#.
        /// </summary>
        [ActionName("LoadAccount")]
        [HttpPost]
        public object LoadAccount(dynamic param)
        {
            // CurrentPage and PageSize from gridOption drive both the returned PageInfo and the
            // Skip/Take slice below.
            GridOption gridOption = param.gridOption.ToObject<GridOption>();

            var objSearch = param.objSearch.ToObject<Dictionary<string, object>>();

            Connection dbConn = StaticVariable.GetDB();
            dbConn.Open();

            try
            {
                StringBuilder query = new StringBuilder();
                query.AppendLine("SELECT ");
                // rw numbers rows newest first by CreateDate, so a row's number is its position in
                // the full list, not within the page.
                query.AppendLine("	 ROW_NUMBER() OVER( ORDER BY M.CreateDate DESC) AS rw,");
                query.AppendLine("	 MU.Id,");
                // The correlated subquery builds one string of the user's role names. FOR XML
                // PATH('') joins ', '+Name for each distinct name, and STUFF replaces the first
                // two characters with a space. For roles Admin and Staff, the raw text ', Admin,
                // Staff' becomes ' Admin, Staff'. A user with no mapped roles gets NULL.
                query.AppendLine("		STUFF((SELECT ', '+ CAST(R.Name AS NVARCHAR(MAX)) [text()]");
                query.AppendLine("			FROM Master_Role R");
                query.AppendLine("			LEFT JOIN Mapping_RoleUser MR ON R.Id = MR.RoleId");
                // This WHERE discards the rows the LEFT JOIN adds for roles without a matching
                // mapping, so only roles mapped to this user are named.
                query.AppendLine("			WHERE MR.UserId = MU.Id");
                query.AppendLine("			GROUP BY R.Name");
                query.AppendLine("			FOR XML PATH(''), TYPE).value('.','NVARCHAR(MAX)'),1,2,' '");
                query.AppendLine("		) AS RoleName,");
                query.AppendLine("	 M.Name,");
                query.AppendLine("	 M.Username,");
                query.AppendLine("	 M.Tel,");
                query.AppendLine("	 M.Status");
                query.AppendLine("FROM Master_User MU  ");
                // M is the same Master_User table joined on its own Id, so each MU row pairs with
                // itself, and the output columns come from M.
                query.AppendLine("LEFT JOIN (");
                query.AppendLine("		SELECT ");
                query.AppendLine("		* ");
                query.AppendLine("		FROM  Master_User");
                query.AppendLine("		)AS M ON  MU.Id = M.Id");
                query.AppendLine("WHERE MU.Status = 'Active'");
                DataTable dtsearch = dbConn.ExecuteQuery(query.ToString());


                PageInfo pageInfo = new PageInfo();
                pageInfo.CurrentPage = gridOption.CurrentPage;
                pageInfo.RecordPerPage = gridOption.PageSize;
                // TotalRecord counts all rows read before slicing, so the client can work out the
                // number of pages.
                pageInfo.TotalRecord = dtsearch.Rows.Count;
                List<object> data = new List<object>();
                foreach (DataRow dr in dtsearch.Rows)
                {
                    data.Add(ICON.Utilities.Convert.ConvertRowToClass(dr));
                }

                // Pages are zero-based here. CurrentPage 2 with PageSize 10 skips 20 objects and
                // takes the next 10, which are rows 21 to 30. A page past the end yields an empty
                // sequence rather than an error.
                var result = data.Skip(gridOption.CurrentPage * gridOption.PageSize).Take(gridOption.PageSize);

                return new ResponseObject
                {
                    status = "1",
                    message = "success",
                    data = new { data = result, pageInfo = pageInfo }
                };
            }
            catch (Exception)
            {

                // Rethrowing hands the exception to the Web API pipeline, and the finally block
                // still disposes the connection.
                throw;
            }
            finally
            {
                dbConn.Dispose();
            }


        }
        /// <summary>
        /// Returns every Master_Role row, whatever its status, passing the whole DataTable to
        /// ConvertRowToClass instead of converting row by row.
        /// </summary>
        [HttpPost]
        [ActionName("getRole")]
        public object getRole(dynamic param)
        {
            Connection dbConn = StaticVariable.GetDB();
            dbConn.Open();
            try
            {

                StringBuilder query = new StringBuilder();
                query.AppendLine("select ");
                query.AppendLine("    * ");
                query.AppendLine(" from ");
                query.AppendLine("    Master_Role ");
                DataTable dtsearch = dbConn.ExecuteQuery(query.ToString());


                return new ResponseObject
                {
                    status = "1",
                    message = "success",
                    data = ICON.Utilities.Convert.ConvertRowToClass(dtsearch)
                };

            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                dbConn.Dispose();
            }


        }
        /// <summary>
        /// Lists each active role with a selected flag showing whether the user whose Id is in the
        /// body holds that role.
        /// </summary>
        [ActionName("getRoleByuser")]
        [HttpPost]
        public object getRoleByuser(dynamic param)
        {
            Connection dbConn = StaticVariable.GetDB();
            dbConn.Open();
            try
            {

                StringBuilder query = new StringBuilder();
                query.AppendLine("SELECT ");
                query.AppendLine("	 MR.Id,");
                query.AppendLine("     MR.Name,");
                query.AppendLine("     MU.Name AS Name_user,");
                query.AppendLine("     MU.Username,");
                // ISNULL turns the missing mapping of an unheld role into '', which the CASE maps
                // to 0. Any matched UserId gives 1, cast to bit.
                query.AppendLine("	CAST (( CASE isnull(MP.UserId ,'')");
                query.AppendLine("            WHEN '' THEN 0");
                query.AppendLine("            ELSE 1");
                query.AppendLine("      END ) AS bit ) AS selected");
                query.AppendLine("FROM Master_Role MR");
                query.AppendLine("    LEFT JOIN ");
                query.AppendLine("    (");
                // The mapping is filtered to the user inside this derived table, before the LEFT
                // JOIN, so roles the user does not hold stay in the result. Moving UserId=@userid
                // to the outer WHERE would drop them.
                query.AppendLine("		SELECT ");
                query.AppendLine("			* ");
                query.AppendLine("		FROM ");
                query.AppendLine("			Mapping_RoleUser ");
                query.AppendLine("		WHERE ");
                query.AppendLine("			UserId=@userid");
                query.AppendLine("	) MP  ON MR.Id = MP.RoleId");

                // MU is joined through the mapping, so Name_user and Username are filled only on
                // selected rows and are NULL on the rest.
                query.AppendLine("LEFT JOIN Master_User MU ON MP.UserId = MU.Id");
                query.AppendLine("WHERE MR.Status = 'active' ");

                ParameterCollection parameters = new ParameterCollection();
                // A missing Id binds as ''. Unless some mapping has an empty UserId, nothing
                // matches and every role comes back unselected.
                parameters.AddWithValue("@userid", (string)param.Id ?? "");
                DataTable dtsearch = dbConn.ExecuteQuery(query.ToString(), parameters);
                
                return new ResponseObject
                {
                    status = "1",
                    message = "success",
                    data = ICON.Utilities.Convert.ConvertRowToClass(dtsearch)
                };

            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                dbConn.Dispose();
            }


        }
        /// <summary>
        /// Creates or updates a user from name, email, password and telephone without touching role
        /// mappings. Unlike the other writes, it runs without a transaction and catches failures
        /// itself, returning status 0 with the exception message through Json instead of
        /// rethrowing.
        /// </summary>
        [HttpPost]
        [ActionName("saveAccount")]
        public object saveAccount(dynamic param)
        {
            Connection dbConn = StaticVariable.GetDB();
            dbConn.Open();
            object result;
            try
            {
                Master_User user = new Master_User();
                user.Name = (param.name == null) ? "" : (string)param.name;
                user.Username = (param.email == null) ? "" : (string)param.email;
                // Each save, on either path, stores a freshly salted hash, so the stored text
                // changes every time even for the same password. A missing password is hashed as
                // the empty string.
                user.Password = HashPassword((param.password == null) ? "" : (string)param.password);
                user.Tel = (param.telephone == null) ? "" : (string)param.telephone;
                user.CreateDate = DateTime.Now;

                // An absent or empty Id means a new user: the key becomes a 32-character hex GUID
                // (format N, no hyphens), and the status starts as active.
                if (param.Id == null || param.Id == ""){
                    
                    user.Id = Guid.NewGuid().ToString("N");
                    user.Status = "active";
                    user.ModifyDate = DateTime.Now;
                    user.ExecCommand.Insert(dbConn);
                }
                else
                {
                    user.Id = (string)param.Id;
                    user.ExecCommand.Update(dbConn);
                }

                result = new { status = "1", message = "success" };
            }
            catch (Exception ex)
            {
                result = new { status = 0, message = ex.Message };
            }
            finally
            {
                dbConn.Dispose();
            }
            return Json<object>(result);
        }
       
        /// <summary>
        /// Creates or updates a user and replaces their role set in one transaction. Creating
        /// requires a non-empty email that no Master_User row already uses as Username. The early
        /// returns for these cases leave before Commit is reached.
        /// </summary>
        [HttpPost]
        [ActionName("saveuser")]
        public object SaveUser(dynamic param)
        {
            Connection dbConn = StaticVariable.GetDB();
            dbConn.Open();
            try
            {
                // The roles list is read before the transaction begins. An empty list is accepted
                // and leaves the user with no role mappings.
                List<string> roleIds = param.roles.ToObject<List<string>>();

                dbConn.BeginTransaction();
                Master_User user = new Master_User();
                user.Name = (param.name == null) ? "" : (string)param.name;
                user.Username = (param.email == null) ? "" : (string)param.email;
                user.Tel = (param.telephone == null) ? "" : (string)param.telephone;

                if ((string)param.Id == "" || (string)param.Id == null)
                {
                    // Only the empty string is refused here; any other value goes on to the
                    // duplicate check.
                    if ((string)param.email != "")
                    {
                        StringBuilder query = new StringBuilder();
                        query.AppendLine("SELECT ");
                        // COUNT returns exactly one row, so the loop below runs once and tests
                        // that count. A match on any user, active or inactive, blocks the new
                        // account.
                        query.AppendLine("	COUNT(Username) AS count_Username ");
                        query.AppendLine("FROM  Master_User ");
                        query.AppendLine("WHERE Username = @username");
                        ParameterCollection parameters = new ParameterCollection();
                        parameters.AddWithValue("@username", (string)param.email ?? "");
                        DataTable dtsearch = dbConn.ExecuteQuery(query.ToString(), parameters);

                        foreach (DataRow dr in dtsearch.Rows)
                        {
                            // A count of 1 or more returns the duplicate message before anything
                            // is inserted.
                            if ((int)dr["count_Username"] > 0)
                            {
                                return new
                                {
                                    status = 0,
                                    message = "Duplicate  Email"
                                };
                            }
                        }



                        // The new user gets a hyphen-free GUID key. CreateBy and MidifyBy are both
                        // fixed to Administrator.
                        user.Id = Guid.NewGuid().ToString("N");
                        user.Password = HashPassword((param.password == null) ? "" : (string)param.password);
                        user.Status = "active";
                        user.CreateBy = "Administrator";
                        user.CreateDate = DateTime.Now;
                        user.MidifyBy = "Administrator";
                        user.ModifyDate = DateTime.Now;
                        user.ExecCommand.Insert(dbConn);
                    }
                    else
                    {
                        return new
                        {
                            status = 0,
                            message = "No value of Email."
                        };
                    }
                }
                else
                {
                    // The update path keeps the given Id and sets name, username, telephone and
                    // modify fields. No password is assigned here.
                    user.Id = param.Id;
                    user.MidifyBy = "Administrator";
                    user.ModifyDate = DateTime.Now;
                    user.ExecCommand.Update(dbConn);

                    // delete exist
                    StringBuilder query = new StringBuilder();
                    // Existing mappings are deleted first so that the insert loop below rebuilds
                    // the role set exactly from roleIds. Without this, previously saved roles
                    // would remain next to the new ones.
                    query.AppendLine("Delete  Mapping_RoleUser  where UserId = @userid");
                    ParameterCollection parameters = new ParameterCollection();
                    parameters.AddWithValue("@userid", user.Id);
                    dbConn.ExecuteCommand(query.ToString(), parameters);

                }

                // insert

                if (roleIds.Count > 0)
                {
                    // Each role Id becomes one Mapping_RoleUser row for user.Id, which is the new
                    // GUID on create or the given Id on update. Ids repeated in the list are
                    // inserted as given.
                    foreach (string roleId in roleIds)
                    {
                        Mapping_RoleUser objRoleUser = new Mapping_RoleUser();
                        objRoleUser.UserId = user.Id;
                        objRoleUser.RoleId = roleId;
                        objRoleUser.ExecCommand.Insert(dbConn);

                    }
                }


                // Commit comes after the user row, the mapping delete and every mapping insert, so
                // these are applied together.
                dbConn.Commit();
                return new ResponseObject
                {
                    status = "1",
                    message = "success",
                    data = ""
                };
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                dbConn.Dispose();
            }


        }
        // PBKDF2 (SHA-256) with a random salt: the salt and the hash, in base64.
        private static string HashPassword(string password)
        {
            // A 16-byte salt plus a 32-byte derived key, 48 bytes in all, encodes to 64 base64
            // characters. A verifier must split the decoded bytes at 16 and rerun 10,000 SHA-256
            // iterations with that salt.
            using (var pbkdf2 = new System.Security.Cryptography.Rfc2898DeriveBytes(password, 16, 10000, System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                return System.Convert.ToBase64String(pbkdf2.Salt.Concat(pbkdf2.GetBytes(32)).ToArray());
            }
        }

        /// <summary>
        /// Deactivates a user instead of deleting the row. Status becomes Inactive, which keeps the
        /// user out of LoadAccount's active filter, and role mappings are left in place.
        /// </summary>
        [ActionName("Deleteuser")]
        [HttpPost]
        public object Deleteuser(dynamic param)
        {
            Connection dbConn = StaticVariable.GetDB();
            dbConn.Open();

            List<string> list = new List<string>();
            if (param.Id == null || param.Id == "")
            {
                list.Add("No value of ID.");
            }
            // The connection is opened before validation, so this early return disposes it
            // directly, because the finally block below covers only the try block.
            if (list.Count > 0)
            {
                dbConn.Dispose();
                return new
                {
                    status = 0,
                    message = String.Join(",", list.ToArray())
                };
            }
            try
            {
                dbConn.BeginTransaction();

                Master_User user = new Master_User();
                // Only Id, Status and ModifyDate are set on the entity for this update.
                user.Id = (param.Id == null) ? "" : (string)param.Id;
                user.Status = "Inactive";
                user.ModifyDate = DateTime.Now;
                user.ExecCommand.Update(dbConn);

                dbConn.Commit();
                return new ResponseObject
                {
                    status = "1",
                    message = "success",
                    data = ""
                };
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                dbConn.Dispose();
            }


        }

        /// <summary>
        /// Pages through every Sys_Config row in memory, the same way LoadAccount does, with no
        /// status filter.
        /// </summary>
        [HttpPost]
        [ActionName("LoadConfig")]
        public object LoadConfig(dynamic param)
        {
            GridOption gridOption = param.gridOption.ToObject<GridOption>();

            Connection dbConn = StaticVariable.GetDB();
            dbConn.Open();

            try
            {
                StringBuilder query = new StringBuilder();
                query.AppendLine("SELECT ");
                query.AppendLine("     *");
                query.AppendLine("FROM Sys_Config");
                // IsSystem DESC puts rows with the higher IsSystem value, such as 1 before 0,
                // first. The query sets no order within each group.
                query.AppendLine("ORDER BY IsSystem DESC");
                DataTable dtsearch = dbConn.ExecuteQuery(query.ToString());


                PageInfo pageInfo = new PageInfo();
                pageInfo.CurrentPage = gridOption.CurrentPage;
                pageInfo.RecordPerPage = gridOption.PageSize;
                pageInfo.TotalRecord = dtsearch.Rows.Count;
                List<object> data = new List<object>();
                foreach (DataRow dr in dtsearch.Rows)
                {
                    data.Add(ICON.Utilities.Convert.ConvertRowToClass(dr));
                }

                var result = data.Skip(gridOption.CurrentPage * gridOption.PageSize).Take(gridOption.PageSize);

                return new ResponseObject
                {
                    status = "1",
                    message = "success",
                    data = new { data = result, pageInfo = pageInfo }
                };
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                dbConn.Dispose();
            }


        }


        /// <summary>
        /// Updates the Value and Description of an existing Sys_Config row. There is no insert
        /// path, so a request without an Id is refused.
        /// </summary>
        [HttpPost]
        [ActionName("saveConfig")]
        public object saveConfig(dynamic param)
        {
            Connection dbConn = StaticVariable.GetDB();
            dbConn.Open();
            List<string> list = new List<string>();
            if (param.Id == null || param.Id == "")
            {
                list.Add("No value of ID.");
            }
            if (list.Count > 0)
            {
                // As in Deleteuser, the connection opened above is disposed here because this
                // return comes before the try block.
                dbConn.Dispose();
                return new
                {
                    status = 0,
                    message = string.Join(",", list.ToArray())
                };
            }
            try
            {
                dbConn.BeginTransaction();
                Sys_Config cfg = new Sys_Config();
                // Null and empty inputs both become '', for Value and for Description alike.
                cfg.Value = (param.Value == null || param.Value == "") ? "" : (string)param.Value;
                cfg.Description = (param.Description == null || param.Description == "") ? "" : (string)param.Description;
                if (param.Id == null || param.Id == "")
                {
                    return new
                    {
                        status = 0,
                        message = "No value of Id."
                    };
                }
                else
                {
                    cfg.Id = (param.Id == null || param.Id == "") ? "" : (string)param.Id;
                    cfg.ExecCommand.Update(dbConn);
                }
                dbConn.Commit();
                return new ResponseObject
                {
                    status = "1",
                    message = "success",
                    data = ""
                };
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                dbConn.Dispose();
            }


        }
        /// <summary>
        /// Returns one zero-based page of active printers, numbered newest first by rw.
        /// </summary>
        [ActionName("LoadPrinter")]
        [HttpPost]
        public object LoadPrinter(dynamic param)
        {
            GridOption gridOption = param.gridOption.ToObject<GridOption>();

            Connection dbConn = StaticVariable.GetDB();
            dbConn.Open();

            try
            {
                StringBuilder query = new StringBuilder();
                query.AppendLine("SELECT ");
                query.AppendLine("	 ROW_NUMBER() OVER( ORDER BY CreateDate DESC) AS rw,");
                query.AppendLine("     *");
                query.AppendLine("FROM Master_Printer");
                query.AppendLine("WHERE Status = 'active'");
                DataTable dtsearch = dbConn.ExecuteQuery(query.ToString());


                PageInfo pageInfo = new PageInfo();
                pageInfo.CurrentPage = gridOption.CurrentPage;
                pageInfo.RecordPerPage = gridOption.PageSize;
                pageInfo.TotalRecord = dtsearch.Rows.Count;
                List<object> data = new List<object>();
                foreach (DataRow dr in dtsearch.Rows)
                {
                    data.Add(ICON.Utilities.Convert.ConvertRowToClass(dr));
                }

                var result = data.Skip(gridOption.CurrentPage * gridOption.PageSize).Take(gridOption.PageSize);

                return new ResponseObject
                {
                    status = "1",
                    message = "success",
                    data = new { data = result, pageInfo = pageInfo }
                };
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                dbConn.Dispose();
            }


        }
        /// <summary>
        /// Creates a printer when Id is absent or empty, refusing a Name already present in
        /// Master_Printer, or else renames the printer with the given Id. Both paths run in one
        /// transaction committed before the success response.
        /// </summary>
        [ActionName("savePrinter")]
        [HttpPost]
        public object savePrinter(dynamic param)
        {
            Connection dbConn = StaticVariable.GetDB();
            dbConn.Open();
            try
            {
                dbConn.BeginTransaction();
                Master_Printer printer = new Master_Printer();
                printer.Name = (param.Name == null || param.Name == "") ? "" : (string)param.Name;
                if (param.Id == null || param.Id == "")
                {
                    StringBuilder query = new StringBuilder();
                    query.AppendLine("SELECT ");
                    // COUNT gives a single row, so the loop runs once. Status is not filtered, so
                    // inactive printers also count as duplicates.
                    query.AppendLine("	COUNT(Name) AS count_Name");
                    query.AppendLine("FROM  Master_Printer ");
                    query.AppendLine("WHERE Name = @name");
                    ParameterCollection parameters = new ParameterCollection();
                    parameters.AddWithValue("@name", (string)param.Name ?? "");
                    DataTable dtsearch = dbConn.ExecuteQuery(query.ToString(), parameters);

                    foreach (DataRow dr in dtsearch.Rows)
                    {
                        if ((int)dr["count_Name"] > 0)
                        {
                            return new
                            {
                                status = 0,
                                message = "Duplicate  Printer"
                            };
                        }
                    }

                    // A new printer gets a hyphen-free GUID key and starts active, with
                    // Administrator as both creator and modifier.
                    printer.Id = Guid.NewGuid().ToString("N");
                    printer.Status = "active";
                    printer.CreateDate = DateTime.Now;
                    printer.CreateBy = "Administrator";
                    printer.ModifyDate = DateTime.Now;
                    printer.ModifyBy = "Administrator";
                    printer.ExecCommand.Insert(dbConn);
                }
                else
                {
                    // The update path sets only Name, Id and the modify fields on the entity.
                    printer.Id = (string)param.Id;
                    printer.ModifyDate = DateTime.Now;
                    printer.ModifyBy = "Administrator";
                    printer.ExecCommand.Update(dbConn);
                }

                dbConn.Commit();
                return new ResponseObject
                {
                    status = "1",
                    message = "success",
                    data = ""
                };
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                dbConn.Dispose();
            }


        }
        /// <summary>
        /// Removes the printer row outright, unlike Deleteuser, which only marks users Inactive.
        /// </summary>
        [HttpPost]
        [ActionName("DeletePrinter")]
        public object DeletePrinter(dynamic param)
        {
            Connection dbConn = StaticVariable.GetDB();
            dbConn.Open();

            List<string> list = new List<string>();
            // The string casts turn the dynamic Id into a plain string before the null and empty
            // tests.
            if ((string)param.Id == null || (string)param.Id == "")
            {
                list.Add("No value of Id.");
            }
            if (list.Count > 0)
            {
                dbConn.Dispose();
                return new
                {
                    status = 0,
                    message = string.Join(",", list.ToArray())
                };
            }
            try
            {
                dbConn.BeginTransaction();

                StringBuilder query = new StringBuilder();
                query.AppendLine("DELETE  FROM  Master_Printer  WHERE Id = @id");
                ParameterCollection parameters = new ParameterCollection();
                // The number of affected rows is not inspected, so an Id that matches no printer
                // still returns success.
                parameters.AddWithValue("@id", (string)param.Id);
                dbConn.ExecuteCommand(query.ToString(), parameters);


                dbConn.Commit();

                return new ResponseObject
                {
                    status = "1",
                    message = "success",
                    data = ""
                };
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                dbConn.Dispose();
            }
        }

       
    }
}
