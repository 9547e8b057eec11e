/*
 * Declares the msi.dll entry points that the MsiInstaller wrapper uses to open an installer
 * database, run SQL views over it, read and write record fields, commit or merge, and format the
 * engine's last error. Every call except MsiCreateRecord and MsiGetLastErrorRecord returns a uint
 * status that callers cast to MsiErrors and pass to ThrowMsiException when it is not a success.
 * Handles pass from database to view to fetched record, and each one obtained has to be released
 * with MsiCloseHandle.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace FixRegTables
{
    class MsiAPI
    {
        #region Database Methods
        /// <summary>
        /// The string overload takes a persist argument that may name an output database path,
        /// while the uint overload below takes a numeric open mode.
        /// </summary>
        [DllImport("msi.dll", SetLastError = true)]
        internal static extern uint MsiOpenDatabase(string szDatabasePath, string szPersist, out IntPtr phDatabase);

        [DllImport("msi.dll", SetLastError = true)]
        internal static extern uint MsiOpenDatabase(string szDatabasePath, uint uiMode, out IntPtr phDatabase);

        [DllImport("msi.dll", SetLastError = true)]
        internal static extern uint MsiCloseHandle(IntPtr hAny);

        /// <summary>
        /// Opening a view does not run it; MsiViewExecute must be called before MsiViewFetch
        /// returns any rows.
        /// </summary>
        [DllImport("msi.dll", SetLastError = true)]
        internal static extern uint MsiDatabaseOpenView(IntPtr hDatabase, string szQuery, out IntPtr phView);

        [DllImport("msi.dll", SetLastError = true)]
        internal static extern uint MsiViewExecute(IntPtr hView, IntPtr hRecord);

        [DllImport("msi.dll", SetLastError = true)]
        internal static extern IntPtr MsiCreateRecord(uint cParams);
        #endregion

        #region View methods
        /// <summary>
        /// Fetching past the last row returns ERROR_NO_MORE_ITEMS instead of a record, which is how
        /// a fetch loop knows to stop.
        /// </summary>
        [DllImport("msi.dll", SetLastError = true)]
        internal static extern uint MsiViewFetch(IntPtr hView, out IntPtr phRecord);
        #endregion

        #region Record methods
        [DllImport("msi.dll", SetLastError = true)]
        internal static extern uint MsiRecordGetString(IntPtr hRecord, uint iField, string szValueBuf, out int pcchValueBuf);

        [DllImport("msi.dll", SetLastError = true)]
        internal static extern uint MsiRecordGetString(IntPtr hRecord, uint iField, StringBuilder szValueBuf, out int pcchValueBuf);

        [DllImport("msi.dll", SetLastError = true)]
        internal static extern uint MsiRecordSetString(IntPtr hRecord, uint iField, string szValue);
        #endregion

        #region Installer Methods

        [DllImport("msi.dll", SetLastError = true)]
        internal static extern uint MsiDatabaseCommit(IntPtr hDatabase);

        [DllImport("msi.dll", SetLastError=true)]
        internal static extern uint MsiDatabaseMerge(IntPtr hDatabase, IntPtr hDatabaseMerge, string szTableName); 
        #endregion 

        #region General API Methods
        [DllImport("msi.dll", SetLastError = true)]
        internal static extern IntPtr MsiGetLastErrorRecord();

        /// <summary>
        /// The string overload serves as a size probe: GetLastErrorMessage passes an empty string,
        /// gets ERROR_MORE_DATA with the needed length, then calls the StringBuilder overload to
        /// receive the text.
        /// </summary>
        [DllImport("msi.dll", SetLastError = true)]
        internal static extern uint MsiFormatRecord(IntPtr hInstall, IntPtr hErrorRecord, string szResultBuf,
            out int pcchResultBuf);

        [DllImport("msi.dll", SetLastError = true)]
        internal static extern uint MsiFormatRecord(IntPtr hInstall, IntPtr hErrorRecord, StringBuilder szResultBuf,
            out int pcchResultBuf);
        #endregion
    }
}
