/*
 * Runs the SQL Server reads and writes for App over one connection that the constructor opens.
 * DownloadData selects a key column and a blob column, with an optional join and where values
 * combined with OR as parameters. It collects the rows into a dictionary keyed by int and can
 * write each blob to TargetFile plus the key. UploadData reads TargetFile plus each where value
 * from disk and updates that row's column. The reader, command and current commands are shared
 * fields that each call overwrites, so calls must run one after another, and Dispose releases
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;

namespace SQLHelperPre
{
    class Commander
    {
        public Commander(string connectionString)
        {
            try
            {
                connection = new SqlConnection(connectionString);
                connection.Open();
            }
            catch (Exception exception)
            {
                // Through App's log helper, logging a failed open ends the process.
                App.ExceptionWriter.WriteToTextFile(exception);
            }            
        }

        /// <summary>
        /// Counts rows read by every DownloadData call on this instance and is never reset.
        /// </summary>
        private int lastNR;
        private SqlConnection connection;
        private SqlDataReader reader;
        private SqlCommand command;
        private Commands currentCommands;
        private Dictionary<int, byte[]> currentData;
        private FileStream fileStream;
        private List<string> columns;

        /// <summary>
        /// Loads every column name of the table from INFORMATION_SCHEMA.COLUMNS into the shared
        /// columns list, then returns the first one that is also in filter, or null when none
        /// match; the column argument is put into the SQL text as given.
        /// </summary>
        public string GetTargetColumnFromTable(string tableName, string[] filter, string column = "COLUMN_NAME")
        {
            if (columns == null)
            {
                columns = new List<string>();
            }
            else
            {
                columns.Clear();
            }

            try
            {
                string sqlString = "SELECT " + column + " FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@TableName";
                SqlCommand command = new SqlCommand(sqlString, this.connection);
                command.Parameters.AddWithValue("@TableName", tableName);
                this.reader = command.ExecuteReader();
                while (reader.Read())
                {
                    this.columns.Add(this.reader[column].ToString());
                }
            }
            catch (Exception exception)
            {
                App.ExceptionWriter.WriteToTextFile(exception);
            }
            finally
            {
                if (this.reader != null)
                {
                    this.reader.Close();
                }
            }

            // Order follows the schema query's rows, not filter: with columns [A, B] and filter
            // [B, A] the result is A.
            var result = from x in columns
                         where filter.Contains(x)
                         select x;
            return result.FirstOrDefault();
        }

        public string GetByID(Commands commands, string columnName)
        {
            string result = null;
            try
            {
                // Table "X_TXT" becomes "X_STM" and where column "X_ID_TXT" becomes "X_ID"; only
                // the single WhereValue is used.
                string sqlString = "SELECT " + columnName + " FROM " + commands.TableName.Replace("_TXT", "_STM") + " WHERE " + commands.WhereColumn.Replace("_TXT", "") + " = @WhereValue";

                SqlCommand command = new SqlCommand(sqlString, this.connection);
                command.Parameters.AddWithValue("@WhereValue", commands.WhereValue);
                this.reader = command.ExecuteReader();
                while (this.reader.Read())
                {
                    object value = this.reader[columnName];
                    // With several rows the last one wins; byte arrays are decoded as UTF-8, and
                    // the result stays null when no row matches.
                    result = value is byte[] ? Encoding.UTF8.GetString((byte[])value) : value.ToString();
                }
            }
            catch (Exception exception)
            {
                App.ExceptionWriter.WriteToTextFile(exception);
            }
            finally
            {
                if (this.reader != null)
                {
                    this.reader.Close();
                }
            }
            return result;
        }

        public void UploadData(Commands commands)
        {
            currentCommands = commands;
            try
            {
                // Each value is both the row key and the file-name suffix: TargetFile
                // "C:\out\T,B,T_ID," and value "7" read "C:\out\T,B,T_ID,7".
                foreach (var item in currentCommands.WhereValues)
                {
                    // Overwrites WhereValue on the caller's object, so after the loop it holds the
                    // last value.
                    commands.WhereValue = item;
                    string fileName = currentCommands.TargetFile + commands.WhereValue;
                    byte[] fileData = File.ReadAllBytes(fileName);

                    this.command = new SqlCommand("UPDATE " + commands.TableName + " SET " + commands.GetColumn + "=@NewValue WHERE " + commands.WhereColumn + "=@WhereValue", this.connection);
                    SqlParameter value = new SqlParameter("@NewValue", SqlDbType.Image)
                    {
                        Value = fileData
                    };
                    this.command.Parameters.Add(value);
                    this.command.Parameters.AddWithValue("@WhereValue", commands.WhereValue);
                    // A missing file or a failed update jumps to the catch, so the remaining
                    // values are not processed.
                    this.command.ExecuteNonQuery();
                }
            }
            catch (Exception exception)
            {
                App.ExceptionWriter.WriteToTextFile(exception);
            }
        }

        /// <summary>
        /// Returns key to bytes, or null after a logged failure; the where column is selected first
        /// and must hold int values because reader[0] is cast to int, and a NULL or non-binary
        /// second column is stored as null.
        /// </summary>
        public Dictionary<int, byte[]> DownloadData(Commands commands, bool writeToFile = false)
        {
            currentData = new Dictionary<int, byte[]>();
            currentCommands = commands;
            try
            {
                string joinTable = currentCommands.JoinTable;
                string joinColumn = currentCommands.JoinColumn;
                string sqlString = "SELECT " + commands.WhereColumn + ", " + commands.GetColumn + " FROM " + commands.TableName;
                string whereString = null;
                string joinString = null;
                List<SqlParameter> parameters = new List<SqlParameter>();
                if (joinTable != null && joinColumn != null)
                {
                    // Names are inserted as given, e.g. " JOIN B ON A_ID=B_ID".
                    joinString = " JOIN " + joinTable + " ON " + commands.WhereColumn + "=" + joinColumn;
                }                
                // The value $GetAll$ skips the key filter and selects every row whose get column
                // is not NULL.
                if (commands.WhereValue == "$GetAll$")
                {
                    whereString = " WHERE " + commands.GetColumn + " IS NOT NULL";
                }
                else
                {
                    whereString = BuildWhereStatement(currentCommands.WhereColumn, currentCommands.WhereValues, parameters);
                }

                StringBuilder builder = new StringBuilder();
                builder.Append(sqlString);
                if (joinString != null)
                {
                    builder.Append(joinString);
                }
                builder.Append(whereString);

                this.command = new SqlCommand(builder.ToString(), this.connection);
                this.command.Parameters.AddRange(parameters.ToArray());
                this.reader = this.command.ExecuteReader();
                while (this.reader.Read())
                {
                    // A duplicate key makes Add throw, so the whole call logs and returns null.
                    this.currentData.Add((int)this.reader[0], this.reader[1] as byte[]);
                    this.lastNR++;
                }
                this.reader.Close();
                // Files are written only when at least one row came back.
                if (this.currentData.Count > 0)
                {
                    if (writeToFile)
                    {
                        WriteDataToFile();
                    }
                }
            }
            catch (Exception exception)
            {
                App.ExceptionWriter.WriteToTextFile(exception);
                return null;
            }
            finally
            {
                if (this.reader != null)
                {
                    this.reader.Close();
                }
            }
            return this.currentData;
        }

        private string BuildWhereStatement(string whereColumn, string[] whereValues, List<SqlParameter> parameters, string condition = "OR")
        {
            StringBuilder builder = new StringBuilder(" WHERE ");
            for (int i = 0; i < whereValues.Length; i++)
            {
                string parameterName = "@WhereValue" + i;
                builder.Append(whereColumn);
                builder.Append("=");
                builder.Append(parameterName);
                parameters.Add(new SqlParameter(parameterName, whereValues[i]));
                if (i < whereValues.Length - 1)
                {
                    builder.Append(" " + condition + " ");
                }
            }
            return builder.ToString();
        }

        private void WriteDataToFile()
        {
            string path = null;
            try
            {
                foreach (var item in currentData)
                {
                    // Null or empty blobs are skipped, so no zero-length files appear; an existing
                    // file at the same path is overwritten.
                    if ((item.Value != null) && (item.Value.Length > 0))
                    {
                        path = currentCommands.TargetFile + item.Key.ToString();

                        File.WriteAllBytes(path, item.Value);
                    }
                }
            }
            catch (Exception exception)
            {
                App.ExceptionWriter.WriteToTextFile(exception);
            }
        }

        /// <summary>
        /// Releases each shared resource and sets it to null, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (fileStream != null)
            {
                this.fileStream.Dispose();
                this.fileStream = null;
            }

            if (this.reader != null)
            {
                this.reader.Dispose();
                this.reader = null;                
            }
            
            if (this.connection != null)
            {
                this.connection.Dispose();
                this.connection = null;
            }

            if (this.command != null)
            {
                this.command.Dispose();
                this.command = null;
            }

            if (this.currentData != null)
            {
                this.currentData.Clear();
                this.currentData = null;
            }

            if (this.columns != null)
            {
                this.columns.Clear();
                this.columns = null;
            }
        }
    }
}
