using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Text;

namespace SQLBlobHelperForms
{
    static class Program
    {
        #region Fields
        private static Commander commander = null;
        private static Commands commands = null;
        /// <summary>
        /// Written to the working directory, not the program directory.
        /// </summary>
        private static readonly string LOGFILENAME = "SQLBlobCommandLog.txt";
        private static ExceptionHelper exceptionWriter;
        private static List<string> args = new List<string>();
        private static string tablePrefix = null;

        /// <summary>
        /// ENUMs
        /// </summary>
        private enum Command
        { 
        Download,
        Upload
        }
        #endregion

        #region Properties
        /// <summary>
        /// The ExceptionWriter that this program uses.
        /// </summary>
        internal static ExceptionHelper ExceptionWriter
        {
            get
            {
                // The writer is created lazily, so the log directory is only checked once the
                // first error occurs.
                if (exceptionWriter == null)
                {
                    exceptionWriter = new ExceptionHelper(Environment.CurrentDirectory + "\\" + LOGFILENAME, true);
                }
                return exceptionWriter;
            }
        }
        #endregion

        #region Methods

        private static void PrepareAction()
        {
            try
            {
                var WhereColumnStandard = "ID";

                var ServerStandard = "dbserver.example";
                var DBNameStandard = "welnodor7_5_beispiel";
                var UserStandard = "bloguser";
                var PassStandard = "<password>";
                var TargetFileStandard = "C:\\GalviTec\\welnodor7\\cache";


                // The prefix is the table name up to the first '_'. For example, "Beispiel_TXT"
                // gives "Beispiel_", and the default where column becomes "Beispiel_ID".
                tablePrefix = commands.TableName.Split('_')[0] + "_";

                if (String.IsNullOrEmpty(commands.WhereColumn))
                    commands.WhereColumn = tablePrefix + WhereColumnStandard;

                if (String.IsNullOrEmpty(commands.Server))
                    commands.Server = ServerStandard;

                if (String.IsNullOrEmpty(commands.DatabaseName))
                    commands.DatabaseName = DBNameStandard;

                if (String.IsNullOrEmpty(commands.UserName))
                    commands.UserName = UserStandard;

                if (String.IsNullOrEmpty(commands.Password))
                    commands.Password = PassStandard;

                 // The connection is opened here, before the target path is checked, so a
                 // connection failure skips all the path setup below.
                 commander = new Commander("Server=" + commands.Server + ";Database=" + commands.DatabaseName + ";User Id=" + commands.UserName + ";Password=" + commands.Password + ";");
            
                if (String.IsNullOrEmpty(commands.TargetFile))
                    commands.TargetFile = TargetFileStandard;

                // A trailing backslash is added to a TargetFile without an extension, so that
                // GetDirectoryName treats it as a directory and the file name is empty. A TargetFile
                // with an extension keeps its file name.
                if (!commands.TargetFile.EndsWith("\\") && !Path.HasExtension(commands.TargetFile))
                    commands.TargetFile += "\\";

                var directory = Path.GetDirectoryName(commands.TargetFile);
                var fileName = Path.GetFileNameWithoutExtension(commands.TargetFile);
                var extension = Path.GetExtension(commands.TargetFile);

                if (String.IsNullOrEmpty(directory))
                    directory = Environment.CurrentDirectory;

                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                // With no file name, the base name becomes "table,column,wherecolumn,", and ids
                // are later appended right after the last comma.
                if (String.IsNullOrEmpty(fileName))
                {
                    fileName = string.Concat(commands.TableName + ",", commands.GetColumn + ",", commands.WhereColumn + ",");
                }

                commands.TargetFile = Path.Combine(directory, fileName + extension);

                // This split must come after the defaults above. A missing WhereValue throws here,
                // and WhereValues then stays null.
                if (!commands.WhereValue.Contains(";"))
                {
                    commands.WhereValues = new[] {commands.WhereValue};
                }
                else
                {
                    commands.WhereValues = commands.WhereValue.Split(';');
                }
            }
            catch (Exception e)
            {
              ExceptionWriter.WriteToTextFile(e);
            }
        }

