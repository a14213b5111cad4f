/*
 * Handles two browser posts. SaveUser turns a JSON user object and any uploaded pictures into one
 * row, saves it through a stored procedure and returns the reloaded user as JSON.
 * SaveProfilePicture stores an employee's picture, writes a 120 by 120 thumbnail and updates that
 * employee's row. Both reject uploads whose extension is not in ImageExtensions and store each
 * file under a fresh GUID name. SaveUser needs Session["CurrentUser"] to carry an ID_Session
 * value.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Http;
using System.Net.Http;
using System.Data;
using System.Data.SqlClient;
using System.Web.Mvc;
using JSLibrary;
using System.IO;
using System.Drawing;

using System.Data.OleDb;
using System.Drawing.Imaging;
using System.Dynamic;
using System.Drawing.Printing;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using ElviVia.Utility;
using ElviVia.Common;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        // The pictures that SaveUser and SaveProfilePicture keep in the web-served folders.
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

        /// <summary>
        /// The CurrentObject and _DeletedItems form fields must both hold JSON objects, and ID must
        /// parse as an int, or the request fails before anything is saved.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public ActionResult SaveUser()
        {
            dynamic currObj = JObject.Parse(Request["CurrentObject"].ToString());
            var deleteObj = JObject.Parse(Request["_DeletedItems"].ToString());
            int id = int.Parse(currObj["ID"].ToString());

            var CurrentUser = Session["CurrentUser"];
            // Maps a client property name to the app-relative path of the file stored for it.
            IDictionary<string, object> storedFiles = new ExpandoObject();

            var dtUser = PrepareDataTableType("UserType");
            DataRow dr = dtUser.NewRow();

            if (Request.Files.Count > 0)
            {
                string location = "~/App_Content/Image/User/";
                // Each $filesDetails entry links an uploaded file name to the property that the
                // file fills.
                JArray arr = JArray.Parse(Request["$filesDetails"].ToString());

                foreach (string file in Request.Files)
                {
                    HttpPostedFileBase hpf = Request.Files[file] as HttpPostedFileBase;
                    if (hpf != null && hpf.ContentLength > 0)
                    {
                        using (Stream myStream = hpf.InputStream)
                        {
                            string fileName = hpf.FileName;

                            //loop $filesDetails
                            string propName = null;
                            // Entries are matched by the original file name, and the first match
                            // wins. Two uploads with the same name both map to the first entry, so
                            // the later one replaces the stored path.
                            foreach (dynamic jt in arr)
                            {
                                if (jt.fileName == fileName) {
                                    propName = jt.propertyName;
                                    break;
                                }
                            }

                            // A name of its own, so that no upload replaces another user's picture.
                            string extension = Path.GetExtension(fileName).ToLower();
                            // For example, "Photo.JPG" gives ".jpg" and passes, and a name with no
                            // extension gives "" and is rejected. The exception ends the whole
                            // save, but files already written stay on disk.
                            if (Array.IndexOf(ImageExtensions, extension) < 0)
                            {
                                throw new Exception("Only image files can be uploaded.");
                            }
                            string storedFileName = Guid.NewGuid().ToString() + extension;

                            using (FileStream fileStream = System.IO.File.Create(Path.Combine(Server.MapPath(location), storedFileName)))
                            {
                                myStream.CopyTo(fileStream);
                                // The stored value looks like
                                // "~/App_Content/Image/User/<guid>.jpg".
                                storedFiles[propName] = location + storedFileName;
                            }
                        }
                    }
                }
            }

            // A property that is missing from currObj becomes DBNull. For int, decimal and double
            // columns, an empty string is also stored as DBNull instead of being converted to a
            // number.
            foreach (DataColumn col in dtUser.Columns)
            {
                if (currObj[col.ColumnName] == null)
                {
                    dr[col.ColumnName] = DBNull.Value;
                }
                else if (col.DataType == typeof(int) || col.DataType == typeof(decimal) || col.DataType == typeof(double))
                {
                    if (string.IsNullOrEmpty(currObj[col.ColumnName].ToString()))
                    {
                        dr[col.ColumnName] = DBNull.Value;
                    }
                    else
                    {
                        dr[col.ColumnName] = currObj[col.ColumnName];
                    }
                    
                }
                else
                {
                    dr[col.ColumnName] = currObj[col.ColumnName];
                }
                
            }

            // The path of the uploaded picture overrides any ImageFile value that the client sent.
            // Paths stored for other properties are not written to the row.
            if(storedFiles.ContainsKey("ImageFile"))
                dr["ImageFile"] = storedFiles["ImageFile"].ToString();

            dtUser.Rows.Add(dr);

            using (SqlConnection myConnection = JSCommon.GetSQLConnection())
            {
                myConnection.Open();

                SqlCommand myCommand = myConnection.CreateCommand();

                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.CommandText = "dbo.pSaveUser";

                myCommand.Parameters.Clear();

                // The whole table goes in as a table-valued parameter, so its columns must match
                // the SQL table type that the procedure expects.
                SqlParameter param = myCommand.Parameters.AddWithValue("@UserType", dtUser);
                param.SqlDbType = SqlDbType.Structured;

                //select session
                param = myCommand.Parameters.AddWithValue("@ID_Session", (int)((dynamic)CurrentUser).ID_Session);

                param.SqlDbType = SqlDbType.Int;

                // The procedure must return at least one row whose first column is the saved id.
                // If it returns none, Read returns false and myReader[0] throws.
                SqlDataReader myReader = myCommand.ExecuteReader();

                myReader.Read();

                id = int.Parse(myReader[0].ToString());

                myReader.Close();

                myConnection.Close();
            }

            // The user is reloaded with pGetUser, and the id is an int, so only digits reach the
            // SQL text. The serialized string is passed through Json again, so the client receives
            // a JSON string that contains JSON.
            return Json(
                    JsonConvert.SerializeObject(
                        new DBCollection().GetDynamicObject("EXEC pGetUser " + id, true),
                            Formatting.Indented,
                                new JsonSerializerSettings
                                {
                                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                                    DateFormatString = JSUtility.DATEFORMAT
                                }), JsonRequestBehavior.DenyGet
            );
        }

        /// <summary>
        /// Scales an image to the given width and keeps its aspect ratio. For example, 800x600 at
        /// width 200 gives 600 / (800 / 200) = 150. Any failure, such as a width of 0, which gives
        /// a height of 0 and an invalid Bitmap, is written to the console and returns null.
        /// </summary>
        private Image ResizeImage(Stream image, int width)
        {
            try
            {
                using (var img = Image.FromStream(image))
                {
                    var height = (int)(img.Height / ((double)img.Width / width));

                    using (var resized = new Bitmap(img, width, height))
                    {
                        // The returned image reads from this stream for as long as it lives, so it stays open.
                        var stream = new MemoryStream();
                        // The picture is saved in the source's own format, so a JPEG stays a JPEG.
                        resized.Save(stream, img.RawFormat);
                        return Image.FromStream(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }

            return null;
        }

        public ActionResult SaveProfilePicture()
        {
            int id;

            id = int.Parse(Request["ID_Employee"].ToString());

            string location = "~/App_Content/Files/";
            string ObjectName = "Employee";

            if (Request.Files.Count > 0)
            {
                //ensure the directory Files table exists to insert data into
                if (!Directory.Exists(Path.Combine(location, ObjectName)))
                {
                    // The folder is created under the mapped physical path,
                    // App_Content/Files/Employee.
                    Directory.CreateDirectory(Path.Combine(Server.MapPath(location), ObjectName));
                }
                // From here, location is "~/App_Content/Files/Employee/".
                location += ObjectName + "/";

                foreach (string file in Request.Files)
                {
                    HttpPostedFileBase hpf = Request.Files[file] as HttpPostedFileBase;
                    if (hpf != null && hpf.ContentLength > 0)
                    {
                        using (Stream myStream = hpf.InputStream)
                        {
                            string uploadedName = hpf.FileName;
                            if (Array.IndexOf(ImageExtensions, Path.GetExtension(uploadedName).ToLower()) < 0)
                            {
                                throw new Exception("Only image files can be uploaded.");
                            }
                            // Unlike in SaveUser, the extension keeps its original case here, for
                            // example "<guid>.PNG".
                            string FileName = Guid.NewGuid().ToString() + Path.GetExtension(uploadedName);

                            string ImageDir = location + FileName;
                            // The ImageFile column gets a path without "~/", for example
                            // "App_Content/Files/Employee/<guid>.png".
                            ImageDir = ImageDir.Replace("~/", "");

                            using (FileStream fileStream = System.IO.File.Create(Path.Combine(Server.MapPath(location), FileName)))
                            {
                                myStream.CopyTo(fileStream);
                                try
                                {
                                    // CopyTo leaves the position at the end, so the stream is
                                    // rewound before the picture is decoded from the file just
                                    // written.
                                    fileStream.Position = 0;
                                    Image picture = Image.FromStream(fileStream);

                                    // The result of FixedSize at 120 by 120 is saved in the
                                    // Thumbnails folder under the same GUID name. The Thumbnail
                                    // column keeps only that file name, not a path.
                                    Image thumbImg = FixedSize(picture, 120, 120);

                                    string thumbFolder = Path.Combine("~/App_Content/Image/", "Thumbnails");
                                    string ImageLocation = Server.MapPath(thumbFolder);
                                    ImageLocation = Path.Combine(ImageLocation, FileName);

                                    thumbImg.Save(ImageLocation);
                                    thumbImg.Dispose();
                                    picture.Dispose();

                                    // The employee row is updated once per uploaded file, so if
                                    // several files are posted, the last one wins.
                                    using (SqlConnection myConnection = JSCommon.GetSQLConnection())
                                    {
                                        myConnection.Open();
                                        string myString = "UPDATE tEmployee SET ImageFile=@ImageFile, Thumbnail=@Thumbnail " +
                                            "WHERE ID = @ID";

                                        SqlCommand myCommand = new SqlCommand(myString, myConnection);
                                        myCommand.Parameters.AddWithValue("@ImageFile", ImageDir);
                                        myCommand.Parameters.AddWithValue("@Thumbnail", FileName);
                                        myCommand.Parameters.AddWithValue("@ID", id);
                                        myCommand.ExecuteNonQuery();

                                        myConnection.Close();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The message is logged and the exception rethrown, so the
                                    // request fails, while the file already written stays on disk.
                                    Console.Write(ex.Message);
                                    throw;
                                }
                            }
                            continue;
                        }
                    }
                }
            }

            // A wrapper around -1 is returned whether or not any file was processed, so the client
            // learns nothing of the stored names.
            var jsonResult = JsonConvert.SerializeObject(new ResponseWrapper<int>(-1), Formatting.Indented,
                      new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, DateFormatString = JSUtility.DATEFORMAT });
            return Json(jsonResult, JsonRequestBehavior.DenyGet);
        }

    }

}
