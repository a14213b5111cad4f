/*
 * Serves product, inventory and cart data as JSON over Web API. Read endpoints run a fixed query
 * through DBCollection.ToJson and always answer 200, with an empty body when the result is null.
 * Cart and lookup endpoints pass the raw request body to a named stored procedure through Execute
 * and turn any exception into a 500 whose body is the exception message. Execute also copies the
 * body of each cart create, checkout and cancel request to a dated folder under
 * App_Content/Files/CartOrder before calling the procedure.
 */
using JSLibrary;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Http;

namespace ElviVia.API {
    public class DataController : ApiController {

        [HttpGet]
        public HttpResponseMessage GetProducts() {
            // Starts null so that a null from ToJson becomes an empty string below rather than
            // being handed to StringContent.
            var Result = null as string;

            // The using block disposes the DBCollection as soon as the JSON text has been
            // produced, before the response is built.
            using ( var objDB = new DBCollection()) {
                Result = objDB.ToJson("SELECT * FROM dbo.vEPP_Product_API");
            }

            var ResponseMessage = Request.CreateResponse(HttpStatusCode.OK);
            ResponseMessage.Content = new StringContent((Result == null ? "" : Result), Encoding.UTF8, "application/json");
            return ResponseMessage;

        }

        [HttpGet]
        public HttpResponseMessage GetProductMasterList() {
            var Result = null as string;

            using (var objDB = new DBCollection()) {
                Result = objDB.ToJson("SELECT * FROM dbo.vEPP_ProductMasterList_API");
            }

            var ResponseMessage = Request.CreateResponse(HttpStatusCode.OK);
            ResponseMessage.Content = new StringContent((Result == null ? "" : Result), Encoding.UTF8, "application/json");
            return ResponseMessage;

        }

        [HttpPost]
        public HttpResponseMessage GetProductSRPbyCustomer() {
            HttpResponseMessage ResponseMessage = null;
            // The 200 response is created first and replaced by a 500 in the catch, so a failure
            // inside Execute never leaves a half-filled OK response.
            try {
                ResponseMessage = Request.CreateResponse(HttpStatusCode.OK);
                ResponseMessage.Content = Execute("pEPP_GetProductSRPbyCustomer");
            } catch (Exception e) {
                // Only e.Message is returned, sent as-is without JSON encoding even though the
                // content type says JSON.
                ResponseMessage = Request.CreateResponse(HttpStatusCode.InternalServerError);
                ResponseMessage.Content = new StringContent(e.Message, Encoding.UTF8, "application/json");
            }

            return ResponseMessage;
        }

        [HttpPost]
        public HttpResponseMessage GetCartOrderStatus() {
            HttpResponseMessage ResponseMessage = null;
            try {
                ResponseMessage = Request.CreateResponse(HttpStatusCode.OK);
                ResponseMessage.Content = Execute("pEPP_CheckCartOrderStatus");
            } catch (Exception e) {
                ResponseMessage = Request.CreateResponse(HttpStatusCode.InternalServerError);
                ResponseMessage.Content = new StringContent(e.Message, Encoding.UTF8, "application/json");
            }

            return ResponseMessage;
        }

        /// <summary>
        /// Reachable at the literal attribute route GetInventoryOnHand, besides any conventional
        /// route.
        /// </summary>
        [Route("GetInventoryOnHand")]
        [HttpGet]
        public HttpResponseMessage GetInventoryOnHand() {
            var Result = new DBCollection().ToJson("SELECT * FROM dbo.vEPP_InventoryOnHand_API");

            var ResponseMessage = Request.CreateResponse(HttpStatusCode.OK);
            ResponseMessage.Content = new StringContent((Result == null ? "" : Result), Encoding.UTF8, "application/json");
            return ResponseMessage;
        }

