// Stand-in for the help storage library "Havana" (ITStorage), which is not available here.
// It gives the members that HelpLibrary's HxSManager calls, and reads the same tree of
// storages and streams from an OLE compound file through OpenMcdf; the compiled help
// format itself can't be read here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using OpenMcdf;

/// <summary>
/// An entry's name, type (STGTY) and size. It stands outside the Havana namespace so that it is
/// found before System.Runtime.InteropServices.STATSTG, which HxSManager also has in scope.
/// </summary>
public struct STATSTG
{
	public string pwcsName;
	public uint dwType;
	public ulong cbSize;
}

namespace Havana
{
	[Flags]
	public enum STGM : uint
	{
		READ = 0x0,
		SHARE_EXCLUSIVE = 0x10,
		SHARE_DENY_WRITE = 0x20
	}

	public enum STGTY : uint
	{
		STGTY_STORAGE = 1,
		STGTY_STREAM = 2,
		STGTY_LOCKBYTES = 3,
		STGTY_PROPERTY = 4
	}

	public interface IStream
	{
		void Read(IntPtr pv, uint cb, out uint pcbRead);
	}

	public interface IEnumStatStg
	{
		void Next(uint celt, out STATSTG rgelt, out uint pceltFetched);
	}

	public interface IStorage
	{
		void OpenStream(string pwcsName, IntPtr reserved1, STGM grfMode, uint reserved2, out IStream ppstm);
		void OpenStorage(string pwcsName, IStorage pstgPriority, STGM grfMode, ref string snbExclude, uint reserved, out IStorage ppstg);
		void EnumElements(uint reserved1, IntPtr reserved2, uint reserved3, out IEnumStatStg ppenum);
	}

	public interface IITStorageMgrEx
	{
		void StgOpenStorage(string pwcsName, IStorage pstgPriority, STGM grfMode, ref string snbExclude, uint reserved, out IStorage ppstgOpen);
	}

	[Guid("0A9007AA-4076-11D3-8789-0000F8105754")]
	public class ITStorageMgrClass : IITStorageMgrEx
	{
		public void StgOpenStorage(string pwcsName, IStorage pstgPriority, STGM grfMode, ref string snbExclude, uint reserved, out IStorage ppstgOpen)
		{
			// Throws for a file that isn't a compound file.
			ppstgOpen = new CompoundStorage(RootStorage.OpenRead(pwcsName, StorageModeFlags.None));
		}
	}

	class CompoundStorage : IStorage
	{
		readonly Storage storage;

		public CompoundStorage(Storage storage)
		{
			this.storage = storage;
		}

		public void OpenStream(string pwcsName, IntPtr reserved1, STGM grfMode, uint reserved2, out IStream ppstm)
		{
			ppstm = new CompoundStream(storage.OpenStream(pwcsName));
		}

		public void OpenStorage(string pwcsName, IStorage pstgPriority, STGM grfMode, ref string snbExclude, uint reserved, out IStorage ppstg)
		{
			ppstg = new CompoundStorage(storage.OpenStorage(pwcsName));
		}

		public void EnumElements(uint reserved1, IntPtr reserved2, uint reserved3, out IEnumStatStg ppenum)
		{
			ppenum = new EntryEnumerator(storage.EnumerateEntries().GetEnumerator());
		}
	}

	class CompoundStream : IStream
	{
		readonly Stream stream;

		public CompoundStream(Stream stream)
		{
			this.stream = stream;
		}

		public void Read(IntPtr pv, uint cb, out uint pcbRead)
		{
			byte[] buffer = new byte[cb];
			int read = 0, n;
			while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0)
				read += n;
			Marshal.Copy(buffer, 0, pv, read);
			pcbRead = (uint)read;
		}
	}

	class EntryEnumerator : IEnumStatStg
	{
		readonly IEnumerator<EntryInfo> entries;

		public EntryEnumerator(IEnumerator<EntryInfo> entries)
		{
			this.entries = entries;
		}

		public void Next(uint celt, out STATSTG rgelt, out uint pceltFetched)
		{
			rgelt = new STATSTG();
			pceltFetched = 0;
			if (celt == 0 || !entries.MoveNext())
				return;
			rgelt.pwcsName = entries.Current.Name;
			rgelt.dwType = (uint)(entries.Current.Type == EntryType.Storage ? STGTY.STGTY_STORAGE : STGTY.STGTY_STREAM);
			rgelt.cbSize = (ulong)entries.Current.Length;
			pceltFetched = 1;
		}
	}
}
