using System;
using System.Text;

namespace FixRegTables
{
    /// <summary>
    /// Contains static methods for working with .msi databases.  OpenDatabase must be called before any other methods.
    /// </summary>
    /// <remarks>
    /// Three are no checks to insure that you actually used the correct function to make a given call, 
    /// so make sure that you know which calls need to be made in read-only or in direct mode.
    /// </remarks>
    public class MsiInstaller
    {
        static MsiInstaller()
        {
        }

        /// <summary>
        /// The mode value decides which later calls will succeed; nothing here checks it against
        /// the calls made afterwards.
        /// </summary>
        public static MsiDatabase OpenDatabase(string dbPath, 
            MsiDatabase.DatabaseMode mode)
        {
            return new MsiDatabase(dbPath, mode);
        }

        /// <summary>
        /// Opens the database at one path and persists changes to a second path.
        /// </summary>
        public static MsiDatabase OpenDatabase(string dbPath, string dbOutPath)
        {
            return new MsiDatabase(dbPath, dbOutPath);
        }

        /// <summary>
        /// The record is created with the given number of fields.
        /// </summary>
        public static MsiRecord CreateRecord(uint numFields)
        {
            return new MsiRecord(numFields);
        }

        /// <summary>
        /// Returns the most recent error reported by the engine.
        /// </summary>
        /// <returns></returns>
        public static string GetLastErrorMessage()
        {
            // Starts as zero so the finally block closes a zero handle if fetching the error
            // record throws.
            IntPtr errorRecord = IntPtr.Zero;
            try
            {
                // Pass null in the first arg for this call unless the message is for an error that
                // occurred during an install.
                errorRecord = MsiAPI.MsiGetLastErrorRecord();

                // Get the length of the message.
                int len;
                // Passing an empty string as the buffer makes the call report the needed length,
                // so ERROR_MORE_DATA here is the expected result.
                MsiErrors msiErr = (MsiErrors)MsiAPI.MsiFormatRecord(IntPtr.Zero, errorRecord, string.Empty, out len);
                if (msiErr != MsiErrors.ERROR_MORE_DATA && msiErr != MsiErrors.ERROR_SUCCESS)
                {
                    // If this was the result of getting the length, it will return MORE_DATA 
                    //  because an empty string was passed in as the buffer (which is what we want).
                    ThrowMsiException(msiErr);
                }

                // The reported length excludes the terminating null, so the buffer is sized one
                // larger; the post-increment passes the original length as capacity.
                System.Text.StringBuilder sb = new StringBuilder(len++); // plus one for the null
                msiErr = (MsiErrors)MsiAPI.MsiFormatRecord(IntPtr.Zero, errorRecord, sb, out len);
                if (msiErr != MsiErrors.ERROR_SUCCESS)
                {
                    ThrowMsiException(msiErr);
                }
                return sb.ToString();
            }
            finally
            {
                // The error record handle is closed even when formatting throws, so each call
                // releases the handle it fetched.
                MsiAPI.MsiCloseHandle(errorRecord);
            }
        }

        // WARNING: This function may be called from native code as part of a custom action 
        // and must not throw any MsiException derived objects as many of them will fail to
        // initialize properly in that environment.
        internal static void ThrowMsiException(MsiErrors error)
        {
            // Callers pass only failures, and each throws; a code not listed here throws with its
            // number.
            switch (error)
            {
                case MsiErrors.ERROR_CREATE_FAILED:
                    throw new Exception("The database could not be created.");
                case MsiErrors.ERROR_INVALID_PARAMETER:
                    throw new ArgumentException("One of the parameters was invalid.");
                case MsiErrors.ERROR_OPEN_FAILED:
                    throw new Exception("The database could not be opened as requested.");
                case MsiErrors.ERROR_BAD_QUERY_SYNTAX:
                    throw new Exception("Invalid SQL string.");
                case MsiErrors.ERROR_INVALID_HANDLE:
                    throw new ArgumentException("Invalid handle.");
                case MsiErrors.ERROR_FUNCTION_FAILED:
                    throw new Exception("An error occurred during fetching.");
                case MsiErrors.ERROR_INVALID_HANDLE_STATE:
                    throw new Exception("The handle was in an invalid state.");
                case MsiErrors.ERROR_MORE_DATA:
                    throw new Exception("The provided buffer was too small.");
                case MsiErrors.ERROR_DATATYPE_MISMATCH:
                    throw new Exception("The tables of the two databases have different columns.");
                default:
                    throw new Exception("Windows Installer error " + (uint)error + ".");
            }
        }
    }
}
