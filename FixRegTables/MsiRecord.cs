using System;
using System.Text;

namespace FixRegTables
{
	public class MsiRecord : IDisposable
	{
		internal IntPtr recHandle = IntPtr.Zero;

		// Create a new record with no data.
		internal MsiRecord(uint numFields)
		{
			recHandle = MsiAPI.MsiCreateRecord(numFields);
		}

		// Factory ctor to wrap an existing MSI record handle.
		internal MsiRecord(IntPtr recHandle)
		{
			this.recHandle = recHandle;
		}

		// The default resource cleanup.
		~MsiRecord()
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

		// Does not support streams or strings containing nulls.
		public string GetString(uint field)
		{
			int stringLength;
			// This first call passes an empty buffer only to learn the length. ERROR_MORE_DATA is
			// the expected result for a non-empty field.
			MsiErrors stringError = (MsiErrors)MsiAPI.MsiRecordGetString(
				recHandle,
				field,
				string.Empty,
				out stringLength);

			if (stringError != MsiErrors.ERROR_MORE_DATA
				&& stringError != MsiErrors.ERROR_SUCCESS)
			{
				MsiInstaller.ThrowMsiException(stringError);
			}

			// The capacity gets the reported length, while the incremented length leaves room for
			// the terminating null in the second call.
			StringBuilder dataBuf = new StringBuilder(stringLength++);
			stringError = (MsiErrors)MsiAPI.MsiRecordGetString(
				recHandle,
				field,
				dataBuf,
				out stringLength);
			if (stringError != MsiErrors.ERROR_SUCCESS)
			{
				MsiInstaller.ThrowMsiException(stringError);
			}

			return dataBuf.ToString();
		}

		public void SetString(uint field, string data)
		{
			MsiErrors dataError = (MsiErrors)MsiAPI.MsiRecordSetString(recHandle, field, data);
			if (dataError != MsiErrors.ERROR_SUCCESS)
			{
				MsiInstaller.ThrowMsiException(dataError);
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			MsiAPI.MsiCloseHandle(recHandle);
			recHandle = IntPtr.Zero;
		}
	}
}