        /// <summary>
        /// Although this is a GET action, Execute reads the request body, so callers must send the
        /// procedure's parameters in the body.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage GetInventoryOnHandByCode() {
            HttpResponseMessage ResponseMessage = null;
            try {
                ResponseMessage = Request.CreateResponse(HttpStatusCode.OK);
                ResponseMessage.Content = Execute("pEPP_GetInvetoryOnHandByCode");
            } catch (Exception e) {
                ResponseMessage = Request.CreateResponse(HttpStatusCode.InternalServerError);
                ResponseMessage.Content = new StringContent(e.Message, Encoding.UTF8, "application/json");
            }

            return ResponseMessage;
        }

        [HttpGet]
        public HttpResponseMessage GetItemCategory() {
            var Result = new DBCollection().ToJson("SELECT ID, Code, Name FROM dbo.tEPP_ItemCategory");

            var ResponseMessage = Request.CreateResponse(HttpStatusCode.OK);
            ResponseMessage.Content = new StringContent((Result == null ? "" : Result), Encoding.UTF8, "application/json");
            return ResponseMessage;

        }

        [HttpGet]
        public HttpResponseMessage GetItemMasterListGallery() {
            // Only rows with isActive = 1 are returned; inactive items are left out.
            var Result = new DBCollection().ToJson("SELECT * FROM vEPP_ItemMasterList_Gallery_API WHERE isActive = 1");

            var ResponseMessage = Request.CreateResponse(HttpStatusCode.OK);
            ResponseMessage.Content = new StringContent((Result == null ? "" : Result), Encoding.UTF8, "application/json");
            return ResponseMessage;

        }

        [HttpGet]
        public HttpResponseMessage GetItemMasterListProductComponent() {
            var Result = new DBCollection().ToJson("SELECT * FROM dbo.vEPP_Item_ProductComponents_API WHERE isActive = 1");

            var ResponseMessage = Request.CreateResponse(HttpStatusCode.OK);
            ResponseMessage.Content = new StringContent((Result == null ? "" : Result), Encoding.UTF8, "application/json");
            return ResponseMessage;

        }

        [HttpPost]
        public HttpResponseMessage AddToCart() {
            HttpResponseMessage ResponseMessage = null;
            try {
                ResponseMessage = Request.CreateResponse(HttpStatusCode.OK);
                ResponseMessage.Content = Execute("pEPP_CreateCartOrder");
            } catch (Exception e) {
                ResponseMessage = Request.CreateResponse(HttpStatusCode.InternalServerError);
                ResponseMessage.Content = new StringContent(e.Message, Encoding.UTF8, "application/json");
            }

            return ResponseMessage;
        }

        [HttpPost]
        public HttpResponseMessage CartCheckOut() {
            HttpResponseMessage ResponseMessage = null;
            try {
                ResponseMessage = Request.CreateResponse(HttpStatusCode.OK);
                ResponseMessage.Content = Execute("pEPP_CartOrderToSalesOrder");
            } catch (Exception e) {
                ResponseMessage = Request.CreateResponse(HttpStatusCode.InternalServerError);
                ResponseMessage.Content = new StringContent(e.Message, Encoding.UTF8, "application/json");
            }

            return ResponseMessage;
        }

        [HttpPost]
        public HttpResponseMessage CartCancel() {
            HttpResponseMessage ResponseMessage = null;
            try {
                ResponseMessage = Request.CreateResponse(HttpStatusCode.OK);
                ResponseMessage.Content = Execute("pEPP_CartOrderCancel");
            } catch (Exception e) {
                ResponseMessage = Request.CreateResponse(HttpStatusCode.InternalServerError);
                ResponseMessage.Content = new StringContent(e.Message, Encoding.UTF8, "application/json");
            }

            return ResponseMessage;
        }

