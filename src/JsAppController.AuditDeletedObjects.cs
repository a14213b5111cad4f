/*
 * Adds audit rows to the given DataTable for deleted objects, one row per property named in the
 * model's insert statement, with the old value kept, a null new value and audit type "D". Field
 * names come from GetFields on PropertyObject.InsertStmt. Any exception is written to the console
 * and swallowed, so rows added before it stay in the table.
 */
using System;
using System.Web.Mvc;
using System.Linq;
using System.Collections.Generic;
using ElviVia.Utility;
using Newtonsoft.Json.Linq;
using System.Data;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {

        void InitAuditDeletedObjects(DataTable dt, IList<dynamic> DeletedObjects, dynamic PropertyObject)
        {
            try
            {
                // Bookkeeping columns named here never get audit rows.
                string[] defFields = new string[] { "DateCreated", "DateModified", "ID_Company", "ID", "ID_LastModifiedBy", "ID_CreatedBy" };

                dynamic InsertStmt = GetFields(PropertyObject.InsertStmt.ToString());

                foreach (var deletedObject in DeletedObjects)
                {

                    foreach (string field in InsertStmt)
                    {

                        // An entry such as "@Price^int" yields "Price".
                        var Name = field.Split('^')[0].Replace("@", "");
                        if (!defFields.Contains(Name))
                        {
                            // The cast expects each deleted object to be a JObject; otherwise the
                            // exception ends processing of all remaining objects.
                            if (((JObject)deletedObject).Properties().Select(x => x.Name).ToList().Contains(Name))
                            {
                                // Properties that are missing or null produce no row.
                                if (deletedObject[Name] != null)
                                {
                                    var Row = dt.NewRow();
                                    Row["PropertyName"] = Name;
                                    Row["NewValue"] = null;
                                    Row["OldValue"] = deletedObject[Name].ToString();
                                    // deletedObject["ID"] is read even though ID is skipped as a field.
                                    Row["ID_CurrentObject"] = deletedObject["ID"];
                                    Row["AuditType"] = "D";
                                    Row["ID_Model"] = PropertyObject.ID_PropertyModel;
                                    dt.Rows.Add(Row);
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }
    }
}
