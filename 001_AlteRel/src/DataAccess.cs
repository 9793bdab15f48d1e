/*
 * Runs SQL through Dapper or through plain ADO.NET commands against either MariaDB (via
 * MySqlConnector) or SQLite. Each call picks the connection class from its DBTypes argument and
 * opens its own connection, which a using declaration or a finally block closes before the method
 * returns. Failures are logged to dataaccess.log and turned into null, 0, default or false, so
 * callers must check the result rather than catch exceptions. ExecuteSQLTransactionAsync runs a
 * list of statements in one transaction and writes generated row ids back into the list's items.
 */
using AlteRel.Models;
using Dapper;
using System.Data;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data.Common;
using System;
using Newtonsoft.Json.Linq;

namespace AlteRel
{
    public static class DataAccess
    {
        /// <summary>
        /// Name of the log file that every method here passes to the Utils logging calls.
        /// </summary>
        private static string logfile = "dataaccess.log";

        public static async Task<List<T>> LoadData<T, U>(string sql, U parameters, string connectionString, DBTypes dbtype = DBTypes.MariaDB)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return null;
            }
            try
            {
                using IDbConnection connection = dbtype switch
                {
                    DBTypes.MariaDB => new MySqlConnection(connectionString),
                    DBTypes.SQLite => new SqliteConnection(connectionString),
                    _ => null
                };

                // Taken only when dbtype is neither MariaDB nor SQLite.
                if (connection == null)
                {
                    return null;
                }

                // The connection is still closed here, and Dapper opens it for the query and
                // closes it again afterwards.
                var rows = parameters == null
                ? await connection.QueryAsync<T>(sql)  // No parameters
                : await connection.QueryAsync<T>(sql, parameters); // With parameters

                return rows.ToList();
            }
            catch (Exception ex)
            {
                Utils.LogAndPrintMsg("LoadData", logfile, ex);
                return null;
            }
        }

        /// <summary>
        /// Same null-on-failure rule as the overload above, but for SQL that takes no parameters.
        /// </summary>
        public static async Task<List<T>> LoadData<T>(string sql, string connectionString, DBTypes dbtype = DBTypes.MariaDB)
        {

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return null;
            }
            try
            {
                using IDbConnection connection = dbtype switch
                {
                    DBTypes.MariaDB => new MySqlConnection(connectionString),
                    DBTypes.SQLite => new SqliteConnection(connectionString),
                    _ => null
                };

                if (connection == null)
                {
                    return null;
                }

                var rows = await connection.QueryAsync<T>(sql);

                return rows.ToList();
            }
            catch (Exception ex)
            {
                Utils.LogAndPrintMsg("LoadData", logfile, ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the first column of the first row. Null also signals a blank connection string,
        /// an unknown type or an error, so a null result can't tell those cases apart from a null
        /// value.
        /// </summary>
        public static async Task<object> ExecuteScalarSQL(string sql, string connectionString, DBTypes dbtype = DBTypes.MariaDB)
        {

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return null;
            }
            try
            {
                using IDbConnection connection = dbtype switch
                {
                    DBTypes.MariaDB => new MySqlConnection(connectionString),
                    DBTypes.SQLite => new SqliteConnection(connectionString),
                    _ => null
                };

                if (connection == null)
                {
                    return null;
                }

                return await connection.ExecuteScalarAsync(sql);
            }
            catch (Exception ex)
            {
                Utils.LogAndPrintMsg("ExecuteScalarSQL", logfile, ex);
                return null;
            }
        }

        /// <summary>
        /// Unlike the other methods, dbtype defaults to SQLite here. A blank sql also returns null.
        /// </summary>
        public static async Task<DataTable> FillDataTable(string sql, string connectionString, DBTypes dbtype = DBTypes.SQLite)
        {
            if (string.IsNullOrWhiteSpace(sql) || string.IsNullOrWhiteSpace(connectionString))
            {
                return null;
            }

            try
            {
                using IDbConnection connection = dbtype switch
                {
                    DBTypes.MariaDB => new MySqlConnection(connectionString),
                    DBTypes.SQLite => new SqliteConnection(connectionString),
                    _ => null
                };

                if (connection == null)
                {
                    return null;
                }
                
                
                // The connection is opened explicitly because the command below is created and
                // executed directly, not through Dapper.
                if (connection is SqliteConnection sqliteConn)
                {
                    await sqliteConn.OpenAsync();
                }
                else if (connection is MySqlConnection mysqlConn)
                {
                    await mysqlConn.OpenAsync();
                }

                using var command = connection.CreateCommand();
                command.CommandText = sql;

                // Casts to the provider's own command class to reach its ExecuteReaderAsync.
                if (connection is MySqlConnection)
                {
                    // DataTable.Load builds the columns from the reader's schema and then reads
                    // all the rows.
                    var reader = await ((MySqlCommand)command).ExecuteReaderAsync();
                    return await LoadDataTableFromReader(reader);
                }
                else if (connection is SqliteConnection)
                {
                    var reader = await ((SqliteCommand)command).ExecuteReaderAsync();
                    return await LoadDataTableFromReader(reader);
                }

         
                // The switch above yields only the two connection types handled just above, so no
                // call reaches this return.
                return null;
            }
            catch (Exception ex)
            {
                Utils.LogAndPrintMsg("FillDataTable", logfile, ex);
                return null;
            }
        }

        /// <summary>
        /// DataTable.Load reads the rows synchronously, and awaiting Task.CompletedTask only
        /// satisfies the async signature.
        /// </summary>
        private static async Task<DataTable> LoadDataTableFromReader(DbDataReader reader)
        {
            var dt = new DataTable();
            dt.Load(reader);
            await Task.CompletedTask;
            return dt;
        }

        /// <summary>
        /// Returns the affected row count. It returns 0 for a blank connection string, an unknown
        /// dbtype or any error, so 0 looks the same as a statement that changed no rows.
        /// </summary>
        public static async Task<int> ExecuteSQL(string sql, string connectionString, object parameters = null, DBTypes dbtype = DBTypes.MariaDB)
        {

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return 0;
            }

            // Not a using declaration, so the finally block below closes the connection instead.
            IDbConnection connection = dbtype switch
            {
                DBTypes.MariaDB => new MySqlConnection(connectionString),
                DBTypes.SQLite => new SqliteConnection(connectionString),
                _ => null
            };

            if (connection == null)
            {
                return 0;
            }
            try
            {
                if (connection is SqliteConnection sqliteConn)
                {
                    await sqliteConn.OpenAsync();
                }
                else if (connection is MySqlConnection mysqlConn)
                {
                    await mysqlConn.OpenAsync();
                }
                
                // Dapper leaves an already open connection open, which is why the finally block
                // has to close it.
                return await connection.ExecuteAsync(sql, parameters);
            }
            catch (Exception ex)
            {
                Utils.LogAndPrintMsg("ExecuteSQL", logfile, ex);
                return 0;
            }
            finally
            {
                // Runs after both the success path and the logged failure path.
                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns false for an empty list, for an unsupported dbType, or when opening the
        /// connection, any statement or the commit fails. It returns true only after every
        /// statement has run and the commit has succeeded. Items with a non-null uidparam are
        /// changed in place, because LastInsertedId is set on them.
        /// </summary>
        public async static Task<bool> ExecuteSQLTransactionAsync(List<SqlTransactionParams> transactionParams, string connectionString, DBTypes dbType = DBTypes.MariaDB, bool debug = false)
        {
            if (transactionParams.Count < 1)
            {
                return false;
            }

            // An unsupported dbType throws inside the switch, and the outer catch logs it and
            // returns false.
            try
            {
                using IDbConnection connection = dbType switch
                {
                    DBTypes.MariaDB => new MySqlConnection(connectionString),
                    DBTypes.SQLite => new SqliteConnection(connectionString),
                    _ => throw new NotSupportedException($"The database type {dbType} is not supported.")
                };

                if (connection is SqliteConnection sqliteConn)
                {
                    await sqliteConn.OpenAsync();
                }
                else if (connection is MySqlConnection mysqlConn)
                {
                    await mysqlConn.OpenAsync();
                }
   
                IDbTransaction transaction;

                if (dbType == DBTypes.MariaDB)
                {
                    transaction = await ((MySqlConnection)connection).BeginTransactionAsync();
                }
                else if (dbType == DBTypes.SQLite)
                {
                    transaction = await ((SqliteConnection)connection).BeginTransactionAsync();
                }
                else
                {
                    return false;
                }

                try
                {
                    
                    // Statements run in list order on one connection and one transaction, so a
                    // later statement sees rows that an earlier one inserted.
                    foreach (var sql in transactionParams)
                    {
                        using var command = connection.CreateCommand();
                        // Enlists the command in the transaction so that its changes commit or
                        // roll back together with the others.
                        command.Transaction = transaction;

                        // blobs maps parameter names to byte arrays. They are bound as real
                        // parameters, so sql.query must refer to them by those names.
                        if (sql.blobs != null)
                        {
                            foreach (KeyValuePair<string, byte[]> b in sql.blobs)
                            {
                                var param = command.CreateParameter();
                                param.ParameterName = b.Key;
                                param.Value = b.Value;
                                command.Parameters.Add(param);
                            }
                        }

                        command.CommandText = sql.query;

                        if (debug)
                        {
                            Utils.LogMsg("sql -> " + sql.query, "sqltransactiondebug.log");
                        }

                        if (dbType == DBTypes.MariaDB)
                        {
                            await ((MySqlCommand)command).ExecuteNonQueryAsync();
                            
                            // Only statements with a uidparam capture an id, taken from the
                            // auto-increment value of this command's own insert.
                            if(sql.uidparam != null)
                            {
                                sql.LastInsertedId = ((MySqlCommand)command).LastInsertedId;
                            }
                            
                        }
                        else if (dbType == DBTypes.SQLite)
                        {
                            await ((SqliteCommand)command).ExecuteNonQueryAsync();

                            if (sql.uidparam != null)
                            {
                                // Runs on the same connection and transaction straight after the
                                // insert, because LAST_INSERT_ROWID() reports the most recent
                                // insert on the connection.
                                var lastInsertId = await ((SqliteConnection)connection).ExecuteScalarAsync<long>("SELECT LAST_INSERT_ROWID()", transaction: transaction);
                                sql.LastInsertedId = lastInsertId;
                            }
                        }
                    }

                    // Reached only when every statement succeeded; an exception in the loop skips
                    // the commit.
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // A rollback is tried so that none of the list's statements persist. If the
                    // rollback itself fails, that error is logged too, and the method still
                    // returns false.
                    Utils.LogMsg("SQL Transaction", logfile, ex);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception e)
                    {
                        Utils.LogMsg("Error attempting to rollback transaction: " + e.Message, logfile);
                    }
                    return false;
                }
                finally
                {
                    // Closes the connection on both the commit path and the failure path, before
                    // the using declaration disposes it.
                    if (connection.State != ConnectionState.Closed)
                    {
                        connection.Close();
                    }
                }
                return true;
                
            }
            catch (Exception ex)
            {
                // Catches failures that happen before the statement loop, such as opening the
                // connection, beginning the transaction or an unsupported type.
                Utils.LogMsg("Error with SQL transaction execution", logfile, ex);
                return false;
            }
        }

        /// <summary>
        /// Dapper's QuerySingleOrDefaultAsync gives default for no rows and throws for more than
        /// one row. The throw is caught here, so default stands for no row, several rows, or any
        /// error.
        /// </summary>
        public static async Task<T> QuerySingleAsync<T>(string sql, object parameters, string connectionString, DBTypes dbtype = DBTypes.MariaDB)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return default;
            }

            try
            {
                using IDbConnection connection = dbtype switch
                {
                    DBTypes.MariaDB => new MySqlConnection(connectionString),
                    DBTypes.SQLite => new SqliteConnection(connectionString),
                    _ => null
                };

                if (connection == null)
                {
                    return default;
                }

                if (connection is SqliteConnection sqliteConn)
                {
                    await sqliteConn.OpenAsync();
                }
                else if (connection is MySqlConnection mysqlConn)
                {
                    await mysqlConn.OpenAsync();
                }

                return await connection.QuerySingleOrDefaultAsync<T>(sql, parameters);
            }
            catch(Exception ex)
            {
                Utils.LogAndPrintMsg("QuerySingleAsync", logfile, ex);
                return default;
            }
        }
    }
}