        /// <summary>
        /// SQL is a stored procedure name, not query text; it picks the archive file prefix and is
        /// passed with the raw body to JSUtility._ExecSQLProc, whose result is serialized to
        /// indented JSON.
        /// </summary>
        private StringContent Execute(string SQL) {
            // Blocks on .Result to read the whole body as one string; the same text is archived
            // and passed to the procedure unparsed.
            var job = ControllerContext.Request.Content.ReadAsStringAsync().Result;

            var FilePath = @"~/App_Content/Files/";
            // yyyyMMdd gives one eight-digit folder per calendar day, so each day's cart files
            // collect under CartOrder/ in their own folder.
            var FolderPath = "CartOrder/" + DateTime.Now.ToString("yyyyMMdd");
            FilePath = Path.Combine(HttpContext.Current.Server.MapPath(FilePath), FolderPath);
            // CreateDirectory also creates the missing CartOrder parent. This runs for every
            // procedure, including those that write no archive file.
            if (!Directory.Exists(FilePath)) {
                Directory.CreateDirectory(FilePath);
            }

            var Result = null as object;

            try {

                // Only the three cart procedures are archived; every other name falls through to
                // the procedure call with nothing written.
                switch (SQL) {
                    case "pEPP_CartOrderToSalesOrder":
                        // AppendAllText creates the file or adds to one of the same name, so two
                        // requests that get the same timestamp share a file.
                        File.AppendAllText(FilePath + "\\ApprovedCartOrder_" + DateTime.Now.ToString("yyyyMMddHHmmsss") + ".txt", job);
                        break;
                    case "pEPP_CartOrderCancel":
                        File.AppendAllText(FilePath + "\\CartOrderCancel_" + DateTime.Now.ToString("yyyyMMddHHmmsss") + ".txt", job);
                        break;
                    case "pEPP_CreateCartOrder":
                        File.AppendAllText(FilePath + "\\CartOrder_" + DateTime.Now.ToString("yyyyMMddHHmmsss") + ".txt", job);
                        break;
                    default:
                        break;
                }


                Result = JSUtility._ExecSQLProc(null, SQL, job);
            } catch (Exception e) {
                // Every failure, for any procedure, is logged under the CartOrder_ prefix with an
                // _ERROR suffix, holding the body plus a line of "//" and the message; rethrowing
                // lets the calling action answer 500.
                File.AppendAllText(FilePath + "\\CartOrder_" + DateTime.Now.ToString("yyyyMMddHHmmsss") + "_ERROR.txt", job + Environment.NewLine + "//" + e.Message);
                throw;
            }
            // Ignoring reference loops keeps cyclic object graphs from stopping serialization, and
            // dates use JSUtility.DATEFORMAT rather than the serializer's default ISO format.
            var JsonResult = JsonConvert.SerializeObject(Result, Formatting.Indented, new JsonSerializerSettings {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                DateFormatString = JSUtility.DATEFORMAT
            });
            return new StringContent(JsonResult, Encoding.UTF8, "application/json");
        }

        [HttpPost]
        public HttpResponseMessage GetInActiveProductByCustomer() {
            // The body must be a JSON object; Parse throws on anything else. If CustomerCode is
            // missing, the indexer returns null and ToString throws. Neither is caught here.
            var job = Newtonsoft.Json.Linq.JObject.Parse(ControllerContext.Request.Content.ReadAsStringAsync().Result);

            // Each single quote is doubled before the code is placed inside the quoted literal, so
            // O'Neil becomes 'O''Neil'.
            var Result = new DBCollection().ToJson("SELECT * FROM dbo.vEPP_Item_InActive_API WHERE CustomerCode = '" + job["CustomerCode"].ToString().Replace("'", "''") + "'");

            var ResponseMessage = Request.CreateResponse(HttpStatusCode.OK);
            ResponseMessage.Content = new StringContent((Result == null ? "" : Result), Encoding.UTF8, "application/json");
            return ResponseMessage;
        }

        [HttpPost]
        public HttpResponseMessage GetUpdateSpecificItem() {
            var ResponseMessage = Request.CreateResponse();
            return ResponseMessage;
        }

        public override System.Threading.Tasks.Task<HttpResponseMessage> ExecuteAsync(System.Web.Http.Controllers.HttpControllerContext controllerContext, CancellationToken cancellationToken) {
            return base.ExecuteAsync(controllerContext, cancellationToken);
        }

    }
}
