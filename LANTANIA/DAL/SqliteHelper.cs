/*
 * Maps entity classes onto tables in one SQLite file by reflection. The table name comes from the
 * class name, columns from the class's declared public properties, and filter and update columns
 * from ColumnName enum values. Every call opens its own connection through Open, which runs SCHEMA
 * once per process, so no transaction spans two calls. Values always travel as @p0, @p1 …
 * parameters, numbered from one shared list when SET and WHERE parts are combined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using LANTANIA.ERL;
using LANTANIA.ERL.Common;
using Microsoft.Data.Sqlite;

namespace LANTANIA.DAL
{
    /// <summary>
    /// 程序的 SQLite 数据文件（在程序旁边），首次使用时建表。值一律作为参数传入。
    /// </summary>
    public static class SqliteHelper
    {
        /// <summary>
        /// Placed beside the program's base directory, not in the working directory.
        /// </summary>
        public static readonly string DbFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DynamicSite2Html.db");

        /// <summary>
        /// Every statement is conditional, so running it on an existing file keeps the data. The
        /// INSERT gives Global_Option exactly one row when the table is empty.
        /// </summary>
        private const string SCHEMA =
            "CREATE TABLE IF NOT EXISTS Global_Option (UserPassword TEXT NOT NULL DEFAULT '', LocalWorkPath TEXT NOT NULL DEFAULT '', RegCode TEXT NOT NULL DEFAULT '');" +
            "INSERT INTO Global_Option (UserPassword) SELECT '' WHERE NOT EXISTS (SELECT 1 FROM Global_Option);" +
            "CREATE TABLE IF NOT EXISTS Site_SiteInfo (Id INTEGER PRIMARY KEY AUTOINCREMENT, SiteName TEXT NOT NULL DEFAULT '', HomePage TEXT NOT NULL DEFAULT ''," +
            " AdminPage TEXT NOT NULL DEFAULT '', Authority TEXT NOT NULL UNIQUE, LocalWorkPath TEXT NOT NULL DEFAULT '', LocalHtmlPath TEXT NOT NULL DEFAULT ''," +
            " FtpAddress TEXT NOT NULL DEFAULT '', FtpUsername TEXT NOT NULL DEFAULT '', FtpPassword TEXT NOT NULL DEFAULT '', RemoteSitePathAsLocal TEXT NOT NULL DEFAULT ''," +
            " PrevStaticHomePage TEXT NOT NULL DEFAULT '', RemoteHtmlPath TEXT NOT NULL DEFAULT '', DbTableName TEXT NOT NULL DEFAULT '');";

        /// <summary>
        /// Process-wide, and set only after SCHEMA ran without throwing, so a failed run is tried
        /// again on the next Open.
        /// </summary>
        private static bool bSchemaReady = false;

        public static SqliteConnection Open()
        {
            // A new connection on every call; the caller owns it and must dispose it.
            SqliteConnection conn = new SqliteConnection("Data Source=" + DbFile);
            conn.Open();
            if (!bSchemaReady)
            {
                using (SqliteCommand cmd = new SqliteCommand(SCHEMA, conn))
                {
                    cmd.ExecuteNonQuery();
                }
                bSchemaReady = true;
            }
            return conn;
        }

        /// <summary>
        /// 执行 SQL，Values 依次为参数 @p0、@p1 …，返回受影响的行数
        /// </summary>
        public static int Execute(string Sql, params object[] Values)
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = CreateCommand(conn, Sql, Values))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when no row comes back.
        /// </summary>
        public static object Scalar(string Sql, params object[] Values)
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = CreateCommand(conn, Sql, Values))
            {
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// 读出每行，每行为 列名 → 值
        /// </summary>
        public static List<Dictionary<string, object>> Query(string Sql, params object[] Values)
        {
            // Values come back in SQLite's storage types, INTEGER as Int64 and TEXT as string,
            // which is why Select converts each one.
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = CreateCommand(conn, Sql, Values))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    Dictionary<string, object> row = new Dictionary<string, object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        private static SqliteCommand CreateCommand(SqliteConnection conn, string Sql, object[] Values)
        {
            SqliteCommand cmd = new SqliteCommand(Sql, conn);
            for (int i = 0; i < Values.Length; i++)
            {
                // A null value is bound as an empty string, so NOT NULL text columns accept it but
                // no NULL is ever written.
                cmd.Parameters.AddWithValue("@p" + i, Values[i] ?? string.Empty);
            }
            return cmd;
        }

        #region 实体
        /// <summary>
        /// 按条件读出实体，Top 为 0 时不限行数
        /// </summary>
        public static List<T> Select<T>(int Top, int Start, QueryValue Where, Enum OrderBy, bool Desc) where T : BaseTable, new()
        {
            List<object> values = new List<object>();
            // The table is the class name, e.g. Site_SiteInfo.
            string sql = "SELECT * FROM " + typeof(T).Name + WhereClause(Where, values);
            if (OrderBy != null)
            {
                // The enum member's name is used as the column name, so enum members must match
                // column names.
                sql += " ORDER BY " + OrderBy.ToString() + (Desc ? " DESC" : string.Empty);
            }
            if (Top > 0)
            {
                // Start applies only with a positive Top; Top 10 and Start 20 give LIMIT 10 OFFSET
                // 20.
                sql += " LIMIT " + Top.ToString() + " OFFSET " + Start.ToString();
            }

            List<T> list = new List<T>();
            foreach (Dictionary<string, object> row in Query(sql, values.ToArray()))
            {
                T entity = new T();
                foreach (PropertyInfo pi in typeof(T).GetProperties(BaseTable.ENTITY_COLUMN_BINDFLAG))
                {
                    // Each property needs a column of the same name, or the dictionary lookup
                    // throws. ChangeType turns an Int64 Id of 7 into the int 7.
                    pi.SetValue(entity, System.Convert.ChangeType(row[pi.Name], pi.PropertyType), null);
                }
                list.Add(entity);
            }
            return list;
        }

        /// <summary>
        /// 插入实体（Id 列由数据库生成），返回新行的 Id
        /// </summary>
        public static int Insert(BaseTable Entity)
        {
            List<string> columns = new List<string>();
            List<string> names = new List<string>();
            List<object> values = new List<object>();
            foreach (PropertyInfo pi in Entity.GetType().GetProperties(BaseTable.ENTITY_COLUMN_BINDFLAG))
            {
                // Id is left to AUTOINCREMENT.
                if (pi.Name == "Id")
                {
                    continue;
                }
                columns.Add(pi.Name);
                // The parameter index follows values.Count, so names and values stay aligned;
                // Site_SiteInfo gets @p0 to @p12 for its 13 other columns.
                names.Add("@p" + values.Count);
                values.Add(pi.GetValue(Entity, null));
            }
            string sql = "INSERT INTO " + Entity.GetType().Name + " (" + string.Join(", ", columns.ToArray()) + ") VALUES (" +
                string.Join(", ", names.ToArray()) + "); SELECT last_insert_rowid();";
            return System.Convert.ToInt32(Scalar(sql, values.ToArray()));
        }

        public static int Update(string Table, ColValList Values, QueryValue Where)
        {
            List<object> values = new List<object>();
            List<string> sets = new List<string>();
            foreach (ColValPair pair in Values)
            {
                // Two SET pairs and one Where item give @p0 and @p1, then @p2 in the WHERE clause,
                // because WhereClause continues the same list.
                sets.Add(pair.Column.ToString() + " = @p" + values.Count);
                values.Add(pair.Value);
            }
            string sql = "UPDATE " + Table + " SET " + string.Join(", ", sets.ToArray()) + WhereClause(Where, values);
            // Returns the affected row count; a null Where updates every row.
            return Execute(sql, values.ToArray());
        }

        public static int Delete(string Table, QueryValue Where)
        {
            List<object> values = new List<object>();
            // A null or empty Where deletes every row.
            return Execute("DELETE FROM " + Table + WhereClause(Where, values), values.ToArray());
        }

        private static string WhereClause(QueryValue Where, List<object> values)
        {
            if (Where == null || Where.Count == 0)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(" WHERE ");
            for (int i = 0; i < Where.Count; i++)
            {
                // Only equality tests are built, joined by AND.
                sb.Append(i == 0 ? string.Empty : " AND ").Append(Where[i].Column.ToString()).Append(" = @p").Append(values.Count);
                values.Add(Where[i].Value);
            }
            return sb.ToString();
        }
        #endregion
    }
}
