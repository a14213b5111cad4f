// Stand-in for DevExpress DataAccess (DevExpress.DataAccess.Sql, DevExpress.DataAccess.ConnectionParameters):
// a report's SqlDataSource with its queries, kept in the report layout XML, and the connection parameters src/ builds.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DataAccess.ConnectionParameters
{
    public enum MsSqlAuthorizationType { SqlServer }

    public class DataConnectionParametersBase { }

    public class MsSqlConnectionParameters : DataConnectionParametersBase
    {
        public string ServerName, DatabaseName, UserName, Password;
        /// <summary>
        /// The authorization type is ignored here; DevExpress keeps it in the AuthorizationType
        /// property.
        /// </summary>
        public MsSqlConnectionParameters(string serverName, string databaseName, string userName, string password, MsSqlAuthorizationType authorizationType)
        {
            ServerName = serverName; DatabaseName = databaseName; UserName = userName; Password = password;
        }
    }

    public class OlapConnectionParameters : DataConnectionParametersBase
    {
        public string ConnectionString { get; set; }
        public OlapConnectionParameters(string connectionString) { ConnectionString = connectionString; }
    }
}

namespace DevExpress.DataAccess.Sql
{
    public class SqlDataConnection { public string ConnectionString { get; set; } }

    public abstract class SqlQuery
    {
        public string Name { get; set; }
        public List<QueryParameter> Parameters { get; } = new List<QueryParameter>();
    }

    public class CustomSqlQuery : SqlQuery
    {
        public string Sql { get; set; }
        public CustomSqlQuery(string name, string sql) { Name = name; Sql = sql; }
    }

    public class QueryParameter
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        public object Value { get; set; }
    }

    public class StoredProcQuery : SqlQuery
    {
        public string StoredProcName { get; set; }
    }

    // A query over one table's columns (the stand-in keeps no database schema).
    public class SelectQuery : SqlQuery
    {
        public string Table { get; set; }
        public List<string> Columns { get; } = new List<string>();
        /// <summary>
        /// The dbSchema argument is ignored, and table and column names go into the text exactly as
        /// stored. DevExpress builds the statement with the schema it is given.
        /// </summary>
        public string GetSql(object dbSchema) => "SELECT " + (Columns.Count == 0 ? "*" : string.Join(", ", Columns)) + " FROM " + Table;
    }

    public class SqlDataSource
    {
        public SqlDataConnection Connection { get; } = new SqlDataConnection();
        public List<SqlQuery> Queries { get; } = new List<SqlQuery>();
        public object DBSchema { get; set; }

        public SqlDataSource() { }
        public SqlDataSource(MsSqlConnectionParameters p)
        {
            Connection.ConnectionString = new SqlConnectionStringBuilder { DataSource = p.ServerName, InitialCatalog = p.DatabaseName, UserID = p.UserName, Password = p.Password }.ConnectionString;
        }

        // The stand-in reads result columns when the query runs, so there is no schema to rebuild.
        public void RebuildResultSchema() { }

        internal XElement ToXml() => new XElement("SqlDataSource", Queries.Select(q => new XElement("Query",
            new XAttribute("Type", q.GetType().Name), new XAttribute("Name", q.Name ?? ""),
            q is CustomSqlQuery c ? new XElement("Sql", c.Sql) : null,
            q is SelectQuery s ? new object[] { new XAttribute("Table", s.Table ?? ""), new XAttribute("Columns", string.Join(",", s.Columns)) } : null,
            q is StoredProcQuery p ? new object[] { new XAttribute("StoredProcName", p.StoredProcName ?? ""),
                p.Parameters.Select(a => new XElement("Parameter", new XAttribute("Name", a.Name ?? ""),
                    new XAttribute("Type", (a.Type ?? a.Value?.GetType() ?? typeof(string)).FullName),
                    a.Value == null ? null : new XAttribute("Value", Convert.ToString(a.Value, CultureInfo.InvariantCulture)))) } : null)));

        internal static SqlDataSource FromXml(XElement x)
        {
            var ds = new SqlDataSource();
            foreach (var q in x.Elements("Query"))
            {
                string name = (string)q.Attribute("Name");
                switch ((string)q.Attribute("Type"))
                {
                    case "CustomSqlQuery": ds.Queries.Add(new CustomSqlQuery(name, (string)q.Element("Sql"))); break;
                    case "SelectQuery":
                        var s = new SelectQuery { Name = name, Table = (string)q.Attribute("Table") };
                        s.Columns.AddRange(((string)q.Attribute("Columns") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                        ds.Queries.Add(s);
                        break;
                    case "StoredProcQuery":
                        var p = new StoredProcQuery { Name = name, StoredProcName = (string)q.Attribute("StoredProcName") };
                        foreach (var a in q.Elements("Parameter"))
                        {
                            var t = Type.GetType((string)a.Attribute("Type") ?? "System.String");
                            p.Parameters.Add(new QueryParameter { Name = (string)a.Attribute("Name"), Type = t,
                                Value = a.Attribute("Value") == null ? null : Convert.ChangeType(a.Attribute("Value").Value, t, CultureInfo.InvariantCulture) });
                        }
                        ds.Queries.Add(p);
                        break;
                    default: throw new InvalidOperationException("Unknown query type " + (string)q.Attribute("Type"));
                }
            }
            return ds;
        }
    }
}
