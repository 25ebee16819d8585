/*
 * Formats log entries as tab-separated lines and passes each one to the base class Write(string),
 * which appends it to the file under a named mutex and rolls the file over by size. Tabs and
 * Environment.NewLine sequences in message and stack-trace text become spaces, so each entry stays
 * on one line.
 */
using System;
using System.Threading;  //needed for a mutex
using Zensaro.Core.Common;

namespace Zensaro.Core.Logging.Base
{
    public class SingleFileLogger : SingleFileLoggerBase, ILogger
    {
        /// <summary>
        /// Placeholders are timestamp, message, category and severity; String.Format throws if a
        /// replacement format uses an index above 3.
        /// </summary>
        private string _messageFormatString = "{0}\t{1}\t{2}\t{3}";
        /// <summary>
        /// Columns are timestamp, message, the literal word Exception, severity and stack trace.
        /// </summary>
        private string _exceptionFormatString = "{0}\t{1}\tException\t{2}\t{3}";

        public SingleFileLogger(string LogPath)
            : base(LogPath)
        {
        }

        #region Interface Implementation
        public void Write(string Message, Category C, Severity S)
        {
            Write(String.Format(_messageFormatString,
                DateTime.Now.ToString("MM-dd HH:mm:ss.fff")
                , ReplaceLineBreaksAndTabs(Message)
                , C.ToString()
                , S.ToString())
                + Environment.NewLine);
        }

        public void Write(Exception Ex, Severity S, string Message = "")
        {
            //Instead of writing the file directly we call the Write() function which has the control to rename the file and create a new one.
            if (Ex == null) return;

            if (Ex.InnerException != null)
            {
                // Inner exceptions are written first, so the innermost cause gets the earliest
                // line, and the caller's Message goes only on the outermost entry.
                Write(Ex.InnerException, S, "");  //Note recursion here!
            }
            if (String.IsNullOrEmpty(Message))
            {
                Write(String.Format(_exceptionFormatString,
                    DateTime.Now.ToString("MM-dd HH:mm:ss.fff")
                    , ReplaceLineBreaksAndTabs(Ex.Message)
                    , S.ToString()
                    , ReplaceLineBreaksAndTabs(Ex.StackTrace))
                    + Environment.NewLine);
            }
            else
            {
                // For example, Message "Saving" and Ex.Message "Disk full" give "Saving - Disk
                // full".
                Write(String.Format(_exceptionFormatString,
                    DateTime.Now.ToString("MM-dd HH:mm:ss.fff")
                    , ReplaceLineBreaksAndTabs(Message + " - " + Ex.Message)
                    , S.ToString()
                    , ReplaceLineBreaksAndTabs(Ex.StackTrace))
                    + Environment.NewLine);
            }
        }
        #endregion

        public string MessageFormatString { get { return _messageFormatString; } set { _messageFormatString = value; } }
        public string ExceptionFormatString { get { return _exceptionFormatString; } set { _exceptionFormatString = value; } }


    }   //end of class

}   //end of namespace
