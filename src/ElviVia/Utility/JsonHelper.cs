using System.Data;
using JSLibrary;
using Newtonsoft.Json;

namespace ElviVia.Utility
{
    public static class JsonHelper
    {
        /// <summary>The table's rows as a JSON array of objects.</summary>
        public static string ConvertDataTabletoString(DataTable Table)
        {
            return JsonConvert.SerializeObject(DBCollection.GetDynamicObjectList(Table), new JsonSerializerSettings { DateFormatString = JSUtility.DATEFORMAT });
        }
    }
}
