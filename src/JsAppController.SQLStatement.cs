/*
 * Fills a SQL template by replacing each field token of the form name^typecode with a value taken
 * from a JSON object, from the signed-in user's session record, or with the literal NULL. For each
 * entry in Fields, the token is split at '^'. Audit fields (creator, last modifier, company) come
 * from Session["CurrentUser"], depending on whether the object's ID is below 1. Other fields are
 * formatted by the SQL type that getDBType returns for the code: text is bound through Parameters,
 * while dates, bits, ints and decimals are written straight into the SQL text. Any exception
 * inside the loop is rethrown with the field name, type and value in its message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Security.AccessControl;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Mvc;
using JSLibrary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {

        // Text values are added to Parameters; the returned SQL names them.
        private string GetSQLStatement(string SQL, List<string> Fields, dynamic DynamicObject, List<SqlParameter> Parameters)
        {
            // The session object must expose ID and ID_Company; it is read only for the audit
            // fields below.
            dynamic CurrentUser = Session["CurrentUser"];
            // CurrentField, CurrentDBType and CurrentData exist so the catch block can say where
            // the failure happened. They are not reset per field, so the reported type or value
            // can belong to an earlier field.
            string CurrentField = null;
            SqlDbType CurrentDBType = SqlDbType.VarChar;
            string CurrentData = null;
            try
            {
                CurrentDBType = SqlDbType.VarChar;
                foreach (var FieldType in Fields)
                {

                    // Example: the entry "@Price^5" gives Field "Price" and DBType 5. The token
                    // replaced in SQL is the whole entry, "@Price^5". An entry without '^' throws
                    // at the index [1] and is reported by the catch.
                    string Field = FieldType.Split('^')[0].Replace("@", "");
                    int DBType = int.Parse(FieldType.Split('^')[1]);
                    CurrentField = Field;
                    // An ID below 1 marks a new record, so the creator, last modifier and company
                    // always come from the current user, whatever the object holds. For an
                    // existing record only ID_LastModifiedBy is forced; ID_CreatedBy and
                    // ID_Company fall through to normal handling.
                    if (DynamicObject.ID < 1)
                    {
                        if (Field == "ID_CreatedBy")
                        {
                            // string.Replace substitutes every occurrence of the token, so a field
                            // used twice in the template gets the same value both times.
                            SQL = SQL.Replace(FieldType, CurrentUser.ID.ToString());
                            continue;
                        }
                        else if (Field == "ID_LastModifiedBy")
                        {
                            SQL = SQL.Replace(FieldType, CurrentUser.ID.ToString());
                            continue;
                        }
                        else if (Field == "ID_Company")
                        {
                            SQL = SQL.Replace(FieldType, CurrentUser.ID_Company.ToString());
                            continue;
                        }
                    }
                    else if (Field == "ID_LastModifiedBy")
                    {
                        SQL = SQL.Replace(FieldType, CurrentUser.ID.ToString());
                        continue;
                    }


                    // A property missing from the JSON becomes NULL; a property present with a
                    // null indexer result is handled at the else branch further down.
                    if (((JObject)DynamicObject).Property(Field) == null)
                    {
                        SQL = SQL.Replace(FieldType, "NULL");
                    }
                    else
                    {
                        if (DynamicObject[Field] != null)
                        {
                            CurrentDBType = getDBType(DBType);
                            switch (CurrentDBType)
                            {
                                case SqlDbType.DateTime:
                                case SqlDbType.Date:
                                case SqlDbType.DateTime2:
                                    if (string.IsNullOrEmpty(DynamicObject[Field].ToString()))
                                    {
                                        SQL = SQL.Replace(FieldType, "NULL");
                                    }
                                    else
                                    {
                                        string CurrentFieldVal = null;
                                        CurrentData = DynamicObject[Field].ToString();
                                        try
                                        {
                                            // First try: a culture-dependent DateTime.Parse,
                                            // written as 24-hour "yyyy-MM-dd HH:mm:ss". The
                                            // fallbacks parse with InvariantCulture using
                                            // single-digit then two-digit month patterns, then
                                            // Convert.ToDateTime; these write a 12-hour clock with
                                            // AM/PM designator. If all of them fail, the outer
                                            // catch reports the field.
                                            CurrentFieldVal = SQL.Replace(FieldType, "'" + DateTime.Parse(DynamicObject[Field].ToString()).ToString("yyyy-MM-dd HH:mm:ss") + "'");
                                        }
                                        catch
                                        {
                                            try
                                            {
                                                var MyProvider = System.Globalization.CultureInfo.InvariantCulture;
                                                CurrentFieldVal = SQL.Replace(FieldType, "'" + DateTime.ParseExact(CurrentData, "M/dd/yyyy hh:mm:ss tt", MyProvider).ToString("yyyy-MM-dd hh:mm:ss tt") + "'");
                                            }
                                            catch
                                            {
                                                try
                                                {
                                                    var MyProvider = System.Globalization.CultureInfo.InvariantCulture;
                                                    CurrentFieldVal = SQL.Replace(FieldType, "'" + DateTime.ParseExact(CurrentData, "MM/dd/yyyy hh:mm:ss tt", MyProvider).ToString("yyyy-MM-dd hh:mm:ss tt") + "'");
                                                }
                                                catch
                                                {
                                                    CurrentFieldVal = SQL.Replace(FieldType, "'" + Convert.ToDateTime(CurrentData).ToString("yyyy-MM-dd hh:mm:ss tt") + "'");
                                                }
                                            }
                                        }

                                        // CurrentFieldVal holds the whole rewritten SQL, not just
                                        // the date literal.
                                        SQL = CurrentFieldVal;
                                    }
                                    break;
                                case SqlDbType.VarChar:
                                    CurrentData = DynamicObject[Field].ToString();
                                    if (string.IsNullOrEmpty(CurrentData))
                                    {
                                        SQL = SQL.Replace(FieldType, "NULL");
                                    }
                                    else
                                    {
                                        // The parameter takes the field name prefixed with '@',
                                        // matching the placeholder written into the SQL; empty
                                        // text never gets a parameter.
                                        SQL = SQL.Replace(FieldType, "@" + Field);
                                        Parameters.Add(new SqlParameter("@" + Field, CurrentData));
                                    }
                                    break;
                                case SqlDbType.Bit:
                                    // The value must convert to bool; anything else throws and is
                                    // reported with the field name.
                                    SQL = SQL.Replace(FieldType, (bool)DynamicObject[Field] ? "1" : "0");
                                    break;
                                case SqlDbType.Int:
                                    CurrentData = DynamicObject[Field].ToString();
                                    // Blank text is mapped to -1 so int.Parse succeeds, while
                                    // non-numeric text throws.
                                    int intValue = int.Parse(CurrentData.Trim().Length == 0 ? "-1" : CurrentData);
                                    // Any name containing "ID_" is treated as a reference: values
                                    // of 0 or below, including blank, become NULL. For example,
                                    // "0" gives NULL and "12" gives 12. Other ints write the raw
                                    // text and become NULL only when blank.
                                    if (Field.Contains("ID_"))
                                    {
                                        if (intValue > 0)
                                        {
                                            SQL = SQL.Replace(FieldType, DynamicObject[Field].ToString());
                                        }
                                        else
                                        {
                                            SQL = SQL.Replace(FieldType, "NULL");
                                        }
                                    }
                                    else
                                    {
                                        if (CurrentData.Trim().Length == 0)
                                        {
                                            SQL = SQL.Replace(FieldType, "NULL");
                                        }
                                        else
                                        {
                                            SQL = SQL.Replace(FieldType, DynamicObject[Field].ToString());
                                        }
                                    }
                                    break;
                                case SqlDbType.Decimal:
                                    CurrentData = DynamicObject[Field].ToString();
                                    // Blank and "NaN" values are overwritten with 0 in the
                                    // caller's JSON object itself, so the object is changed as a
                                    // side effect.
                                    if (CurrentData.Trim().Length == 0)
                                    {
                                        DynamicObject[Field] = 0d;
                                    }

                                    if ((DynamicObject[Field]).ToString() == "NaN")
                                    {
                                        DynamicObject[Field] = 0d;
                                    }

                                    // The parse works only as a check: non-numeric text throws a
                                    // FormatException, which the catch turns into a message naming
                                    // the field.
                                    decimal.Parse(DynamicObject[Field].ToString());
                                    // Commas are stripped from the written text, so a value such
                                    // as 1,250.5 is inserted as 1250.5.
                                    SQL = SQL.Replace(FieldType, DynamicObject[Field].ToString().Replace(",", ""));
                                    break;
                                // Any other type leaves the token in the SQL unchanged.
                                default:
                                    break;
                            }
                        }
                        else
                        {
                            // The property exists but its value is null, so NULL is written.
                            SQL = SQL.Replace(FieldType, "NULL");
                        }
                    }
                }
                return SQL;
            }
            catch (Exception EX)
            {
                // Only the caught exception's message is carried over. Example: "CurrentField :
                // Price(Decimal) VALUE:(abc)--> " followed by that message.
                throw new Exception("CurrentField : " + CurrentField + "(" + CurrentDBType.ToString() + ") VALUE:(" + CurrentData + ")--> " + EX.Message);
            }
        }
    }
}
