/*
 * Builds MySQL-style SQL text from DataRow values and formats dates and times as MySQL literals.
 * BuildUpdateQuery and BuildInsertQuery walk the row's columns, choose how to write each value
 * from its runtime type, and hash listed password columns with PasswordHasher. EscapeDataRow can
 * be run first to escape string values in place. ConvertInsertSetToValues and AddOnDuplicateKey
 * rewrite the insert … set form that BuildInsertQuery produces, and GetDataTableDifferences
 * compares two tables by a key column. Most methods return an empty string or null instead of
 * throwing.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlteRel
{
    public static class DataUtils
    {
        private static string logfile = "datautils.log";

        /// <summary>
        /// Formats as yyyy-MM-dd, and a null dt formats to an empty string.
        /// </summary>
        public static string FMySQLDate(DateTime? dt)
        {
            try
            {
                return String.Format("{0:yyyy-MM-dd}", dt);
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; in the other order the backslash
        /// added before a quote would be doubled too. O'Brien becomes O\'Brien, and a\ becomes a\\.
        /// </summary>
        public static string EscapeString(string input)
        {
            // Check if the input is null and return an empty string if so
            if (input == null)
            {
                return String.Empty;
            }

            // Escape backslashes first, then replace single quotes with escaped single quotes
            return input.Replace("\\", "\\\\").Replace("'", "\\'");
        }



        /// <summary>
        /// Trims before escaping. A null text throws inside the try and yields an empty string.
        /// </summary>
        public static string escapeText(string text)
        {
            try
            {
                return MySqlHelper.EscapeString(text.Trim());
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Changes the given row in place and returns the same instance. DBNull values have type
        /// DBNull, not string, so they are left alone.
        /// </summary>
        public static DataRow EscapeDataRow(DataRow input)
        {

            for (int x = 0; x < input.ItemArray.Length; x++)
            {
                // Compares the value's exact runtime type, so only string values are escaped.
                if (input[x].GetType() == typeof(string))
                {
                    input[x] = EscapeString(input[x].ToString());
                }
            }

            return input;
        }

        //type, table, ignorecolumns, where
        public static string BuildUpdateQuery(DataRow input, string tablename, List<string> ignoredcolumns = null, string whereclause = null, List<string> passwordcolumns = null)
        {
            // Produces text such as update `t` set a='x',b=null,c=5 where id=1. String values are
            // put inside single quotes exactly as they stand, and byte arrays are left out.
            try
            {
                if (input.Table.Columns.Count == 0) { return String.Empty; }
                // Records the runtime type name of each value by index, such as System.String or
                // System.DBNull. The branches below test these names, not the column's DataType.
                List<string> columntype = new List<string>();
                string retval = "update `" + tablename + "` set ";

                for (int x = 0; x < input.ItemArray.Length; x++)
                {
                    columntype.Add(input[x].GetType().ToString());
                }

                // y is the column index kept in step with the foreach, so it is increased for
                // ignored columns too.
                int y = 0;
                foreach (DataColumn c in input.Table.Columns)
                {
                    List<string> ignorelist = new List<string>();
                    if (ignoredcolumns != null)
                    {
                        // Matches ignored columns by exact, case-sensitive name.
                        ignorelist = ignoredcolumns.Where(stringToCheck => stringToCheck.Equals(c.ColumnName)).ToList();
                    }

                    if (ignorelist.Count == 0)
                    {

                        // Contains("String") matches the System.String type name.
                        if (columntype[y].Contains("String"))
                        {

                            if (passwordcolumns != null)
                            {
                                if (passwordcolumns.Contains(c.ColumnName))
                                {
                                    string pc = input[y].ToString() ?? String.Empty;
                                    // A password column stores PasswordHasher's hash of the text
                                    // instead of the text itself.
                                    retval = retval + c.ColumnName + "='" + PasswordHasher.HashPassword(pc) + "',";
                                }
                                else
                                {
                                    retval += $"{c.ColumnName}='{input[y]}',";
                                }
                            }
                            else
                            {
                                retval += $"{c.ColumnName}='{input[y]}',";
                            }

                        }
                        else if (columntype[y].Contains("DBNull"))
                        {
                            retval = retval + c.ColumnName + "=null,";
                        }
                        else if (columntype[y].Contains("DateTime"))
                        {
                            // Parses the value back to a DateTime through Utils.ParseDateTime and
                            // writes it as yyyy-MM-dd HH:mm:ss.
                            retval = retval + c.ColumnName + "='" + FMySQLDateTime(Utils.ParseDateTime(input[y])) + "',";
                        }
                        else if (columntype[y].Contains("Byte[]"))
                        {
                            // Binary columns are skipped
                        }
                        else
                        {
                            // Invariant formatting keeps the decimal point a dot in every culture,
                            // so 1.5 is never written as 1,5.
                            retval += FormattableString.Invariant($"{c.ColumnName}={input[y]},");
                        }
                    }
                    y++;
                }

                // Removes the trailing comma. If every column was ignored or skipped, this removes
                // the space after set instead.
                retval = retval.Substring(0, retval.Length - 1);

                // whereclause is appended exactly as given.
                if (whereclause != null)
                {
                    retval = retval + " where " + whereclause;
                }

                return retval;
            }
            catch (Exception ex)
            {
                Utils.LogMsg("BuildUpdateQuery", logfile, ex);
                return String.Empty;
            }
        }

        /// <summary>
        /// Works like BuildUpdateQuery, but puts backticks around column names, has no where
        /// clause, and can be limited with specificcolumns. For example, it produces insert into
        /// `t` set `a`='x',`b`=2.
        /// </summary>
        public static string BuildInsertQuery(DataRow input, string tablename, List<string> ignoredcolumns = null, List<string> passwordcolumns = null, List<string> specificcolumns = null)
        {
            try
            {
                if (input.Table.Columns.Count == 0) { return String.Empty; }
                List<string> columntype = new List<string>();
                string retval = "insert into `" + tablename + "` set ";

                for (int x = 0; x < input.ItemArray.Length; x++)
                {
                    columntype.Add(input[x].GetType().ToString());
                }

                int y = 0;
                foreach (DataColumn c in input.Table.Columns) { 
                    List<string> ignorelist = new List<string>();

                    if (ignoredcolumns != null)
                    {
                        ignorelist = ignoredcolumns.Where(stringToCheck => stringToCheck.Equals(c.ColumnName)).ToList();
                    }

                    if (ignorelist.Count == 0)
                    {
                        // specificcolumns is matched ignoring case, unlike ignoredcolumns and
                        // passwordcolumns. y is still increased here to stay aligned with the
                        // columns.
                        if (specificcolumns != null && !specificcolumns.Contains(c.ColumnName, StringComparer.OrdinalIgnoreCase))
                        {
                            y++;
                            continue;
                        }

                        if (columntype[y].Contains("String"))
                        {
                            if (passwordcolumns != null && passwordcolumns.Contains(c.ColumnName))
                            {
                                string pc = input[y].ToString() ?? String.Empty;
                                retval += $"`{c.ColumnName}`='{PasswordHasher.HashPassword(pc)}',";
                            }
                            else
                            {
                                retval += $"`{c.ColumnName}`='{input[y]}',";
                            }
                        }
                        else if (columntype[y].Contains("DBNull"))
                        {
                            // A null password column gets the hash of DBNull's text, which is an
                            // empty string, rather than null.
                            if (passwordcolumns != null && passwordcolumns.Contains(c.ColumnName))
                            {
                                string pc = input[y].ToString() ?? String.Empty;
                                retval += $"`{c.ColumnName}`='{PasswordHasher.HashPassword(pc)}',";
                            }
                            else
                            {
                                retval = retval + "`" + c.ColumnName + "`=null,";
                            }
                        }
                        else if (columntype[y].Contains("DateTime"))
                        {
                            retval += $"`{c.ColumnName}`='{FMySQLDateTime(Utils.ParseDateTime(input[y]))}',";
                        }
                        else if (columntype[y].Contains("Byte[]"))
                        {
                            // Binary columns are skipped
                        }
                        else
                        {
                            retval += FormattableString.Invariant($"`{c.ColumnName}`={input[y]},");
                        }
                    }
                    y++;
                }

                retval = retval.Substring(0, retval.Length - 1);

                return retval;
            }
            catch (Exception ex)
            {
                Utils.LogMsg("BuildInsertQuery", logfile, ex);
                return String.Empty;
            }
        }

        /// <summary>
        /// Rewrites the set form into a column list and a value list. For example, insert into t
        /// set a='x', b=2 becomes INSERT INTO t (a, b) VALUES ('x', 2);. Backticks and quotes are
        /// kept as they are, and a table name that is not a single word stays in tableName.
        /// </summary>
        public static string ConvertInsertSetToValues(string insertQuery)
        {
            // Check if the query is an insert query with "set"
            if (!insertQuery.Trim().StartsWith("INSERT INTO", StringComparison.OrdinalIgnoreCase) ||
                !insertQuery.Contains("SET", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            // Split at the whole words "INSERT INTO" and the first "SET", in any case, to get the remaining parts
            var parts = new Regex(@"\bINSERT INTO\b|\bSET\b", RegexOptions.IgnoreCase).Split(insertQuery, 3).Where(p => p.Length > 0).ToArray();

            // After empty pieces are dropped, the leading split before INSERT INTO is gone, so
            // parts[0] is the table name and parts[1] is everything after the first SET.
            if (parts.Length < 2)
            {
                return string.Empty; // Invalid format
            }

            var tableName = parts[0].Trim(); // Table name
            var columnValuesPart = parts[1].Trim(); // Columns and values part

            // Split the columns and values
            var columnsAndValues = columnValuesPart.Split(',');

            List<string> columns = new List<string>();
            List<string> values = new List<string>();

            foreach (var pair in columnsAndValues)
            {
                // Any value that contains '=' or ',' breaks the pair split, and the whole
                // conversion then returns an empty string.
                var columnValue = pair.Split('=');
                if (columnValue.Length != 2)
                {
                    return string.Empty; // Invalid format
                }

                columns.Add(columnValue[0].Trim());
                values.Add(columnValue[1].Trim());
            }

            // Construct the converted query
            var columnsPart = string.Join(", ", columns);
            var valuesPart = string.Join(", ", values);

            var convertedQuery = $"INSERT INTO {tableName} ({columnsPart}) VALUES ({valuesPart});";

            return convertedQuery;
        }


        /// <summary>
        /// HH gives the 24-hour clock, and a null dt gives an empty string.
        /// </summary>
        public static string FMySQLTime(DateTime? dt)
        {
            try
            {
                return String.Format("{0:HH:mm}", dt);
            }
            catch
            { return String.Empty; }
        }

        public static string FMySQLDateTime(DateTime? dt)
        {
            try
            {
                if (dt == null)
                {
                    return string.Empty;
                }
                else
                {

                    return String.Format("{0:yyyy-MM-dd HH:mm:ss}", dt);
                }
            }
            catch
            { return String.Empty; }
        }

        /// <summary>
        /// hh is the hours part only, from 0 to 23, so days are dropped: 1.02:03:04 becomes
        /// 02:03:04.
        /// </summary>
        public static string FMySQLTimeFromTimeSpan(TimeSpan dt)
        {
            try
            {
                return dt.ToString(@"hh\:mm\:ss");
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Appends the assignments after the first whole word set as the update list. For example,
        /// insert into t set a=1, b=2 gains ON DUPLICATE KEY UPDATE a=1, b=2. An empty sql returns
        /// an empty string, and a null sql throws inside the try and also gives an empty string.
        /// </summary>
        public static string AddOnDuplicateKey(string sql)
        {
            try
            {
                if (sql.Length > 0)
                {
                    int setindex = Regex.Match(sql, @"\bset\b", RegexOptions.IgnoreCase).Index;
                    // setindex + 3 skips the three letters of set.
                    string retval = sql + " ON DUPLICATE KEY UPDATE " + sql.Substring(setindex + 3).Trim();
                    return retval;   //return insert into table set name = @somevalue, id = @anothervalue ON DUPLICATE KEY UPDATE name = @somevalue, id = @anothervalue;  
                }
            }
            catch
            {
                return String.Empty;
            }
            return String.Empty;
        }

        public static List<DataRow> GetDataTableDifferences(DataTable source, DataTable target, string primarykey)
        {
            // Values are compared with object.Equals, so an int key 1 does not match a long key 1.
            // The target's key list is rebuilt for each source row. A key column missing from
            // either table throws, and the method returns null.
            try
            {
                //the source items that are not already in the target
                List<DataRow> retval =
              source.AsEnumerable()
                       .Where(
                          r => !target.AsEnumerable()
                                 .Select(x => x[primarykey])
                                 .ToList()
                                 .Contains(r[primarykey])).ToList();
                return retval;
            }
            catch
            {
                return null;
            }
        }


    }
}
