/*
 * Records an audit trail for a saved detail-view object by comparing its previous and new states,
 * first for the record itself, then for each top-level child collection and its nested
 * sub-collections, and finally for children listed as deleted. Every comparison goes through
 * InitAuditDetailRow or InitAuditDeletedObjects, which share one DataTable and the description
 * StringBuilder. When the table ends up with rows, a single call to the stored procedure
 * pGenerateAuditTrail sends the header data and the whole table as a table-valued parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JSLibrary;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        /// <summary>
        /// oldObject may be a JObject or a string-keyed dictionary, and it must hold "_IsNew" and
        /// "ID". newObject must be a dictionary. DeletedDynamicObject, when not null, is treated as
        /// a JObject whose properties are arrays of removed children.
        /// </summary>
        string InitAuditTrail(dynamic CurrentUser, dynamic DetailViewModel, dynamic oldObject, dynamic newObject, dynamic DeletedDynamicObject)
        {
            IDictionary<string,Object> oldDictionary;

            // Converting a JObject to an ExpandoObject lets both input shapes be read as a
            // dictionary, and nested arrays become lists, so the later "as List<dynamic>" casts
            // can succeed.
            if (oldObject.GetType() == typeof(Newtonsoft.Json.Linq.JObject))
                oldDictionary = JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(oldObject.ToString(), new Newtonsoft.Json.Converters.ExpandoObjectConverter());
            else
                oldDictionary = (IDictionary<string, Object>)oldObject;

            // The value is parsed from its string form, so "True" and "false" both work; a missing
            // key throws before anything is recorded.
            bool isNew = bool.Parse(oldDictionary["_IsNew"].ToString());

            IDictionary<string, object> newDictionary = (IDictionary<string, object>)newObject;

            StringBuilder description = new StringBuilder();

            // If the display property's value is null, the value of "Name" is used instead.
            dynamic ModelName = newDictionary[DetailViewModel.DisplayProperty];

            if (ModelName == null)
            {
                ModelName = newDictionary["Name"];
            }
            
            // For example, a user named Admin editing an existing Invoice whose display value is
            // INV-1 produces "Admin has updated Invoice record (INV-1)."
            if (isNew)
            {
                description.Append("" + CurrentUser.Name + " has created new " + DetailViewModel.DisplayName + " record (" + ModelName + ").");
            }
            else
            {
                description.Append("" + CurrentUser.Name + " has updated " + DetailViewModel.DisplayName + " record (" + ModelName + ").");
            }
            
            IEnumerable<dynamic> ModelDetailViewDetails = (IEnumerable<dynamic>)DetailViewModel.ModelDetailViewDetails;
            // A structured SQL parameter maps columns by position, so this column order must match
            // the table type that pGenerateAuditTrail expects.
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add(new DataColumn("PropertyName"));
            dataTable.Columns.Add(new DataColumn("NewValue"));
            dataTable.Columns.Add(new DataColumn("OldValue"));
            dataTable.Columns.Add(new DataColumn("ID_Model", typeof(int)));
            dataTable.Columns.Add(new DataColumn("ID_CurrentObject", typeof(int)));
            dataTable.Columns.Add(new DataColumn("AuditType"));

            int ID_Model = int.Parse(DetailViewModel.ID_Model.ToString());

            // The header record is compared first, against the field lists parsed from the model's
            // insert and update statements.
            this.InitAuditDetailRow(ModelDetailViewDetails, oldDictionary, newObject, GetFields(DetailViewModel.InsertStmt.ToString()), GetFields(DetailViewModel.UpdateStmt.ToString()), dataTable, ID_Model, description);
            
            // Details with ID_Type 9 and no parent table are the top-level child collections.
            // Details whose ID_ModelProperty_ParentTable points at one of them are that
            // collection's nested sub-collections.
            var pHeaders = ModelDetailViewDetails.Where(p => p.ID_Type == 9 && p.ID_ModelProperty_ParentTable == null).ToList();

            foreach (var pList in pHeaders)
            {
                if (newDictionary.Keys.Contains(pList.Name) == false)
                    continue;

                dynamic newChildCollection = newDictionary[pList.Name];

                List<dynamic> childProperties = ModelDetailViewDetails.Where(detail => detail.ID_ModelProperty_ParentTable == pList.ID_ModelProperty).ToList();

                if (newChildCollection != null)
                {
                    foreach (IDictionary<string, object> newChild in newChildCollection)
                    {
                        // This check sits inside the loop, so when the old object lacks the
                        // collection, every new child of it is skipped.
                        if (oldDictionary.Keys.Contains(pList.Name) == false)
                            continue;

                        List<dynamic> oldChildCollection = oldDictionary[pList.Name] as List<dynamic>;
                        dynamic oldChild = null;
                        try
                        {
                            // Single throws when no old child or several share the ID. The
                            // exception is swallowed and oldChild stays null, so the child is
                            // audited as if it were new.
                            oldChild = oldChildCollection != null ? oldChildCollection.Where(p => p.ID == int.Parse(newChild["ID"].ToString())).Single() : null;
                        }
                        catch (Exception)
                        {
                        }

                        // The list view's column names are fetched from the database once per
                        // child, not once per collection.
                        IEnumerable<dynamic> listViewDetails = new DBCollection().GetDynamicCollections("SELECT Name, DisplayProperty FROM _tModelListView_Detail WHERE ID_ModelListView = " + Convert.ToInt32(pList.ID_ModelListView));

                        if (oldChild != null)
                            this.InitAuditDetailRow(listViewDetails, oldChild, newChild, GetFields(pList.InsertStmt.ToString()), GetFields(pList.UpdateStmt.ToString()), dataTable, pList.ID_PropertyModel, description);
                        else
                            this.InitAuditDetailRow(listViewDetails, null, newChild, GetFields(pList.InsertStmt.ToString()), GetFields(pList.UpdateStmt.ToString()), dataTable, pList.ID_PropertyModel, description);

                        if (childProperties.Count > 0)
                        {
                            foreach (var childProperty in childProperties)
                            {
                                if (newChild.Keys.Contains(childProperty.Name) == false)
                                    continue;

                                if (newChild[childProperty.Name] != null)
                                {
                                    foreach (IDictionary<string, object> newSubChild in (IEnumerable<dynamic>)newChild[childProperty.Name])
                                    {
                                        dynamic oldSubChild = null;

                                        if (oldChild != null)
                                        {
                                            // Sub-children are matched with FirstOrDefault, so a
                                            // missing match gives null and duplicate IDs take the
                                            // first.
                                            List<dynamic> oldSubChildCollection = ((IDictionary<string, object>)oldChild)[childProperty.Name] as List<dynamic>;
                                            if (oldSubChildCollection != null)
                                                oldSubChild = oldSubChildCollection.Where(p => p.ID == int.Parse(newSubChild["ID"].ToString())).FirstOrDefault();
                                        }

                                        // No column list is passed for sub-children, unlike the
                                        // header and child calls.
                                        this.InitAuditDetailRow(null, oldSubChild, newSubChild, GetFields(childProperty.InsertStmt.ToString()), GetFields(childProperty.UpdateStmt.ToString()), dataTable, childProperty.ID_PropertyModel, description);
                                    }
                                }
                            }
                        }
                    }
                }

                // An empty deleted object makes "continue" skip the rest of this header, including
                // the sub-collection deletion block below, which would find nothing anyway.
                if (DeletedDynamicObject != null)
                {
                    if (((Newtonsoft.Json.Linq.JObject)DeletedDynamicObject).Count == 0)
                        continue;

                    bool childPropertyExist = ((Newtonsoft.Json.Linq.JObject)DeletedDynamicObject).Properties().ToArray().Where(s => s.Name == pList.Name).ToList().Count > 0;
                    if (childPropertyExist)
                    {
                        // Deleted children are read by the collection's name at the top level of
                        // the deleted object.
                        var subPropertyList = ((Newtonsoft.Json.Linq.JArray)DeletedDynamicObject[pList.Name]).ToList<dynamic>();

                        this.InitAuditDeletedObjects(dataTable, subPropertyList, pList);
                    }
                }

                // Deleted sub-children are also looked up by their own property name at the top
                // level of the deleted object, not nested under their parent child.
                if (childProperties.Count > 0)
                {
                    foreach (var childProperty in childProperties)
                    {
                        if (DeletedDynamicObject != null)
                        {
                            if (((Newtonsoft.Json.Linq.JObject)DeletedDynamicObject).Count != 0)
                            {
                                bool childPropertyExist = ((Newtonsoft.Json.Linq.JObject)DeletedDynamicObject).Properties().ToArray().Where(s => s.Name == childProperty.Name).ToList().Count > 0;
                                if (childPropertyExist)
                                {
                                    dynamic deletedChildren = ((Newtonsoft.Json.Linq.JObject)DeletedDynamicObject)[childProperty.Name].ToArray();

                                    this.InitAuditDeletedObjects(dataTable, deletedChildren, childProperty);
                                }
                            }
                        }
                    }
                }
            }

            // Nothing is written when no comparison produced a row.
            if (dataTable.Rows.Count > 0)
            {
                using (SqlConnection conn = JSCommon.GetSQLConnection())
                {
                    conn.Open();
                    SqlCommand command = new SqlCommand();
                    command.Connection = conn;
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "pGenerateAuditTrail";

                    command.Parameters.Add(new SqlParameter() { ParameterName = "@ID_Session", Value = CurrentUser.ID_Session });
                    command.Parameters.Add(new SqlParameter() { ParameterName = "@ID_Model", Value = ID_Model });
                    // The record's ID comes from the old object. The audit type is 1 for a
                    // creation and 2 for an update.
                    command.Parameters.Add(new SqlParameter() { ParameterName = "@ID_CurrentObject", Value = int.Parse(oldDictionary["ID"].ToString()) });
                    command.Parameters.Add(new SqlParameter() { ParameterName = "@ID_AuditType", Value = isNew ? 1 : 2 });
                    command.Parameters.Add(new SqlParameter() { ParameterName = "@Description", Value = description.ToString() });

                    var Details = new SqlParameter();
                    Details.ParameterName = "@Details";
                    // The DataTable is sent as a table-valued parameter, so all detail rows travel
                    // in this one call.
                    Details.SqlDbType = SqlDbType.Structured;
                    Details.Value = dataTable;
                    command.Parameters.Add(Details);
                    try
                    {
                        // A SqlException is written to the console and swallowed, so the save is
                        // not failed by auditing; other exception types still propagate.
                        command.ExecuteNonQuery();
                    }
                    catch (SqlException ex)
                    {
                        Console.Write(ex.Message);
                    }
                    conn.Close();
                }
            }

            try
            {
                // A full garbage collection is forced after each audit, and any exception from it
                // is ignored.
                System.GC.Collect();
            }
            catch
            {
            }
            // An empty string is returned in every case that reaches the end.
            return "";
        }
    }
}
