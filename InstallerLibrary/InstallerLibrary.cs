/*
 * Wraps the Windows Installer database functions in msi.dll in disposable classes. MsiInstaller
 * opens databases and creates records. An MsiDatabase opens views from SQL text, and an MsiView
 * executes with an optional parameter record and fetches rows as MsiRecord objects. Each object
 * holds one native handle that its Dispose(bool) closes, whether called from Dispose or the
 * finalizer. Every status code except success, and the two codes some callers handle themselves,
 * is turned into an exception by ThrowMsiException.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace InstallerLibrary {
	public class MsiDatabase : IDisposable {
		/// <summary>
		/// Each value is cast to uint and passed as the mode argument of MsiOpenDatabase.
		/// </summary>
		public enum DatabaseMode : uint {
			ReadOnly = 0,
			Transact = 1,
			Direct = 2,
			Create = 3,
			CreateDirect = 4,
			PatchFile = 32
		}

		/// <summary>
		/// Native database handle filled by MsiOpenDatabase, passed to views and merges, and closed
		/// by Dispose(bool).
		/// </summary>
		IntPtr dbHandle;

		/// <summary>
		/// On a failed open, the handle is closed before the exception is thrown, so the caller
		/// never receives the object.
		/// </summary>
		internal MsiDatabase(string dbPath, DatabaseMode mode) {
			MsiErrors res = (MsiErrors) MsiAPI.MsiOpenDatabase(dbPath, (uint) mode, out dbHandle);

			if (res != MsiErrors.ERROR_SUCCESS) {
				Dispose(false);
				MsiInstaller.ThrowMsiException(res);
			}
		}

		/// <summary>
		/// This overload passes dbOutPath as the szPersist string rather than a numeric mode.
		/// </summary>
		internal MsiDatabase(string dbPath, string dbOutPath) {
			MsiErrors res = (MsiErrors) MsiAPI.MsiOpenDatabase(dbPath, dbOutPath, out dbHandle);

			if (res != MsiErrors.ERROR_SUCCESS) {
				Dispose(false);
				MsiInstaller.ThrowMsiException(res);
			}
		}

		~MsiDatabase() {
			Dispose(false);
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The query is sent to MsiDatabaseOpenView in the MsiView constructor, so a bad query
		/// throws here rather than at Execute.
		/// </summary>
		public MsiView OpenView(string sqlQuery) {
			return new MsiView(dbHandle, sqlQuery);
		}

		/// <summary>
		/// Merges sourceDB's tables into this database, passing errorTable as the table name
		/// argument. A column mismatch comes back as ERROR_DATATYPE_MISMATCH and throws.
		/// </summary>
		public void Merge(MsiDatabase sourceDB, string errorTable) {
			MsiErrors res = (MsiErrors) MsiAPI.MsiDatabaseMerge(dbHandle, sourceDB.dbHandle, errorTable);

			if (res != MsiErrors.ERROR_SUCCESS)
				MsiInstaller.ThrowMsiException(res);
		}

		public void Commit() {
			MsiErrors res = (MsiErrors) MsiAPI.MsiDatabaseCommit(dbHandle);

			if (res != MsiErrors.ERROR_SUCCESS)
				MsiInstaller.ThrowMsiException(res);
		}

		/// <summary>
		/// The disposing flag is not read, so both paths only close the handle.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			MsiAPI.MsiCloseHandle(dbHandle);
		}
	}

	/// <summary>
	/// Every import returns a status code as uint, which callers cast to MsiErrors before checking
	/// it.
	/// </summary>
	class MsiAPI {
		[DllImport("msi.dll", SetLastError=true)]
		internal static extern uint MsiOpenDatabase(string szDatabasePath, string szPersist, out IntPtr phDatabase);

		[DllImport("msi.dll", SetLastError=true)]
		internal static extern uint MsiOpenDatabase(string szDatabasePath, uint uiMode, out IntPtr phDatabase);

		[DllImport("msi.dll", SetLastError=true)]
		internal static extern uint MsiCloseHandle(IntPtr hAny);

		[DllImport("msi.dll", SetLastError=true)]
		internal static extern uint MsiDatabaseOpenView(IntPtr hDatabase, string szQuery, out IntPtr phView);

		[DllImport("msi.dll", SetLastError=true)]
		internal static extern uint MsiViewExecute(IntPtr hView, IntPtr hRecord);

		[DllImport("msi.dll", SetLastError=true)]
		internal static extern IntPtr MsiCreateRecord(uint cParams);

		[DllImport("msi.dll", SetLastError=true)]
		internal static extern uint MsiViewFetch(IntPtr hView, out IntPtr phRecord);

		/// <summary>
		/// GetString uses this overload with an empty buffer only to learn the value's length.
		/// </summary>
		[DllImport("msi.dll", SetLastError=true)]
		internal static extern uint MsiRecordGetString(IntPtr hRecord, uint iField, string szValueBuf, out int pcchValueBuf);

		[DllImport("msi.dll", SetLastError=true)]
		internal static extern uint MsiRecordGetString(IntPtr hRecord, uint iField, StringBuilder szValueBuf, out int pcchValueBuf);

		[DllImport("msi.dll", SetLastError=true)]
		internal static extern uint MsiRecordSetString(IntPtr hRecord, uint iField, string szValue);

		[DllImport("msi.dll", SetLastError=true)]
		internal static extern uint MsiDatabaseCommit(IntPtr hDatabase);

		[DllImport("msi.dll", SetLastError=true)]
		internal static extern uint MsiDatabaseMerge(IntPtr hDatabase, IntPtr hDatabaseMerge, string szTableName);
	}

	public class MsiView : IDisposable {
		IntPtr viewHandle;

		internal MsiView(IntPtr dbHandle, string sqlQuery) {
			MsiErrors res = (MsiErrors) MsiAPI.MsiDatabaseOpenView(dbHandle, sqlQuery, out viewHandle);

			if (res != MsiErrors.ERROR_SUCCESS) {
				Dispose(false);
				MsiInstaller.ThrowMsiException(res);
			}
		}

		~MsiView() {
			Dispose(false);
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void Execute() {
			Execute(null);
		}

		/// <summary>
		/// A null record means the query has no parameters, and IntPtr.Zero is passed in its place.
		/// </summary>
		public void Execute(MsiRecord sqlParams) {
			IntPtr recordHandle;
			if (sqlParams == null)
				recordHandle = IntPtr.Zero;
			else
				recordHandle = sqlParams.recHandle;

			MsiErrors res = (MsiErrors) MsiAPI.MsiViewExecute(viewHandle, recordHandle);

			if (res != MsiErrors.ERROR_SUCCESS)
				MsiInstaller.ThrowMsiException(res);
		}

		/// <summary>
		/// Returns null when the view reports ERROR_NO_MORE_ITEMS, so callers loop until null. Each
		/// returned record wraps a newly fetched handle and owns it.
		/// </summary>
		public MsiRecord Fetch() {
			IntPtr recHandle;
			MsiErrors res = (MsiErrors) MsiAPI.MsiViewFetch(viewHandle, out recHandle);

			if (res == MsiErrors.ERROR_NO_MORE_ITEMS) return null;

			if (res != MsiErrors.ERROR_SUCCESS)
				MsiInstaller.ThrowMsiException(res);

			return new MsiRecord(recHandle);
		}

		protected virtual void Dispose(bool disposing) {
			MsiAPI.MsiCloseHandle(viewHandle);
		}
	}

	public class MsiRecord : IDisposable {
		/// <summary>
		/// Internal so that MsiView.Execute can pass it to MsiViewExecute.
		/// </summary>
		internal IntPtr recHandle;

		internal MsiRecord(uint numFields) {
			recHandle = MsiAPI.MsiCreateRecord(numFields);
		}

		/// <summary>
		/// Takes the handle from MsiViewFetch as is, and Dispose later closes it.
		/// </summary>
		internal MsiRecord(IntPtr recHandle) {
			this.recHandle = recHandle;
		}

		~MsiRecord() {
			Dispose(false);
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Reads a field in two calls: the first sizes the buffer, the second copies the text.
		/// </summary>
		public string GetString(uint field) {
			int bufferSize;
			MsiErrors res = (MsiErrors) MsiAPI.MsiRecordGetString(recHandle, field, string.Empty, out bufferSize);

			// ERROR_MORE_DATA is the expected answer to the empty buffer, so it is accepted along
			// with success.
			if (res != MsiErrors.ERROR_MORE_DATA && res != MsiErrors.ERROR_SUCCESS)
				MsiInstaller.ThrowMsiException(res);

			// The capacity takes the reported length, then the post-increment adds room for the
			// terminating null. For "abc", 3 becomes 4 before the second call.
			StringBuilder returnBuffer = new StringBuilder(bufferSize++);

			res = (MsiErrors) MsiAPI.MsiRecordGetString(recHandle, field, returnBuffer, out bufferSize);

			// At this point ERROR_MORE_DATA is no longer accepted and throws.
			if (res != MsiErrors.ERROR_SUCCESS)
				MsiInstaller.ThrowMsiException(res);

			return returnBuffer.ToString();
		}

		/// <summary>
		/// Used, for example, to fill a record made by CreateRecord before passing it to
		/// MsiView.Execute.
		/// </summary>
		public void SetString(uint field, string data) {
			MsiErrors res = (MsiErrors) MsiAPI.MsiRecordSetString(recHandle, field, data);

			if (res != MsiErrors.ERROR_SUCCESS)
				MsiInstaller.ThrowMsiException(res);
		}

		protected virtual void Dispose(bool disposing) {
			MsiAPI.MsiCloseHandle(recHandle);
		}
	}

	public class MsiInstaller {
		/// <summary>
		/// Opens an MsiDatabase in the given mode and throws if the open fails.
		/// </summary>
		public static MsiDatabase OpenDatabase(string dbPath, MsiDatabase.DatabaseMode mode) {
			return new MsiDatabase(dbPath, mode);
		}

		public static MsiDatabase OpenDatabase(string dbPath, string dbOutPath) {
			return new MsiDatabase(dbPath, dbOutPath);
		}

		public static MsiRecord CreateRecord(uint numFields) {
			return new MsiRecord(numFields);
		}

		internal static void ThrowMsiException(MsiErrors error) {
			// Every failure code throws; one not listed here throws with its number.
			switch (error) {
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

				// Reached from GetString only when the second, sized call still reports more data.
				case MsiErrors.ERROR_MORE_DATA:
					throw new Exception("The provided buffer was too small.");

				case MsiErrors.ERROR_DATATYPE_MISMATCH:
					throw new Exception("The tables of the two databases have different columns.");

				default:
					throw new Exception("Windows Installer error " + (uint) error + ".");
			}
		}
	}

	/// <summary>
	/// Status codes returned by the msi.dll calls above. Codes not named here still reach
	/// ThrowMsiException's default case.
	/// </summary>
	enum MsiErrors : uint {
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
	}
}
