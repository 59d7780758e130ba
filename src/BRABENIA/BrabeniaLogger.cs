/*
 * Writes time-stamped, leveled log lines to one file that is opened for appending, and can echo
 * them to the console. The constructor only stores the path, console flag and level mask. Start
 * must be called before any level method, because Write uses the writer that Start opens. Each
 * level method passes its bit and name to Write. Write drops the line when that bit is clear in
 * the mask; otherwise it formats the line and writes it under a lock shared by all callers.
 */
using System;
using System.IO;

namespace BRABENIA
{
    /// <summary>
    /// Appends time-stamped lines to one log file. Each level has its own bit in the level mask, so
    /// 65535 logs every level; the console flag also echoes each written line to standard output.
    /// </summary>
    public class BrabeniaLogger
    {
        public const uint LEVEL_FATAL   = 0x01;
        public const uint LEVEL_ERROR   = 0x02;
        public const uint LEVEL_SUCCESS = 0x04;
        public const uint LEVEL_WARNING = 0x08;
        public const uint LEVEL_INFO    = 0x10;
        public const uint LEVEL_DEBUG   = 0x20;

        private string          _filePath;
        private bool            _logToConsole;
        private uint            _logLevel;
        private StreamWriter    _writer;
        private object          _lockObj = new object();

        public BrabeniaLogger(string filePath, bool logToConsole, uint logLevel)
        {
            _filePath       = filePath;
            _logToConsole   = logToConsole;
            _logLevel       = logLevel;
        }

        /// <summary>
        /// Opens the file for appending, creating its folder first.
        /// </summary>
        public void Start()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath)));
            // FileMode.Append puts new lines after the existing content. FileShare.ReadWrite lets
            // other readers and writers open the same file while this writer holds it.
            _writer = new StreamWriter(new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            // With AutoFlush on, each WriteLine reaches the file at once, so lines are not held in
            // the writer's buffer until a close that never happens.
            _writer.AutoFlush = true;
        }

        public void Debug(string line)
        {
            Write(LEVEL_DEBUG, "DEBUG", line);
        }

        public void Info(string line)
        {
            Write(LEVEL_INFO, "INFO", line);
        }

        public void Success(string line)
        {
            Write(LEVEL_SUCCESS, "SUCCESS", line);
        }

        public void Warning(string line)
        {
            Write(LEVEL_WARNING, "WARNING", line);
        }

        public void Error(string line)
        {
            Write(LEVEL_ERROR, "ERROR", line);
        }

        public void Fatal(string line)
        {
            Write(LEVEL_FATAL, "FATAL", line);
        }

        private void Write(uint level, string levelName, string line)
        {
            // Example: with a mask of 0x06 (ERROR and SUCCESS), Error and Success are written, and
            // Info is dropped because 0x06 & 0x10 is 0.
            if ((_logLevel & level) == 0)
            {
                return;
            }

            // The time is local time to the millisecond, taken when Write is called and before
            // waiting on the lock.
            string entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{levelName}] {line}";
            // The lock keeps each file line and its console echo together, so concurrent callers
            // produce the same order in both outputs.
            lock (_lockObj)
            {
                _writer.WriteLine(entry);
                if (_logToConsole)
                {
                    Console.WriteLine(entry);
                }
            }
        }
    }
}
