using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;  //needed for a mutex

namespace Zensaro.Core.Logging.Base
{
   public class SingleFileLoggerBase
    {
        #region private members

        /// <summary>
        /// The constructor appends the escaped full log path, so every process writing the same
        /// file shares one named mutex.
        /// </summary>
        private string _mutexName = "My_Unique_Mutex_";  
        /// <summary>
        /// Milliseconds MyWrite waits for the mutex before switching to an alternative file.
        /// </summary>
        private int _waitTime = 500; //wait time to use this shared resource
        private int _maxLogSise = 2000000;  //max log file size in bytes, example: if value == 3000000, then 3,000,000 bytes = 3 MBs
        private int _numberOfFilesToRetain = 500;  //number of files to keep, including the main log file

        private string _logFilePath;   //the log file with its optional path
        private string _savedLogFilePath;   //stores the log file path passed to the constructor

        private string _tabDelimitedHeader = String.Empty;

        public int NumberOfFilesToRetain
        {
            get
            {
                return _numberOfFilesToRetain;
            }
            set
            {
                if (value >= 2)
                {
                    _numberOfFilesToRetain = value;
                }
                else
                {
                    try
                    {
                        // Thrown and caught here only so the rejection is logged to a side file
                        // before it reaches the caller.
                        throw new ApplicationException("NumberOfFilesToRetain must be >=2: At lease one main log file and one backup file! ");
                    }
                    catch (Exception Ex)
                    {
                        LogMyExceptionInUniqueLogFile(Ex);
                        throw;
                    }
                }
            }
        }
        public int MaxLogSise
        {
            get
            {
                return _maxLogSise;
            }
            set
            {
                if (value >= 5000)
                {
                    _maxLogSise = value;
                    // Example: the default 2,000,000 bytes gives a size check every 1000 writes,
                    // and the minimum of 5000 gives 2.
                    _checkSizeEveryNCalls = _maxLogSise / 2000;   //Performance: We do not want to check the size of the log file using each write that occurs.
                                                                  //Instead we will check it just every now and then. So the _checkSizeEveryNCalls depends on our _maxLogSise 

                    if (_checkSizeEveryNCalls < 2)
                    {
                        _checkSizeEveryNCalls = 2;
                    }
                }
                else
                {
                    try
                    {
                        //if you want to have to remove this limitation, do so and make sure the code does not have issues with too
                        //frequent size checking while doing many writes to the log file.
                        throw new ApplicationException("MaxLogSise must be >= 5000");
                    }
                    catch (Exception Ex)
                    {
                        LogMyExceptionInUniqueLogFile(Ex);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Both fields are static, so all logger instances in the process share the counter, and
        /// the last MaxLogSise assigned sets the interval.
        /// </summary>
        private static int _checkLogSizeAndRenameCounter = 0;
        private static int _checkSizeEveryNCalls = 1000;  //Performance: Check the file size once per every _checkSizeEveryNCalls calls.
        #endregion

        #region constructor
        public SingleFileLoggerBase(string LogFilePath)
        {
            try
            {
                // GetFullPath throws on a malformed path. Any failure here, including no write
                // access, is rethrown wrapped in ApplicationException.
                _logFilePath = Path.GetFullPath(LogFilePath);   //check if the full path so that an exception is thrown if it is not in a correct format
                if (UserHasRightsToWrite(_logFilePath, true))
                {
                    _mutexName += ToSafeBase64(_logFilePath);
                    // The caller's path as given is kept to build rotated and alternative file
                    // names beside it.
                    _savedLogFilePath = LogFilePath;
                }
            }
            catch (Exception Ex)
            {
                throw new ApplicationException("Cannot create the logger!", Ex);
            }
        }
        #endregion

        #region public methods

        public void Write(string Message)
        {
            MyWrite(Message, 0);
        }


        public string LogFilePath
        {
            get
            {
                return _logFilePath;
            }
        }

        public static bool HasLineBreaksOrTabs(string StrToReplace)
        {
            if (string.IsNullOrWhiteSpace(StrToReplace)) return false;

            // Only the full Environment.NewLine sequence counts, so on Windows a lone '\n' is not
            // detected. ReplaceLineBreaksAndTabs follows the same rule.
            if (StrToReplace.IndexOf(Environment.NewLine) != -1) return true;
            if (StrToReplace.IndexOf('\t') != -1) return true;
            return false;
        }
        public static string ReplaceLineBreaksAndTabs(string StrToReplace)
        {
            //REMOVE Line Breaks!
            if (String.IsNullOrWhiteSpace(StrToReplace))
            {
                return StrToReplace;
            }

            return StrToReplace.Replace('\t', ' ').Replace(Environment.NewLine, " ");  //Remove tabs and line breaks.

        }
        #endregion

        #region private helper methods
        /// <summary>
        /// Runs only while the mutex is held. The size is read once every _checkSizeEveryNCalls
        /// writes, so a file can grow past the limit by up to that many messages.
        /// </summary>
        private void CheckLogSizeAndRename()    //Only few calls to write will actually go into this function. Performance.
        {
            _checkLogSizeAndRenameCounter++;

            if (_checkLogSizeAndRenameCounter < _checkSizeEveryNCalls)
            {
                return;
            }

            _checkLogSizeAndRenameCounter = 0;   //Now we reset the counter.
            try
            {
                if (File.Exists(_logFilePath))
                {
                    FileInfo FileLogInfo = new FileInfo(_logFilePath);
                    if (FileLogInfo.Length > this._maxLogSise)
                    {
                        DateTime now = DateTime.Now;
                        string path = Path.GetDirectoryName(_savedLogFilePath);
                        // Example: log.txt becomes log.Y_M_D_H_Min_S_ms.txt with unpadded fields.
                        // The milliseconds keep rotations within the same second distinct.
                        string renamedPath 
                            = Path.Combine(path,
                                Path.GetFileNameWithoutExtension(_savedLogFilePath)
                                + "." + now.Year + "_" + now.Month + "_" + now.Day + "_" + now.Hour + "_" + now.Minute 
                                + "_" + now.Second + "_" + now.Millisecond + Path.GetExtension(_savedLogFilePath));
                        File.Move(_logFilePath, renamedPath);
                        // The main file is recreated at once so that a header, if set, is its
                        // first line.
                        CreateFileAndAddHeader();
                        CheckNumberOfFilesToRetain();
                    }
                }
            }
            catch (Exception Ex)
            {
                LogMyExceptionInUniqueLogFile(Ex);
            }
        }

        private void CheckNumberOfFilesToRetain()
        {
            try
            {
                // The pattern name*ext matches the main file, rotated files and .Alternative files
                // alike.
                string searchPattern = Path.GetFileNameWithoutExtension(_logFilePath) + "*" + Path.GetExtension(_logFilePath);
                FileInfo logFileInfo = new FileInfo(_logFilePath);
                List<string> filesPaths = new List<string>(Directory.GetFiles(logFileInfo.Directory.FullName, searchPattern));     //includes the log file manes in the list
                int logFileInFilesPathsCounter = 0;
                for (int i = 0; i < filesPaths.Count; i++)   //Do NOT use LINQ! 
                {
                    if (_logFilePath.Equals(filesPaths[i], StringComparison.InvariantCultureIgnoreCase))
                    {
                        //Do not use LINQ!
                        //Here we remove _logFilePath from the List, so that filesPaths does NOT include the name of the file which is currently being written
                        filesPaths.RemoveAt(i);
                        // The main log is taken out of the deletion list but still counted toward
                        // the limit, so it is never deleted.
                        logFileInFilesPathsCounter = 1;
                        break;
                    }
                }
                if (filesPaths.Count + logFileInFilesPathsCounter > _numberOfFilesToRetain)
                {
                    List<FileInfo> filesInfo = new List<FileInfo>();
                    foreach (string f in filesPaths)
                    {
                        filesInfo.Add(new FileInfo(f));
                    }

                    filesInfo.Sort(CompareFileInfoByLastWriteTime);  //Sorting ascending

                    // Oldest first. Example: a limit of 500 with 501 other files plus the main log
                    // deletes the two oldest.
                    while (filesInfo.Count + logFileInFilesPathsCounter > _numberOfFilesToRetain)
                    {
                        File.Delete(filesInfo[0].FullName);
                        filesInfo.RemoveAt(0);
                    }
                }
            }
            catch (Exception Ex)
            {
                LogMyExceptionInUniqueLogFile(Ex);
            }

        }


        /// <summary>
        /// Ascending by LastWriteTime, so index 0 is the oldest file.
        /// </summary>
        static int CompareFileInfoByLastWriteTime(FileInfo x, FileInfo y)
        {
            if (x.LastWriteTime.Ticks < y.LastWriteTime.Ticks)
            {
                return -1;
            }
            else if (x.LastWriteTime.Ticks > y.LastWriteTime.Ticks)
            {
                return 1;
            }
            return 0;
        }

        private void MyWrite(string message, int RecursionCounter)
        {
            Mutex FileLogMutex = null;
            bool lockTaken = false;

            try
            {
                // A named mutex is visible to other processes, so writers in separate processes do
                // not interleave their appends.
                FileLogMutex = new Mutex(false, _mutexName);
                lockTaken = FileLogMutex.WaitOne(_waitTime);

                if (lockTaken)
                {
                    CheckLogSizeAndRename();   //by default size = 2,000,000 b = 2MB and the number of fileToRetain = 500  --> max size on disk = 1000MB = 1GB
                    File.AppendAllText(_logFilePath, message);
                }
                else
                {
                    // Counters 0 to 4 each get one retry, so at most six attempts are made before
                    // the message is dropped and only the failure is logged.
                    if (RecursionCounter > 4)
                    {
                        LogMyExceptionInUniqueLogFile(new Exception("SingleFileLogger Exception: Too many attempts to write in the alternative log file!"));
                    }
                    else
                    {
                        SwitchToAlternativeLogFile();    //CASE 2: This may happen if the actual _LogFile_Path is really long (close to 260 characters).  
                                                         //so we switch to a shorter path/name. 
                        MyWrite(message, RecursionCounter += 1);
                    }
                }
            }
            catch (Exception Ex)  //e.g. this may happen if we try to create a log file at the full path where programmer does not have access, for example at C:\Program Files x86) {
            {

                if (RecursionCounter > 4)
                {
                    LogMyExceptionInUniqueLogFile(Ex);
                }
                else
                {
                    // The nested attempt runs before this finally block, so a mutex acquired here
                    // stays held until that attempt returns.
                    SwitchToAlternativeLogFile();   //CASE 1:   This happens if we ever get exception while writing or creating the log file!
                                                    //so we switch to an alternative log file path. 
                    MyWrite(message, RecursionCounter += 1);

                }

            }
            finally
            {
                if (FileLogMutex != null)
                {
                    // ReleaseMutex throws if the thread does not own the mutex, so it is released
                    // only when WaitOne succeeded.
                    if (lockTaken)
                    {
                        FileLogMutex.ReleaseMutex();
                    }
                }
                if (FileLogMutex != null)   //according to msdn the best practice is to close the mutex
                {
                    FileLogMutex.Close();
                }
            }
        }   //end of function

        private void SwitchToAlternativeLogFile()
        {
            string guid = Guid.NewGuid().ToString();
            // A new GUID is used each time, so every switch writes to a fresh file beside the
            // original.
            _logFilePath = Path.Combine(Path.GetDirectoryName(_savedLogFilePath),
                Path.GetFileNameWithoutExtension(_savedLogFilePath) + ".Alternative." + guid + Path.GetExtension(_savedLogFilePath));

            // The mutex name follows the new path, so only writers of that same alternative file
            // would share it.
            _mutexName = ToSafeBase64(_logFilePath);
        }
        private void LogMyExceptionInUniqueLogFile(Exception Ex)
        {
            FileInfo fi = new FileInfo(_logFilePath);
            // Example: C:\logs\app.txt gives C:\logs\app.<timestamp>.Log, a new file per call down
            // to the millisecond.
            string myLogDefault = fi.FullName.Substring(0, fi.FullName.Length - fi.Extension.Length) + "." + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".Log";
            string myExcecutableName;
            // Walks the inner-exception chain. Any failure, including a SecurityException, ends
            // the loop, so this method never throws.
            while (Ex != null)
            {  //this function does NOT throw exceptions! 
                myExcecutableName = string.Empty;
                try
                {
                    myExcecutableName = AppDomain.CurrentDomain.FriendlyName;  //note, this may throw a SecurityException
                    File.AppendAllText(myLogDefault, "Exe Name: " + myExcecutableName + Environment.NewLine);
                    File.AppendAllText(myLogDefault, "Message: " + Ex.Message + Environment.NewLine);
                    File.AppendAllText(myLogDefault, "StackTrace: " + Ex.StackTrace + Environment.NewLine);
                    Ex = Ex.InnerException;
                }
                catch
                { // we will NOT throw any exceptions!  ;)
                    Ex = null;
                }
            }
        }   //end of function
        #endregion


        public void SetHeader(string TabDelimitedHeader)
        {
            _tabDelimitedHeader = TabDelimitedHeader;
            CreateFileAndAddHeader();
        }

        private void CreateFileAndAddHeader()
        {
            // Only an absent file gets the header, so calling SetHeader again, or after writes,
            // adds no second header.
            if (!File.Exists(_logFilePath))
            {
                if (String.IsNullOrWhiteSpace(_tabDelimitedHeader))
                {
                    // Appending empty text still creates the file.
                    File.AppendAllText(_logFilePath, "");
                }
                else
                {
                    File.AppendAllText(_logFilePath, _tabDelimitedHeader + Environment.NewLine);
                }
            }
        }
        private string ToSafeBase64(string StringToConvert)
        {
            // Base64 keeps path separators and colons out of the mutex name. Both '/' and '+'
            // become '_'.
            return Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(StringToConvert)).Replace('/', '_').Replace('+', '_');
        }

        public static bool UserHasRightsToWrite(string LogPath, bool ThrowException = false)
        {
            bool RightsToWrite = false;
            FileStream fileStream = null;
            string TestFilePath = string.Empty;
            try
            {
                // The probe file LogPath + ".test" is created or opened and then deleted. Errors
                // during this cleanup are ignored.
                TestFilePath = LogPath + ".test";

                fileStream = File.OpenWrite(TestFilePath);  //without "using" way, in case there is an exceptio we will not be able to call close
                RightsToWrite = true;
            }
            catch
            {
                // With ThrowException true a failure propagates, so false is returned only when
                // ThrowException is false.
                if (ThrowException) throw;
            }
            finally
            {
                try
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                    if (!String.IsNullOrEmpty(TestFilePath))
                    {
                        File.Delete(TestFilePath);
                    }
                }
                catch
                {
                }
            }
            return RightsToWrite;
        }
    }
}
