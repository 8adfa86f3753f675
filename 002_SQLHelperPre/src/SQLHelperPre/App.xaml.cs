/*
 * Parses the command-line arguments into a Commands object, fills empty settings with defaults,
 * opens a Commander on a SQL Server connection and runs either a download of binary column values
 * to files or an upload of files into that column. The order of calls matters: PrepareCommands
 * fills commands, PrepareAction reads it, builds the connection string and creates commander, then
 * the chosen action runs, and commander is disposed. Errors go through the shared ExceptionWriter.
 * That helper ends the process after it writes each log entry.
 */
using SQLHelperPre.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace SQLHelperPre
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Arguments in their given order with one leading '/' or '-' removed; index 0 is the
        /// action, 1 to 4 are required and 5 to 9 are optional.
        /// </summary>
        List<string> args = new List<string>();
        /// <summary>
        /// Accepted actions, matched case-insensitively against args[0] by their names.
        /// </summary>
        private enum Command
        {
            Download,
            Upload
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            foreach (var item in e.Args)
            {
                // Only one character is stripped, so "--Upload" becomes "-Upload" and does not
                // match an action.
                if (item.StartsWith("/") || item.StartsWith("-"))
                {
                    args.Add(item.Substring(1, item.Length - 1));
                }
                else
                {
                    args.Add(item);
                }
            }

            // The count comes from the raw arguments; logging the error here ends the process
            // through the log helper's shutdown action.
            if (e.Args.Length < 5)
            {
                ExceptionWriter.WriteToTextFile(new Exception("There must be at least 5 commands"));
                return;
            }
            else
            {
                try
                {
                    // PrepareCommands must run first, because PrepareAction reads the table name
                    // and where value it stores and builds the connection from them.
                    PrepareCommands();
                    PrepareAction();
                    if (args[0].ToLower() == Command.Download.ToString().ToLower())
                    {
                        // Passing true writes each downloaded blob to a file whose path starts
                        // with commands.TargetFile.
                        commander.DownloadData(commands, true);
                    }
                    else if (args[0].ToLower() == Command.Upload.ToString().ToLower())
                    {
                        commander.UploadData(commands);
                    }
                    else
                    {
                        Exception value = new Exception("'" + args[0] + "' is not a valid command");
                        ExceptionWriter.WriteToTextFile(value);
                    }

                }
                catch (Exception exception)
                {
                    ExceptionWriter.WriteToTextFile(exception);
                }
                finally
                {
                    // commander stays null when PrepareAction failed before creating it.
                    if (commander != null)
                    {
                        commander.Dispose();
                    }
                }
                
                Current.Shutdown();
            }
        }

        private void PrepareAction()
        {
            try
            {
                string defaultColumnName = "ID";
                string defaultFilePath = @"C:\GalviTec\pdap7\cache";
                string defaultServer = "dbserver.example";
                string defaultDatabase = "pdap7_5_beispiel";
                string defaultUsername = "blobuser";
                string defaultPassword = "<password>";
                // Prefix is the text before the first underscore plus '_': "ABC_DATA" gives "ABC_"
                // and a default where column "ABC_ID"; a name without an underscore gives the
                // whole name plus '_'.
                tablePrefix = commands.TableName.Split('_')[0] + "_";

                if (string.IsNullOrWhiteSpace(commands.WhereColumn))
                {
                    commands.WhereColumn = tablePrefix + defaultColumnName;
                }


                if (string.IsNullOrWhiteSpace(commands.Server))
                {
                    commands.Server = defaultServer;
                }

                if (string.IsNullOrWhiteSpace(commands.DatabaseName))
                {
                    commands.DatabaseName = defaultDatabase;
                }

                if (string.IsNullOrEmpty(commands.UserName))
                {
                    commands.UserName = defaultUsername;
                }

                if (string.IsNullOrEmpty(commands.Password))
                {
                    commands.Password = defaultPassword;
                }

                // Commander opens this connection at once in its constructor.
                commander = new Commander("Server=" + commands.Server + ";Database=" + commands.DatabaseName + ";User Id=" + commands.UserName + ";Password=" + commands.Password + ";");

                if (string.IsNullOrWhiteSpace(commands.TargetFile))
                {
                    commands.TargetFile = defaultFilePath;
                }

                // A path without a trailing backslash or an extension is treated as a folder:
                // "C:\out" becomes "C:\out\", so GetDirectoryName returns "C:\out" and the file
                // name is empty.
                if (!commands.TargetFile.EndsWith(@"\") && !Path.HasExtension(commands.TargetFile))
                {
                    commands.TargetFile = commands.TargetFile + @"\";
                }
                string directoryName = Path.GetDirectoryName(commands.TargetFile);
                string fileName = Path.GetFileNameWithoutExtension(commands.TargetFile);
                string extensionName = Path.GetExtension(commands.TargetFile);
                if (string.IsNullOrWhiteSpace(directoryName))
                {
                    directoryName = Environment.CurrentDirectory;
                }
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                if (string.IsNullOrWhiteSpace(fileName))
                {
                    // With no file name the base becomes table, get column and where column joined
                    // by commas, e.g. "T,BLOB,T_ID,"; Commander appends each row key or where
                    // value to this path.
                    fileName = commands.TableName + "," + commands.GetColumn + "," + commands.WhereColumn + ",";
                }

                commands.TargetFile = Path.Combine(directoryName, fileName + extensionName);
                // "1;2;3" becomes three values, which DownloadData turns into OR conditions and
                // UploadData into one update each.
                if (!commands.WhereValue.Contains(';'))
                {
                    commands.WhereValues = new string[] { commands.WhereValue };
                }
                else
                {
                    commands.WhereValues = commands.WhereValue.Split(';');
                }

                
            }
            catch (Exception exception)
            {
                ExceptionWriter.WriteToTextFile(exception);
            }
        }

        private string tablePrefix;

        private void PrepareCommands()
        {
            try
            {
                commands = new Commands();
                // args[1] may be "table;jointable" and args[3] "wherecolumn;joincolumn"; only the
                // first two parts are used.
                if (args[1].Contains(';'))
                {
                    string[] tmpStrings = args[1].Split(';');
                    commands.TableName = tmpStrings[0];
                    commands.JoinTable = tmpStrings[1];
                }
                else
                {
                    commands.TableName = args[1];
                }
                commands.GetColumn = args[2];
                if (args[3].Contains(';'))
                {
                    string[] tmpStrings = args[3].Split(';');
                    commands.WhereColumn = tmpStrings[0];
                    commands.JoinColumn = tmpStrings[1];
                }
                else
                {
                    commands.WhereColumn = args[3];
                }
                commands.WhereValue = args[4];
                // Positions 5 to 9 are target file, server, database, user and password; a later
                // one can only be given when the earlier ones are present.
                if (args.Count > 5)
                {
                    commands.TargetFile = args[5];
                }
                if (args.Count > 6)
                {
                    commands.Server = args[6];
                }
                if (args.Count > 7)
                {
                    commands.DatabaseName = args[7];
                }
                if (args.Count > 8)
                {
                    commands.UserName = args[8];
                }
                if (args.Count > 9)
                {
                    commands.Password = args[9];
                }
            }
            catch (Exception exception)
            {
                ExceptionWriter.WriteToTextFile(exception);
            }            
        }

        /// <summary>
        /// Compiled out of non-DEBUG builds; shows one line per item in a message box.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        void TestMessage(IEnumerable<string> textData)
        {
            StringBuilder builder = new StringBuilder();
            foreach (var item in textData)
            {
                builder.Append(item + "\n");
            }
            MessageBox.Show(builder.ToString());
        }

        private const string LOGFILENAME = "SQLBlobCommandLog.txt";
        private Commander commander;
        private Commands commands;
        /// <summary>
        /// Set by every Commands constructor, so it holds the most recently created instance.
        /// </summary>
        internal static Commands Commands { get; set; }

        private static ExceptionHelper exceptionWriter;
        /// <summary>
        /// Created on first use with the log in the current directory. Its shutdown action is
        /// replaced by Environment.Exit(0), and shutdownOnException is true, so every logged
        /// exception ends the process.
        /// </summary>
        internal static ExceptionHelper ExceptionWriter
        {
            get
            {
                if (exceptionWriter == null)
                {
                    exceptionWriter = new ExceptionHelper(Environment.CurrentDirectory + "\\" + LOGFILENAME, true);
                    exceptionWriter.ShutdownAction = () =>
                    {
                        Environment.Exit(0);
                    };
                }
                return exceptionWriter;
            }
        }
    }
}