        /// <summary>
        /// This function allows for multiple tables being passed in as one argument. Just seperate them with a semicolon.
        /// Unfortunately only one WhereColumn is allowed at the moment.
        /// Also no multiple tables can be called. The second table here is just for joining and has no other function at the moment.
        /// </summary>
        private static void PrepareCommands()
        {
            try
            {
                commands = new Commands();

                String[] splitString;

                // Only the first two parts of "table;join" are used. The same applies to
                // "wherecolumn;joincolumn" below.
                if (args[1].Contains(";"))
                {
                    splitString = args[1].Split(';');
                    commands.TableName = splitString[0];
                    commands.JoinTable = splitString[1];
                }
                else
                {
                    commands.TableName = args[1];
                }
                commands.GetColumn = args[2];

                if (args[3].Contains(";"))
                {
                    splitString = args[3].Split(';');
                    commands.WhereColumn = splitString[0];
                    commands.JoinColumn = splitString[1];
                }
                else
                {
                    commands.WhereColumn = args[3];
                }
                commands.WhereValue = args[4];

                // The optional positions are fixed, so a server can only be given if a target file
                // is given too.
                if (args.Count > 5)
                    commands.TargetFile = args[5];

                if (args.Count > 6)
                    commands.Server = args[6];

                if (args.Count > 7)
                    commands.DatabaseName = args[7];

                if (args.Count > 8)
                    commands.UserName = args[8];

                if (args.Count > 9)
                    commands.Password = args[9];

            }
            catch (Exception e)
            {
                ExceptionWriter.WriteToTextFile(e);
            }

        }

        [Conditional("DEBUG")]
        private static void TestMessage(IEnumerable<String> textData)
        {
            StringBuilder builder = new StringBuilder();
            foreach (String text in textData)
            {
                builder.Append(text + "\n");
            }
            MessageBox.Show(builder.ToString());
        }

        #endregion

        /// <summary>
        ///HOW TO USE: 
        ///Download images: <program.exe> download [(required) tableNameImage] [(required) tableNameImage.CategoryName] [(required) tableNameOverall.CategoryID] [(required) 35] [(optional) C:\\GalviTec\\welnodor7\\cache] [(optional) myServer] [(optional) myDataBase] [(optional) myUsername] [(optional) myPassword]
        ///Download Text: <program.exe> download [(required) Beispiel_TXT] [(required) Beispiel_TXT.Content] [(required) Beispiel_TXT.Titel_TXT;Titel_TXT.ID] [(required) ISC] [(optional) .\Documents\Attachments\sel-ling] [(optional) myServer] [(optional) myDataBase] [(optional) myUsername] [(optional) myPassword]
        ///Download ALL: <program.exe> download [(required) tableName] [(required) Tableame.CategoryName] [(optional) tablename.CategoryID] [(required) $GetAll$] [(optional) C:\\GalviTec\\welnodor7\\cache] [(optional) myServer] [(optional) myDataBase] [(optional) myUsername] [(optional) myPassword]
        ///Download UPDATE: <program.exe> upload [(required) tableName] [(required) tableName.CategoryName] [(required) TableName.CategoryID] [(required) 35] [(optional) C:\\GalviTec\\welnodor7\\cache] [(optional) myServer] [(optional) myDataBase] [(optional) myUsername] [(optional) myPassword]
        /// </summary>
        /// <param name="commandArgs"></param>
        [STAThread]
        static void Main(string[] commandArgs)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            foreach (String arg in commandArgs)
            {
                // Each argument loses one leading "/" or "-", so "-download" and "download" are
                // treated the same.
                if (arg.StartsWith("/") || arg.StartsWith("-"))
                    args.Add(arg.Substring(1, arg.Length - 1));
                else
                    args.Add(arg);
            }
            try
            {
                PrepareCommands();
                PrepareAction();

                // The command word is compared without regard to case against the enum names
                // "Download" and "Upload".
                if (args[0].ToLower() == Command.Download.ToString().ToLower())
                    commander.DownloadData(commands, true);
                else if (args[0].ToLower() == Command.Upload.ToString().ToLower())
                    commander.UploadData(commands);
                else
                {
                    Exception exception = new Exception("'" + args[0] + "' is not a valid command");
                    Program.ExceptionWriter.WriteToTextFile(exception);
                }
            }
            catch (System.Exception ex)
            {
                Program.ExceptionWriter.WriteToTextFile(ex);
            }
            finally
            {
                // The commander is null when PrepareAction failed before or during the connection.
                if (commander != null)
                    commander.Dispose();
            }

            Application.Exit();
        }
    }
}
