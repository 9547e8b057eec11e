/*
 * Opens a compound-storage help file read-only through a COM storage manager and answers questions
 * about its contents. The constructor opens the root storage, and the other members walk its
 * sub-storages by slash-separated paths. Sub-storages opened while walking are kept in a shared
 * cache keyed by path, and the help-file listing fills that same cache. The table-of-contents text
 * and its parsed XML are each loaded on first request and then reused, and an HTML page's title is
 * found by scanning its stream in chunks.
 */
using Havana;
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using System.Collections;
using Microsoft.Win32;

namespace HelpLibrary
{
    public class HxSManager
    {
        /// <summary>
        /// Native export used to create the storage manager from an explicit DLL path when normal
        /// COM activation fails.
        /// </summary>
        [DllImport("HelpLibraryHelper.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr CreateObject(string path, ref Guid clsid);

        private string hxsPath;

        private string hxsName;

        private IStorage hxsStorage;

        /// <summary>
        /// Maps paths of the form "/dir/sub" to opened sub-storages; FindFileStorage and
        /// RecurseStorage both build keys this way, so either can reuse what the other opened.
        /// </summary>
        private Hashtable storageCache;

        /// <summary>
        /// Lazily built from hxtString by GetHxTDoc and reused afterwards.
        /// </summary>
        private XmlDocument hxtDoc;

        private string hxtString;

        #region HxSManager

        public HxSManager(string hxsPath)
        {
            // Any failure in the steps below, including creating the storage manager, surfaces as
            // one generic exception without the underlying error attached.
            try
            {
                // Get an instance of the storage service manager
                IITStorageMgrEx sm = this.GetStorageManager();
                string strPwd ="";
                // get the root storage via OpenStorage
                sm.StgOpenStorage(
                    hxsPath,
                    null,
                    (STGM.READ | STGM.SHARE_DENY_WRITE),
                    ref strPwd,
                    0,
                    out hxsStorage);

                // cache the hxs file path
                this.hxsPath = hxsPath;

                // cache the HxS storage name
                this.hxsName = Path.GetFileNameWithoutExtension(hxsPath);

                // set up our storage cache
                this.storageCache = new Hashtable(200);
            }
            catch
            {
                throw new Exception("Unable to open HxS storage.");
            }
        }

        public string GetHxTString()
        {
            // The text is read once; later calls return the cached string even if the storage
            // changes.
            if (hxtString == null)
            {
                // read all the stream from the HxT stream
                IEnumStatStg enumerator;

                // Only the root level is enumerated, so the first root element whose name ends in
                // .HXT is used.
                hxsStorage.EnumElements(0, new IntPtr(0), 0, out enumerator);
                hxtString = ReadTextFileFromStorage(hxsStorage, this.FindHxT(enumerator)); 
            }
            return hxtString;
        }

        public XmlDocument GetHxTDoc()
        {
            if (hxtDoc == null)
            {
                hxtDoc = this.HxTToXmlDocument(this.GetHxTString());
            }
            return hxtDoc;
        }

        /// <summary>
        /// The directory part of the path selects the sub-storage, and the file name alone names
        /// the stream inside it; for example "html/a.htm" opens stream "a.htm" in storage "/html".
        /// </summary>
        public string GetHtmlTitle(string path)
        {
            IStorage storage = this.FindFileStorage(path);
            return this.ReadHtmlTitleFromStorage(storage, Path.GetFileName(path));
        }

        public ArrayList GetHelpFilesList()
        {
            IEnumStatStg enumerator;
            hxsStorage.EnumElements(0, new IntPtr(0), 0, out enumerator);
            ArrayList helpFiles = new ArrayList();

            // Starts with an empty prefix, so every listed path begins with "/", as in
            // "/html/a.htm".
            this.RecurseStorage(enumerator, hxsStorage, "", helpFiles);
            return helpFiles;
        }

        public string FullPath
        {
            get
            {
                return hxsPath;
            }
        }

        public string Name
        {
            get
            {
                return hxsName;
            }
        }

        #endregion
        #region Helpers

        /// <summary>
        /// For "html/sub/page.htm" the parts are html, sub and page.htm; only the first two are
        /// walked, giving cache keys "/html" and "/html/sub", and the storage for "/html/sub" is
        /// returned. A path with no directory returns the root storage.
        /// </summary>
        private IStorage FindFileStorage(string path)
        {
            char[] separators = new char[] {'/', '\\'};
            string[] parts = this.GetPathParts(path, separators);
            string currPath = "";
            IStorage lastStorage = hxsStorage;

            // the last part of the path should be a file, so we exclude it
            for (int i = 0; i < parts.Length - 1; i++)
            {
                // A leading slash is always added, so "\html\x.htm" and "html/x.htm" share the
                // cache key "/html".
                currPath = currPath + "/" + parts[i];

                // check the cache
                IStorage currStorage = (IStorage)storageCache[currPath];

                if (currStorage == null)
                {
                    // Get the subdirectory and add it to the cache
                    string strPwd ="";
                    // Opening into lastStorage makes each step descend from the storage found at
                    // the previous step.
                    lastStorage.OpenStorage(
                        parts[i],
                        null,
                        (STGM.READ | STGM.SHARE_EXCLUSIVE),
                        ref strPwd,
                        0,
                        out lastStorage);

                    // add this storage to the cache
                    storageCache[currPath] = lastStorage;
                }
                else
                {
                    // get the cached storage as the last storage
                    lastStorage = currStorage;
                }
            }
            return lastStorage;
        }

        private STATSTG FindHxT(IEnumStatStg ppenum)
        {
            STATSTG fileEntry;
            uint numFetched;

            // visit each storage in the enumeration
            ppenum.Next(1, out fileEntry, out numFetched);
            while (numFetched > 0)
            {
                // ToUpper makes the extension check case-insensitive, so "toc.hxt" also matches.
                if (fileEntry.pwcsName.ToUpper().EndsWith(".HXT"))
                {
                    return fileEntry;
                }
                ppenum.Next(1, out fileEntry, out numFetched);
            }
            // Reached when the enumerator is exhausted without a match.
            throw new Exception(Path.GetFileName(hxsPath) + " doesn't contain an HxT file.");
        }

        unsafe private string ReadTextFileFromStorage(IStorage storage, STATSTG fileStatStg)
        {
            IStream fileStream;
            uint cbRead;
            byte[] b;

            // open the HxT stream     filename
            storage.OpenStream(fileStatStg.pwcsName, new IntPtr(0), STGM.READ, 0, out fileStream);
            // The buffer is sized from the size recorded in the enumeration entry, and the whole
            // stream is requested in one Read call.
            b = new byte[fileStatStg.cbSize];
            // The array is pinned so its address can be passed to the native Read without being
            // moved by the garbage collector.
            fixed (byte* c = b)
            {
                fileStream.Read(new IntPtr((void*)c), (uint)fileStatStg.cbSize, out cbRead);
            }

            // convert to a string: UTF-8, or the encoding that a byte order mark names
            string text = new StreamReader(new MemoryStream(b), true).ReadToEnd();

            // get rid of sequences of \" and replace them with single occurrences of "
            return text.Replace("\\\"", "\"");
        }

        private XmlDocument HxTToXmlDocument(string xml)
        {
            // Partly substitute for the invalid doctype tags in the HxT so the XML will load
            Regex re = new Regex(@"<\s*!DOCTYPE\s*HelpTOC\s*SYSTEM\s*['|""]ms-help://hx/resources/HelpTOC.DTD['|""]", RegexOptions.IgnoreCase);
            // Only the matched prefix is replaced, so the rest of the declaration, such as its
            // closing ">", remains after "<!DOCTYPE HelpTOC".
            xml = re.Replace(xml, "<!DOCTYPE HelpTOC");

            // convert the string to an XML document
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
            TextReader textReader = new StreamReader(stream, true);
            XmlDocument hxtDoc = new XmlDocument();
            // With no resolver the loader does not try to fetch external entities or DTDs.
            hxtDoc.XmlResolver = null;
            hxtDoc.Load(textReader);
            return hxtDoc;
        }

        unsafe private string ReadHtmlTitleFromStorage(IStorage storage, string htmlFile)
        {
            // The title group is greedy, so it spans from the first opening Title tag to the last
            // closing Title tag in the text read so far.
            Regex re = new Regex(@"<\s*Title\s*>(?<title>[\s|\S]*)<\s*/Title\s*>", RegexOptions.IgnoreCase);
            IStream fileStream;
            uint cbRead;
            StringBuilder sb = new StringBuilder();
            Match match = null;
            byte[] b;
            bool testedForMatch = false;

            // open the specified HTML stream
            storage.OpenStream(htmlFile, new IntPtr(0), STGM.READ, 0, out fileStream);
            // The stream is read in 400-byte chunks and the search stops as soon as a title is
            // found; a 1000-byte page with no title takes reads of 400, 400, 200 and 0 bytes.
            b = new byte[400];
            fixed (byte* c = b)
            {
                do
                {
                    fileStream.Read(new IntPtr((void*)c), 400, out cbRead);

                    // convert to a string
                    for (int i = 0; i < cbRead; i++) 
                    {
                        // Each byte becomes one char, so multi-byte encodings are not decoded and
                        // appear as separate characters in the result.
                        sb.Append(Convert.ToChar(b[i]));
                    }

                    // look for the HTML title
                    match = re.Match(sb.ToString());
                    testedForMatch = match.Success;
                }
                while (!testedForMatch && cbRead > 0);
            }
            if (Marshal.IsComObject(fileStream))
                Marshal.ReleaseComObject(fileStream);

            // A stream that ends without a complete Title element yields an empty string.
            if (!testedForMatch)
            {
                return "";
            }
            return match.Groups["title"].Value;
        }

        private string[] GetPathParts(string path, char[] separators)
        {
            string[] parts = path.Split(separators);    
            ArrayList trimmedParts = new ArrayList();
            foreach (string part in parts)
            {
                // remove empty ones
                if (part != "")
                {
                    trimmedParts.Add(part);
                }
            }
            return (string[])trimmedParts.ToArray(typeof(string));
        }

        private void RecurseStorage(IEnumStatStg ppenum, IStorage stg, string path, ArrayList helpFiles)
        {
            STATSTG fileEntry;
            uint numFetched;

            // visit each storage in the enumeration
            ppenum.Next(1, out fileEntry, out numFetched);
            while (numFetched > 0)
            {
                // Entries whose names begin with "$" are skipped along with everything beneath
                // them.
                if (!fileEntry.pwcsName.StartsWith("$"))
                {
                    string currPath = path + "/" + fileEntry.pwcsName;

                    switch ((uint)fileEntry.dwType)
                    {
                        // Lock-bytes and property entries are neither listed nor descended into.
                        case (uint)STGTY.STGTY_LOCKBYTES :
                        case (uint)STGTY.STGTY_PROPERTY :
                            break;

                        case (uint)STGTY.STGTY_STORAGE :
                            IStorage newStg;
                            string strPwd = "";
                            stg.OpenStorage(
                                fileEntry.pwcsName,
                                null,
                                (STGM.READ | STGM.SHARE_EXCLUSIVE),
                                ref strPwd,
                                0,
                                out newStg);

                            // add the storage to the cache
                            storageCache[currPath] = newStg;

                            // get the enumerator of the storage
                            IEnumStatStg newPpenum;
                            newStg.EnumElements(0, new IntPtr(0), 0, out newPpenum);

                            // recurse into the new storage
                            this.RecurseStorage(newPpenum, newStg, currPath, helpFiles);
                            break;

                        // Only streams are reported as help files, so storage names never appear
                        // in the list by themselves.
                        case (uint)STGTY.STGTY_STREAM :
                            // only add the path if it's a stream
                            helpFiles.Add(currPath);
                            break;
                    }
                }
                ppenum.Next(1, out fileEntry, out numFetched);
            }
        }

        private IITStorageMgrEx GetStorageManager()
        {
            IITStorageMgrEx sm = null;

            try
            {
                // Normal COM activation is tried first; the catch handles a class that is not
                // registered for direct creation.
                sm = new ITStorageMgrClass();
            }
            catch
            {
                // work-around for private DLL location
                Guid guid = typeof(ITStorageMgrClass).GUID;
                // The class GUID and the DLL path read from the registry let the native helper
                // create the object directly from that file.
                string path = GetHavanaDllPath();
                IntPtr pUnknown = CreateObject(path, ref guid);
                sm = (IITStorageMgrEx)Marshal.GetObjectForIUnknown(pUnknown);
            }
            return sm;
        }

        private String GetHavanaDllPath()
        {
            RegistryKey subKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\HTMLHelp\2.0\LocalReg\CLSID\{0A9007AA-4076-11D3-8789-0000F8105754}\InprocServer32");
            // Reads the key's default value, which holds the DLL path registered for the class.
            return (String)subKey.GetValue("");
        }

        #endregion
    }
}
