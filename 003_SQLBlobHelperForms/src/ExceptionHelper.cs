/*
 * Appends one-line exception records to a log file and shows a message box when the log directory
 * or file cannot be written. The constructor creates the directory of the log path.
 * WriteToTextFile formats a record with a timestamp, the exception type and message, and, when the
 * exception's stack trace has a frame, the module, class, method and line. It appends the record
 * and returns whether the write worked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SQLBlobHelperForms
{
    public class ExceptionHelper
    {
        private string filePath;
        private bool shutdownOnException;
        public string FilePath { get { return filePath; } set { this.filePath = value; } }

        public bool ShutdownOnException { get { return shutdownOnException; } set { this.shutdownOnException = value; } }

        public ExceptionHelper(string filePath, bool shutdownOnException = true)
        {
            // For a bare file name this is empty, and creating "" throws, which leads to the
            // message box below.
            string directory = Path.GetDirectoryName(filePath);
            this.shutdownOnException = shutdownOnException;

            try
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            catch (Exception)
            {
                // A failure does not stop construction; filePath is still stored, so later writes
                // try anyway and report their own errors.
                MessageBox.Show("Could not create the directory for the logfile. Path to logfile: " + filePath + "\nPlease make sure that write access is granted.");
            }

            this.filePath = filePath;
        }

        public bool WriteToTextFile(Exception value)
        {
            // A null exception is thrown back to the caller instead of being logged.
            if (value == null)
                throw new Exception("Value cannot be null!");

            StackTrace trace = new StackTrace(value, true);
            // The first frame of the exception's stack trace is used, which is the method where it
            // was thrown. Line numbers are 0 when no symbol file is present.
            StackFrame frame = trace.GetFrame(0);
            StringBuilder builder = new StringBuilder();
            string message = null;
            // The frame is null for an exception that was created but never thrown, such as the
            // invalid-command one in Program; that case gets the shorter "Type: message" form.
            if (frame != null)
            {
                builder.Append(DateTime.Now.ToString() + " - ");
                builder.Append(value.GetType().Name);
                builder.Append(" in " + frame.GetMethod().Module.Name);
                builder.Append(" in class: " + frame.GetMethod().ReflectedType.Name);
                builder.Append(" in method: " + frame.GetMethod());
                builder.Append(" at line: " + frame.GetFileLineNumber() + " --- ");
                builder.Append(value.Message + "\r\n");
                message = builder.ToString();
            }
            else
            {
                builder.Append(DateTime.Now.ToString() + " - ");
                builder.Append(value.GetType().Name + ": ");
                builder.Append(value.Message + "\r\n");
                message = builder.ToString();
            }

            if (String.IsNullOrEmpty(message))
                return false;
            try
            {
                // AppendAllText creates the file if it is missing, and each record ends in "\r\n",
                // so records stay one per line.
                File.AppendAllText(this.filePath, message);
            }
            catch (Exception e)
            {
                MessageBox.Show("Could not write logfile: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Calls to this method are removed at compile time unless DEBUG is defined.
        /// </summary>
        [Conditional("DEBUG")]
        private void ThrowMessage(string text)
        {
            MessageBox.Show(text);
        }
    }
}
