using System;

namespace FixRegTables
{
	// MSI Views are opened on a database. Any number of views can be opened
	// on a database at any time. Prior to first fetch, an SQL query must
	// be prepared and executed.
	public class MsiView : IDisposable
	{
		private IntPtr viewHandle = IntPtr.Zero;

		// Construct a view on a database by opening it and preparing a view object.
		internal MsiView(IntPtr dbHandle, string sqlQuery)
		{
			// The handle is written even on failure, so Dispose(false) closes whatever was
			// returned before the exception leaves the constructor.
			MsiErrors viewError = (MsiErrors)MsiAPI.MsiDatabaseOpenView(dbHandle, sqlQuery, out viewHandle);
			if (viewError != MsiErrors.ERROR_SUCCESS)
			{
				// Cleanup
				this.Dispose(false);
				
				// We couldn't open the view
				MsiInstaller.ThrowMsiException(viewError);
			}
		}

		// The default resource cleanup.
		~MsiView()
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

		// Execute a view with no substitutions.
		public void Execute()
		{
			// A null record binds nothing, so this only works for queries without ? markers.
			this.Execute(null);
		}

		// Execute a view with substitutions.
		public void Execute(MsiRecord sqlParams)
		{
			IntPtr sqlParamsHandle;
			// A zero handle tells MsiViewExecute there are no parameters to bind.
			if (sqlParams == null)
			{
				sqlParamsHandle = IntPtr.Zero;
			}
			else
			{
				sqlParamsHandle = sqlParams.recHandle;
			}

			MsiErrors viewError = (MsiErrors)MsiAPI.MsiViewExecute(viewHandle, sqlParamsHandle);
			if (viewError != MsiErrors.ERROR_SUCCESS)
			{
				MsiInstaller.ThrowMsiException(viewError);
			}
		}

		/// <summary>
		/// Returns null once the rows run out. Each record returned owns its own handle, and the
		/// caller must dispose it.
		/// </summary>
		public MsiRecord Fetch()
		{
			IntPtr recHandle;
			MsiErrors viewError = (MsiErrors)MsiAPI.MsiViewFetch(viewHandle, out recHandle);
			if (viewError == MsiErrors.ERROR_NO_MORE_ITEMS)
			{
				// This is not an error condition
				return null;
			}
			else if (viewError != MsiErrors.ERROR_SUCCESS)
			{
				// We got a fetch error
				MsiInstaller.ThrowMsiException(viewError);
			}

			return new MsiRecord(recHandle);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The handle is cleared once closed, so a second call closes nothing.
			MsiAPI.MsiCloseHandle(viewHandle);
			viewHandle = IntPtr.Zero;
		}
	}
}
