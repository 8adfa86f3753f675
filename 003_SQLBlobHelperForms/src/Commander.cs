/*
 * Runs SQL reads and updates of binary column values over a single connection that the constructor
 * opens. DownloadData builds a SELECT of the where column and the get column. It can add a JOIN,
 * and it filters either on non-null values or on an OR chain of parameters from
 * BuildWhereStatement. It collects the rows into a dictionary keyed by the integer where value and
 * can hand them to WriteDataToFile. UploadData goes the other way: it reads one file per where
 * value and writes its bytes into the column. GetByID reads one value as text. The fields
 * currentCommands, currentData, reader and command carry state between these calls, and Dispose
 * releases them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace SQLBlobHelperForms
{
    class Commander
    {
        /// <summary>
        /// Running count of rows read by DownloadData, incremented per row and not reset between
        /// calls.
        /// </summary>
        private int lastNR = 0;
        private SqlConnection connection;
        private SqlDataReader reader;
        private SqlCommand command;
        private Commands currentCommands;
        /// <summary>
        /// Replaced by DownloadData on each call and read by WriteDataToFile, so files are written
        /// only from the latest download.
        /// </summary>
        private Dictionary<int, byte[]> currentData;
        private FileStream fileStream;
        private List<string> columns;

        public Commander(string connectionString)
        {
            this.connection = new SqlConnection(connectionString);
            // The connection is opened at once and is not caught here, so a bad connection string
            // or unreachable server makes the constructor throw.
            this.connection.Open();
        }

        /// <summary>
        /// Retrieve a byte[] (can contain a string or a image) by a given ID. 
        /// </summary>
        /// <param name="commands">The commands holding the table, the where column and the where value.</param>
        /// <param name="columnName">The column whose value should be retrieved.</param>
        /// <returns>String of the bytes[]</returns>
        public string GetByID(Commands commands, string columnName)
        {
            string returnString = null;
            try
            {
                // Replace changes every occurrence: table "Doc_TXT" becomes "Doc_STM" and where
                // column "Doc_TXT_ID" becomes "Doc_ID".
                string request = "SELECT " + columnName + " FROM " + commands.TableName.Replace("_TXT", "_STM") + " WHERE " + commands.WhereColumn.Replace("_TXT","") + " = @WhereValue";
                SqlCommand command = new SqlCommand(request, this.connection);
                command.Parameters.AddWithValue("@WhereValue", commands.WhereValue);
                this.reader = command.ExecuteReader();

                // With several matching rows the last one wins; with none, null is returned.
                while (reader.Read())
                {
                    // A byte[] is read as UTF-8 text; other values as their string form.
                    object value = reader[columnName];
                    returnString = value is byte[] ? Encoding.UTF8.GetString((byte[])value) : value.ToString();
                }
            }
            catch (System.Exception e)
            {
                // Errors are logged, not rethrown, so the caller gets whatever was read before the
                // failure, or null.
                Program.ExceptionWriter.WriteToTextFile(e);
            }
            finally
            {
                if (this.reader != null)
                {
                    this.reader.Close();
                }
            }
            return returnString;
        }

        public void UploadData(Commands commands)
        {
            this.currentCommands = commands;
            try
            {
                string filePath;
                byte[] data;
                // Possibility to retrieve multiple whereValues
                foreach (string value in this.currentCommands.WhereValues)
                {
                    // This overwrites WhereValue on the caller's object, which is also
                    // currentCommands; after the loop it holds the last value.
                    commands.WhereValue = value;
                    // No separator is inserted: TargetFile "C:\cache\T,C,ID," with value "35"
                    // gives "C:\cache\T,C,ID,35", the same naming WriteDataToFile uses, so a
                    // downloaded file can be uploaded back.
                    filePath = this.currentCommands.TargetFile + commands.WhereValue;
                    data = System.IO.File.ReadAllBytes(filePath);
                    //So create the command
                    this.command = new SqlCommand("UPDATE " + commands.TableName + " SET " + commands.GetColumn + "=@NewValue WHERE " + commands.WhereColumn + "=@WhereValue", this.connection);
                    this.command.Parameters.AddWithValue("@WhereValue", commands.WhereValue);
                    SqlParameter imageParam = new SqlParameter("@NewValue", System.Data.SqlDbType.Image);
                    imageParam.Value = data;
                    //Add the argument to be passed in (The image byte array)
                    this.command.Parameters.Add(imageParam);
                    //Execute the command
                    this.command.ExecuteNonQuery();
                }
            }
            catch (System.Exception e)
            {
                // An exception ends the loop, but each UPDATE already executed has run on its own
                // and stays applied.
                Program.ExceptionWriter.WriteToTextFile(e);
            }
        }

        /// <summary>
        /// Retrieve a byte[] (can contain a string or a image) by another column value. 
        /// </summary>
        /// <param name="commands">The commands to use. Their WhereValues hold the values of the entries that should be retrieved, "$GetAll$" as WhereValue retrieves all entries with a value.</param>
        /// <param name="writeToFile">Whether the retrieved data should be written to files.</param>
        /// <returns>The retrieved data by the value of the where column, or null on error</returns>
        public Dictionary<int, byte[]> DownloadData(Commands commands, bool writeToFile = false)
        {
            this.currentData = new Dictionary<int, byte[]>();

            this.currentCommands = commands;
            try
            {
                var joinTable = this.currentCommands.JoinTable;
                var joinColumn = this.currentCommands.JoinColumn;
                var select = "SELECT " + commands.WhereColumn + ", " + commands.GetColumn + " FROM " + commands.TableName;
                string where = null;
                string join = null;
                if (joinTable != null && joinColumn != null)
                {
                    join = " JOIN " + joinTable + " ON " + commands.WhereColumn + "=" + joinColumn;
                }

                // The "$GetAll$" marker is checked on WhereValue, not WhereValues; it selects
                // every row whose get column is non-null and adds no parameters.
                if(commands.WhereValue == "$GetAll$")
                {
                    where = " WHERE " + commands.GetColumn + " IS NOT NULL";
                } else
                {
                    where = this.BuildWhereStatement(this.currentCommands.WhereColumn, this.currentCommands.WhereValues);
                }

                StringBuilder stBuilder = new StringBuilder();
                stBuilder.Append(select);
                if (join != null)
                    stBuilder.Append(join);
                stBuilder.Append(where);
                
                this.command = new SqlCommand(stBuilder.ToString(), this.connection);
                // Parameter names must match those BuildWhereStatement produced: @WhereValue0,
                // @WhereValue1 and so on, in array order.
                if (commands.WhereValue != "$GetAll$")
                {
                    for (int i = 0; i < this.currentCommands.WhereValues.Length; i++)
                    {
                        this.command.Parameters.AddWithValue("@WhereValue" + i, this.currentCommands.WhereValues[i]);
                    }
                }

                this.reader = this.command.ExecuteReader();

                while (this.reader.Read())
                {
                    // Column 0 is the where column and must be an int, and column 1 becomes null
                    // for DBNull or non-binary values. A duplicate key throws, so the catch below
                    // returns null.
                    this.currentData.Add((int)this.reader[0], this.reader[1] as byte[]);
                    lastNR++;
                }
                this.reader.Close();

                // Files are written only when at least one row came back.
                if (this.currentData.Count > 0)
                {
                    if (writeToFile)
                    {
                        this.WriteDataToFile();
                    }
                }

                // Returned even if writing files failed, because WriteDataToFile catches and logs
                // its own errors.
                return this.currentData;
            }
            catch (System.Exception e)
            {
                Program.ExceptionWriter.WriteToTextFile(e);
                // Null on error lets a caller tell a failure apart from an empty dictionary for no
                // matching rows.
                return null;
            }
            finally
            {
                if (this.reader != null)
                {
                    this.reader.Close();
                }
            }
        }
           
        private string BuildWhereStatement(string whereColumn, string[] whereValues, string condition = "OR")
        {
            var sb = new StringBuilder(" WHERE ");
            var lastIndex = whereValues.Length - 1;
            for (int i = 0; i < whereValues.Length; i++)
            {
                sb.Append(whereColumn);
                sb.Append("=");
                sb.Append("@WhereValue" + i);
                if (i != lastIndex)
                    sb.Append(" " + condition + " ");
            }

            return sb.ToString();
        }

        private void WriteDataToFile()
        {
            string path = null;
            try
            {
                foreach (KeyValuePair<int, byte[]> pair in this.currentData)
                {
                    // Null or empty values produce no file.
                    if (pair.Value != null && pair.Value.Length > 0)
                    {
                        // The key is appended directly, e.g. TargetFile "C:\cache\T,C,ID," and key
                        // 35 give "C:\cache\T,C,ID,35"; an existing file is overwritten.
                        path = this.currentCommands.TargetFile + pair.Key.ToString();
                        File.WriteAllBytes(path, pair.Value);
                    }
                }
            }
            catch (System.Exception e)
            {
                // The first failed write stops the remaining files; the ones already written stay.
                Program.ExceptionWriter.WriteToTextFile(e);
            }
        }

        /// <summary>
        /// Each field is set to null after release, so calling Dispose again does nothing; other
        /// methods cannot be used afterwards because the connection is gone.
        /// </summary>
        public void Dispose()
        {

            if (this.fileStream != null)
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
