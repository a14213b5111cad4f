using DevExpress.XtraReports.UI;
using Excel;
using DordenorAccADO;
using ElviVia.Models;
using ElviVia.SignalR;
using ElviVia.Utility;
using JS.Basics;
using JsApp;
using JSGridLibrary.Utility;
using JSGridStateManager;
using JSJavascriptEvent;
using JSLibrary;
using JSLibrary.Filter;
using JSLibrary.JsonData;
using JSLibrary.Models;
using JSLibrary.Stencil;
using JSSearchValidation;
using DrateRo.Custom;
using DrateRo.Utility;
using DrateRo.ViewModels;
using JsWebValidation;
using JsWebValidation.Models;
using Newtonsoft.Json;
using System.Web.Http;
using System.Web.Mvc;
using TableDependency;
using System.Web;
using Newtonsoft.Json.Linq;
using System.Data.OleDb;
using DevExpress.Dashboard.Printing;
using DevExpress.Export;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrintingLinks;
using ElviVia.Models.DataSetTableAdapters;

namespace DrateRo.Controllers
{
	public partial class JsAppController : BaseController
	{
		/// <summary>
		/// Private helper that ignores its control argument; any value passed in, including null,
		/// yields the same result.
		/// </summary>
		private string GetDataGrid(object control)
		{

			
			// Callers always receive null here, so any markup consumer must handle a null string
			// rather than an empty grid.
			return null;
		}

	}
}
