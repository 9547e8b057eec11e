/*
 * A command-line tool that takes an MSI path and a project path, opens a log next to the
 * executable, and passes both paths to OutputFile, whose Update does the work. Any exception is
 * reported along with the installer engine's last error text, to the log or, if the log was never
 * opened, to the console. Whatever the outcome, the OutputFile is disposed and the log flushed and
 * closed.
 */
using System;
using System.IO;

namespace FixRegTables
{
    class Program
    {
        static TextWriter _log = null;

        /// <summary>
        /// The main program entry.
        /// </summary>
        /// <param name="args">
        /// string[0] = MSI Path
        /// string[1] = Project Path
        /// </param>
        static void Main(string[] args)
        {
            OutputFile file = null;
            try
            {
                // A third argument of /debug, in any letter case, stops in the debugger before
                // anything else runs.
                if (args.Length == 3 && args[2].ToLower() == "/debug")
                {
                    System.Diagnostics.Debugger.Break();
                }

                string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string logPath = Path.Combine(dir, "log.txt");
                // Each run's log replaces the last one's.
                _log = new StreamWriter(new FileStream(logPath, FileMode.Create));

                // With fewer than two arguments these indexers throw, and because the log is
                // already open the catch below writes that error to it.
                string msiPath = args[0];
                string projPath = args[1];
                _log.WriteLine("Output File Path: " + msiPath);
                _log.WriteLine("Project Dir: " + projPath);
                _log.WriteLine();

                file = new OutputFile(msiPath, projPath, _log);
                file.Update();
            }
            catch (Exception ex)
            {
                string message = "ERROR: " + ex.Message;
                // The log is null only when the failure happened before its StreamWriter was
                // created, so the console is the fallback.
                if (_log != null)
                {
                    _log.WriteLine();
                    _log.WriteLine(message);
                    _log.WriteLine(MsiInstaller.GetLastErrorMessage());
                }
                else
                {
                    Console.WriteLine();
                    Console.WriteLine(message);
                    Console.WriteLine(MsiInstaller.GetLastErrorMessage());
                }
            }
            finally
            {
                if (file != null)
                    file.Dispose();

                if (_log != null)
                {
                    _log.Flush();
                    _log.Close();
                }
            }
        }
    }

    /// <summary>
    /// Status codes from the msi.dll calls, cast from their uint results; ERROR_MORE_DATA answers a
    /// buffer-size probe and ERROR_NO_MORE_ITEMS ends a fetch loop.
    /// </summary>
    enum MsiErrors : uint
    {
        ERROR_SUCCESS = 0,
        ERROR_INVALID_HANDLE = 6,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_OPEN_FAILED = 110,
        ERROR_MORE_DATA = 234,
        ERROR_NO_MORE_ITEMS = 259,
        ERROR_INVALID_HANDLE_STATE = 1609,
        ERROR_BAD_QUERY_SYNTAX = 1615,
        ERROR_FUNCTION_FAILED = 1627,
        ERROR_DATATYPE_MISMATCH = 1629,
        ERROR_CREATE_FAILED = 1631
    };
}
