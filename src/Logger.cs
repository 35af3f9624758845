/*
 * A process-wide file logger reached through Instance. Each write first rereads a registry flag
 * that can turn logging off. Under one lock it then rotates the file once it grows past a size
 * limit, by copying it to a numbered backup and truncating it, and appends the line with an
 * optional timestamp and native thread id. Errors are the same lines with an "ERROR" prefix. I/O
 * failures while writing are swallowed, so logging never interrupts the caller for that reason.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace GaldaLia
{
    /// <summary>
    /// The constructor is private, so Instance is the only way to get a Logger.
    /// </summary>
    public class Logger
    {
        private static Logger _Instance;

        /// <summary>
        /// Overwritten by every read of IsLogDisabled, so it holds only the last value read.
        /// </summary>
        private bool _isLogDisabled;

        private string _LogFile;

        // Set while this thread reads LogDisabled, so the error line of a failed read is written
        // instead of reading the value again.
        [ThreadStatic]
        private static bool _readingLogDisabled;

        /// <summary>
        /// The size limit in bytes, checked before every line; the default of 512000 means rotation
        /// happens once the file passes about 500 KB.
        /// </summary>
        public int BackupFilesSize
        {
            get
            {
                return _BackupFilesSize;
            }
            set
            {
                _BackupFilesSize = value;
            }
        }

        /// <summary>
        /// Backups are numbered from 1 up to NBBackupFiles - 1, so the default of 10 allows .1 to
        /// .9. A value of 1 or less makes no backup, but an oversized file is still truncated.
        /// </summary>
        public int NBBackupFiles
        {
            get
            {
                return _NBBackupFiles;
            }
            set
            {
                _NBBackupFiles = value;
            }
        }

        /// <summary>
        /// When false, only the message body is written, with no timestamp or thread id.
        /// </summary>
        public bool WriteDateTime
        {
            get
            {
                return _WriteDateTime;
            }
            set
            {
                _WriteDateTime = value;
            }
        }

        /// <summary>
        /// Setting this redirects later lines to another file, and SetLogFilenameToDefault restores
        /// the name derived from the executable.
        /// </summary>
        public string LogFile
        {
            get
            {
                return _LogFile;
            }
            set
            {
                _LogFile = value;
            }
        }

        public bool IsLogDisabled
        {
            get
            {
                // Reset and re-read from HKLM on every get, and WriteLine does this for each line,
                // so a value assigned through the setter is replaced on the next read. Only
                // strings Boolean.TryParse accepts ('True' or 'False', any case) take effect;
                // anything else leaves logging on, and so does a failed read.
                _isLogDisabled = false;
                if (_readingLogDisabled)
                {
                    return false;
                }
                try
                {
                    _readingLogDisabled = true;
                    string subKey = @"SOFTWARE\Security Systems\Platform\ITSec";
                    string valueName = "LogDisabled";
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                    {
                        bool value;
                        if(key != null)
                        {
                            if(key.GetValue(valueName) != null && Boolean.TryParse(Convert.ToString(key.GetValue(valueName)), out value))
                            {
                                _isLogDisabled = value;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteError("Disable Log Error : {0}", ex.Message);
                }
                finally
                {
                    _readingLogDisabled = false;
                }
                return _isLogDisabled;
            }

            set
            {
                _isLogDisabled = value;
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so LoggingRoot is already set when
        /// the constructor calls InitLogFileName.
        /// </summary>
        private string LoggingRoot = Declarations.GartevoLogPath;
        private int _BackupFilesSize = 512000;
        private int _NBBackupFiles = 10;
        private bool _WriteDateTime = true;
        /// <summary>
        /// Serializes rotation and writing among threads of this process only.
        /// </summary>
        private readonly object _lockThis = new object();
        private static readonly object _instanceLock = new object();


        /// <summary>
        /// Returns the native OS thread id, which WriteLine prints in hexadecimal.
        /// </summary>
        [DllImport("kernel32")]
        static extern int GetCurrentThreadId();

        public static Logger Instance
        {
            // Created on first access, under a lock so that threads share one logger.
            get { lock (_instanceLock) { return _Instance ?? (_Instance = new Logger()); } }
        }

        private Logger()
        {
            _LogFile = InitLogFileName();
        }
        // ----------------------------------------------------
        /// <summary>
        /// Write a normal Text in a log line
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void WriteNormal(string format, params object[] args)
        {
            WriteLine(format, args);
        }

        /// <summary>
        /// Write a debug Text in a log line
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void WriteLineDebug(string format, params object[] args)
        {
        }

        /// <summary>
        /// Write a error Text in a log line
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>

        public void WriteError(string format, params object[] args)
        {
            // The message is formatted first and then passed as an argument, so braces in the
            // formatted text, such as those in an exception message, are not parsed a second time.
            string str = string.Format(format, args);
            WriteLine("ERROR {0}", str);
        }
        // ----------------------------------------------------
        public void SetLogFilenameToDefault()
        {
            _LogFile = InitLogFileName();
        }


        private string InitLogFileName()
        {
            // The first command-line argument is the program path, and its file name sets both the
            // folder and the log name.
            FileInfo fileInfo = new FileInfo(Environment.GetCommandLineArgs()[0]);
            // For example, an executable named 'GaldaLia.exe' gives
            // LoggingRoot\GaldaLia\GaldaLia.log; a name without extension is taken whole.
            string folderName = Path.GetFileNameWithoutExtension(fileInfo.Name);

            return InitLogFileName(folderName, folderName);
        }

        private string InitLogFileName(string FolderName, string FileName)
        {
            return String.Format(@"{0}\{1}\{2}.log", LoggingRoot, FolderName, FileName);
        }

        /// <summary>
        /// Returns the append mode for the next write. It returns true when no rotation is needed,
        /// and false after copying an oversized log so the caller truncates it.
        /// </summary>
        private bool backupOldlogFile()
        {
            FileInfo oldLog = new FileInfo(_LogFile);

            bool appendMode = true;
            if (oldLog.Exists && oldLog.Length > _BackupFilesSize)
            {
                FileInfo backup = null;

                appendMode = false;

                // Takes the first missing index; if every index exists, it takes the one written
                // longest ago. For example, with .1 and .2 present and .3 missing, the log is
                // copied to .3.
                for (int i = 1; i < _NBBackupFiles; i++)
                {
                    string file_ext = String.Format(".{0}{1}", i, oldLog.Extension);
                    // For a log named GaldaLia.log and i = 3, this gives GaldaLia.3.log. Replace
                    // substitutes every occurrence of the extension text in the full path.
                    FileInfo f_info = new FileInfo(oldLog.FullName.Replace(oldLog.Extension, file_ext));

                    if (!f_info.Exists)
                    {
                        backup = f_info;
                        break;
                    }
                    else if (backup == null)
                    {
                        backup = f_info;
                    }
                    else if (f_info.LastWriteTime < backup.LastWriteTime)
                    {
                        backup = f_info;
                    }
                }

                if (backup != null)
                {
                    // The log is copied rather than moved, and the caller then reopens the
                    // original with append false, which empties it.
                    oldLog.CopyTo(backup.FullName, true);
                }
            }

            return appendMode;
        }

        private void WriteLine(string format, params object[] args)
        {
            if (IsLogDisabled)
            {
                return;
            }

            try
            {
                // Only IOException is caught, which drops that line silently. Other exceptions,
                // such as a FormatException from a bad format string, reach the caller.
                string lineBody = String.Format(format, args);
                lock (_lockThis)
                {
                    bool appendMode = backupOldlogFile();
                    FileInfo newLogFile = new FileInfo(_LogFile);

                    if (newLogFile.Directory != null && !newLogFile.Directory.Exists)
                    {
                        newLogFile.Directory.Create();
                    }
                    using (StreamWriter streamWriter = new StreamWriter(_LogFile, appendMode, Encoding.UTF8))
                    {
                        DateTime timeNow = DateTime.Now;
                        if (WriteDateTime)
                        {
                            string threadId = GetCurrentThreadId().ToString("x");
                            // The line starts with day.month and time with milliseconds, then the
                            // thread id in hex (id 1234 prints as "4d2"), then the body.
                            streamWriter.WriteLine("{0} [{1}] | {2}",
                                timeNow.ToString("dd.MM HH:mm:ss,fff"), threadId, lineBody);
                        }
                        else
                        {
                            streamWriter.WriteLine(lineBody);
                        }

                        streamWriter.Close();
                    }
                }
            }
            catch (IOException)
            {
            }
        }
    }

}
