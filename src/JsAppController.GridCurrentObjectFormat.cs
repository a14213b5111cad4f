/*
 * Builds JavaScript source that declares an object literal "Item" with one property for each entry
 * of the grid's ModeListViewDetails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Dynamic;
using ElviVia.Utility;
using System.Net.Http;
namespace DrateRo.Controllers
{
	public partial class JsAppController : BaseController
	{

		string GetGridCurrentObjectFormat(dynamic Grid)
		{
			const string Prefix = "var Item = {";
			const string LastSuffix = "};";
			const string DataSep = ", \n";

			// A null DefaultValue gives null. Otherwise the value is its first comma part with
			// $Item replaced by o. A DisplayProperty adds a second pair, taken from the second
			// part or o.Name. For example, "$Item.Id,$Item.Title" with DisplayProperty "Label"
			// gives "o.Id,Label : o.Title".
			string data = string.Join<object>(DataSep,
				((IEnumerable<object>)Grid.ModeListViewDetails).Select<object, object>((dynamic d) =>
						(d.Name + " : " + ((d.DefaultValue != null) ?
												d.DefaultValue.ToString().Split(',')[0].Replace("$Item", "o") +
												((d.DisplayProperty != null) ?
													"," + d.DisplayProperty.ToString() + " : " +
													((d.DefaultValue.ToString().Split(',').Length > 1) ?
														d.DefaultValue.ToString().Split(',')[1].Replace("$Item", "o") : "o.Name") : "") :
												"null")))
				.ToList());

			return Prefix + data + LastSuffix;
		}
	}
}
