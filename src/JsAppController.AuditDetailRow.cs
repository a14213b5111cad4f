/*
 * Builds audit detail rows for one saved object by comparing an old and a new field dictionary and
 * appending them to a DataTable supplied by the caller. If there is no old object, or its "_IsNew"
 * entry parses as true, each insert field with a non-null new value gives an "I" row holding only
 * the new value. Otherwise each update field whose text differs between the two objects gives a
 * "U" row holding the old and new values. Fields in a fixed list of bookkeeping names are skipped.
 * A field whose property description names a display property also gets a row for that property.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web.Http;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Compilation;
using System.Web.Mvc;
namespace DrateRo.Controllers
{

    /// <summary>
    /// Main Controller 
    /// </summary>
    public partial class JsAppController : BaseController
    {

        /// <summary>
        /// Initializes an audit detail row
        /// </summary>
        private void InitAuditDetailRow(IEnumerable<dynamic> Properties, IDictionary<string, dynamic> oldObject, IDictionary<string, dynamic> newObject, List<string> InsertFields, List<string> UpdateFields, DataTable dt, int ID_Model, StringBuilder sb)
        {
            try
            {
                // Fields the system fills in itself; a field whose name matches any of these never
                // produces an audit row.
                string[] defFields = { "DateCreated", "DateModified", "ID_Company", "ID", "ID_LastModifiedBy","ID_CreatedBy"
                                     };
                // A missing old object is treated as a new record, so the insert branch below
                // runs.
                if (oldObject == null)
                {
                    oldObject = new System.Dynamic.ExpandoObject();
                    oldObject["_IsNew"] = true;
                }
                // bool.Parse throws if "_IsNew" is absent or not "True" or "False"; the outer
                // catch then ends the method and no rows are added for this object.
                if (bool.Parse(oldObject["_IsNew"].ToString()))
                {
                    foreach (string field in InsertFields)
                    {
                        // Each entry carries a parameter name before the first '^', and every '@'
                        // is removed; for example "@Name^x" gives the key "Name".
                        var x = field.Split('^')[0].Replace("@", "");
                        if (!defFields.Contains(x))
                        {
                            if (newObject.Keys.Contains(x))
                            {
                                // Inserted fields with a null value are not audited, and keys
                                // absent from the new object are skipped silently.
                                if (newObject[x] != null)
                                {
                                    string pDisplayProperty = null;
                                    if (Properties != null)
                                    {
                                        // SingleOrDefault throws if two property descriptions
                                        // share this name, and that aborts the rest of the method
                                        // through the outer catch.
                                        var property = Properties.Where(p => p.Name == x).SingleOrDefault();
                                        if (property != null && property.DisplayProperty != null)
                                        {
                                            try
                                            {
                                                pDisplayProperty = property.DisplayProperty;
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                    }

                                    // The table must already have the PropertyName, NewValue,
                                    // OldValue, ID_CurrentObject, AuditType and ID_Model columns,
                                    // or setting them throws.
                                    DataRow dr = dt.NewRow();
                                    dr["PropertyName"] = x;
                                    dr["NewValue"] = newObject[x].ToString();
                                    dr["OldValue"] = null;
                                    // A record not yet saved may have a null ID, so DBNull is
                                    // stored in its place.
                                    dr["ID_CurrentObject"] = newObject["ID"] == null ? DBNull.Value : newObject["ID"];
                                    dr["AuditType"] = "I";
                                    dr["ID_Model"] = ID_Model;
                                    dt.Rows.Add(dr);

                                    // The extra display row is written only when the new object
                                    // has that key, and it uses the same object ID, audit type and
                                    // model.
                                    if (pDisplayProperty != null && newObject.Keys.Contains(pDisplayProperty))
                                    {
                                        DataRow dr1 = dt.NewRow();
                                        dr1["PropertyName"] = pDisplayProperty;
                                        dr1["NewValue"] = newObject[pDisplayProperty].ToString();
                                        dr1["OldValue"] = null;
                                        dr1["ID_CurrentObject"] = newObject["ID"] == null ? DBNull.Value : newObject["ID"];
                                        dr1["AuditType"] = "I";
                                        dr1["ID_Model"] = ID_Model;
                                        dt.Rows.Add(dr1);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {


                    foreach (string field in UpdateFields)
                    {
                        var x = field.Split('^')[0].Replace("@", "");
                        if (!defFields.Contains(x))
                        {
                            if (oldObject.Keys.Contains(x) && newObject.Keys.Contains(x))
                            {
                                // Values are compared by their string form, so 5 and "5" count as
                                // unchanged, and null against null also counts as unchanged.
                                if ((oldObject[x] == null ? null : oldObject[x].ToString()) != (newObject[x] == null ? null : newObject[x].ToString()))
                                {
                                    string pDisplayProperty = null;
                                    if (Properties != null)
                                    {
                                        // This lookup repeats the insert branch, so the same
                                        // duplicate-name rule applies here.
                                        var property = Properties.Where(p => p.Name == x).SingleOrDefault();
                                        if (property != null && property.DisplayProperty != null)
                                        {
                                            try
                                            {
                                                pDisplayProperty = property.DisplayProperty;
                                            }
                                            catch (Exception ex)
                                            {
                                                System.Console.WriteLine(ex.Message);
                                            }
                                        }
                                    }

                                    // Old and new values may both be null here; only their string
                                    // forms had to differ.
                                    DataRow dr = dt.NewRow();
                                    dr["PropertyName"] = x;
                                    dr["NewValue"] = newObject[x] == null ? null : newObject[x].ToString();
                                    dr["OldValue"] = oldObject[x] == null ? null : oldObject[x].ToString();
                                    dr["ID_CurrentObject"] = newObject["ID"];
                                    dr["AuditType"] = "U";
                                    dr["ID_Model"] = ID_Model;
                                    dt.Rows.Add(dr);

                                    // The display property is audited only when the field it
                                    // belongs to changed, even if the display value itself stayed
                                    // the same.
                                    if (pDisplayProperty != null && newObject.Keys.Contains(pDisplayProperty))
                                    {
                                        DataRow dr1 = dt.NewRow();
                                        dr1["PropertyName"] = pDisplayProperty;
                                        dr1["NewValue"] = newObject[pDisplayProperty] == null ? null : newObject[pDisplayProperty].ToString();
                                        dr1["OldValue"] = oldObject[pDisplayProperty] == null ? null : oldObject[pDisplayProperty].ToString();
                                        dr1["ID_CurrentObject"] = newObject["ID"] == null ? DBNull.Value : newObject["ID"];
                                        dr1["AuditType"] = "U";
                                        dr1["ID_Model"] = ID_Model;
                                        dt.Rows.Add(dr1);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are only written to the console, so the caller is not told, and rows
                // added before the error stay in the table.
                System.Console.Write(e.Message);
            }
        }
    }
}
