/*
 * Appends one-line exception records to a log file and then, when ShutdownOnException is set, runs
 * a shutdown action. The constructor makes sure the log directory exists and starts the action as
 * Application.Current.Shutdown. Callers can replace that action through ShutdownAction, as App
 * does with an immediate process exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;

namespace SQLHelperPre
{
    public class ExceptionHelper
    {
        private Action shutdownAction;
        public Action ShutdownAction
        {
            get
            {
                return shutdownAction;
            }
            set
            {
                shutdownAction = value;
            }
        }

        private string filePath;
        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        private bool shutdownOnException;
        public bool ShutdownOnException
        {
            get { return shutdownOnException; }
            set { shutdownOnException = value; }
        }

        public ExceptionHelper(string filePath, bool shutdownOnException = true)
        {
            string directoryName = Path.GetDirectoryName(filePath);
            this.shutdownOnException = shutdownOnException;
            // Requires a running WPF Application; on the still-null delegate, += simply sets the
            // first handler.
            this.shutdownAction += Application.Current.Shutdown;
            try
            {
                if (!System.IO.Directory.Exists(directoryName))
                {
                    System.IO.Directory.CreateDirectory(directoryName);
                }
            }
            catch (Exception)
            {
                // Failure only shows a message box; the path is still kept, and a later write
                // reports its own failure.
                MessageBox.Show("Could not create the directory for the logfile. Path to logfile: " + filePath + "\nPlease make sure that write access is granted.");
            }
            this.filePath = filePath;
        }

        /// <summary>
        /// Writes one line per call and returns whether the append succeeded; the finally block
        /// runs the shutdown action even when writing failed, so with ShutdownOnException set a
        /// caller may never see the result.
        /// </summary>
        public bool WriteToTextFile(Exception value)
        {
            if (value == null)
            {
                throw new Exception("Value cannot be null!");
            }
            // Frame 0 is where the exception was thrown; an exception created but never thrown has
            // no frames and takes the shorter format below, and the line number is 0 when no
            // symbol file is found.
            StackTrace stackTrace = new StackTrace(value, true);

            StackFrame frame = stackTrace.GetFrame(0);
            StringBuilder builder = new StringBuilder();

            string text = null;
            if (frame != null)
            {
                builder.Append(DateTime.Now.ToString() + " - ");
                builder.Append(value.GetType().Name);
                builder.Append(" in " + frame.GetMethod().Module.Name);
                builder.Append(" in class: " + frame.GetMethod().ReflectedType.Name);
                builder.Append(" in method: " + frame.GetMethod());
                builder.Append(" at line: " + frame.GetFileLineNumber() + " --- ");
                builder.Append(value.Message + "\r\n");
                text = builder.ToString();
            }
            else
            {
                builder.Append(DateTime.Now.ToString() + " - ");
                builder.Append(value.GetType().Name + ": ");
                builder.Append(value.Message + "\r\n");
                text = builder.ToString();
            }
            

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            try
            {
                if (File.Exists(filePath) == false)
                {
                    // Disposing the new file at once frees its handle before the append opens the
                    // file again.
                    File.Create(filePath).Dispose();
                }
                File.AppendAllText(filePath, text);
                return true;
            }
            catch (Exception writeException)
            {
                MessageBox.Show("Could not write logfile: " + writeException.Message);
                return false;
            }
            finally
            {
                if (shutdownOnException)
                {
                    shutdownAction.Invoke();
                }
            }
        }

        /// <summary>
        /// Compiled out of non-DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        void ThrowMessage(string text)
        {
            MessageBox.Show(text);
        }
    }
}
