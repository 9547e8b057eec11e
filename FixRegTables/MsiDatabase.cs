using System;

namespace FixRegTables
{
	public class MsiDatabase : IDisposable
	{
		// Enumeration of database open modes
		public enum DatabaseMode : uint
		{
			ReadOnly,
			Transact,
			Direct,
			Create,
			CreateDirect,
			PatchFile = 32
		}

		private IntPtr dbHandle = IntPtr.Zero;

		// Open a database of existing type.
		internal MsiDatabase(string dbPath, DatabaseMode mode)
		{
			MsiErrors dbError = (MsiErrors)MsiAPI.MsiOpenDatabase(dbPath, (uint)mode, out dbHandle);
			if (dbError != MsiErrors.ERROR_SUCCESS)
			{
				// Cleanup
				this.Dispose(false);

				// We couldn't open the database
				MsiInstaller.ThrowMsiException(dbError);
			}
		}

		// Create a new database.
		internal MsiDatabase(string dbPath, string dbOutPath)
		{
			// Passing a path as the persist argument makes Commit write the result to dbOutPath
			// rather than back to dbPath.
			MsiErrors dbError = (MsiErrors)MsiAPI.MsiOpenDatabase(dbPath, dbOutPath, out dbHandle);
			if (dbError != MsiErrors.ERROR_SUCCESS)
			{
				// Cleanup
				this.Dispose(false);

				// We couldn't open the database
				MsiInstaller.ThrowMsiException(dbError);
			}
		}

		// The default resource cleanup.
		~MsiDatabase()
		{
			this.Dispose(false);
		}

		// This method is use to dipose of unmanaged resources and to
		// signal the GC that the destructor to an object does not
		// need to be called when it is collected.
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		public MsiView OpenView(string sqlQuery)
		{
			// The view holds its own handle and must be disposed separately from this database.
			return new MsiView(dbHandle, sqlQuery);
		}

		// Merge one database into another, writing merge conflicts to errorTable.
		public void Merge(MsiDatabase sourceDB, string errorTable)
		{
			// Rows from sourceDB are merged into this database. Any conflict is recorded in
			// errorTable and makes the call fail, which throws here.
			MsiErrors mergeError = (MsiErrors)MsiAPI.MsiDatabaseMerge(dbHandle, sourceDB.dbHandle, errorTable);
			if (mergeError != MsiErrors.ERROR_SUCCESS)
			{
				MsiInstaller.ThrowMsiException(mergeError);
			}
		}

		// Write pending changes to the database on disk.
		public void Commit()
		{
			MsiErrors commitError = (MsiErrors)MsiAPI.MsiDatabaseCommit(dbHandle);
			if (commitError != MsiErrors.ERROR_SUCCESS)
			{
				MsiInstaller.ThrowMsiException(commitError);
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			MsiAPI.MsiCloseHandle(dbHandle);
			dbHandle = IntPtr.Zero;
		}
	}
}
