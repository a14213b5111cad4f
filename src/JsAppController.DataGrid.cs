/*
 * Adds to the partial JsAppController a private method that takes any control object and returns a
 * string.
 */
using DevExpress.XtraReports.UI;
using Excel;
using ElviVia.Utility;
using JSLibrary;
using Newtonsoft.Json;
using System.Web.Http;
using System.Web.Mvc;
using System.Web;
using Newtonsoft.Json.Linq;
using System.Data.OleDb;
using DevExpress.XtraPrinting;

namespace DrateRo.Controllers
{
	public partial class JsAppController : BaseController
	{
		private string GetDataGrid(object control)
		{

			
			// The control argument is never read, so every call returns null.
			return null;
		}

	}
}
