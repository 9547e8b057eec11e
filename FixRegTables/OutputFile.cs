/*
 * Fills the help registration tables of a merge module, opened in direct mode, from the
 * IntegrationWizard.xml file in the project's CollectionFiles folder. The constructor loads the
 * XML into one shared list of wizard values, then maps each File table row whose long name the XML
 * lists to its File key. Update merges in the help tables from a second module, commits, inserts
 * rows into the help tables, then either writes the XML's component GUIDs into the Component table
 * or writes the module's GUIDs back into the XML, and commits again. Every parameterized insert or
 * update goes through ExecuteQuery, which binds values to the query's ? markers.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;

namespace FixRegTables
{
	public class OutputFile
	{
		/// <summary>
		/// Positions in the ArrayList built by InitWizardData, which must add values in this same
		/// order: Namespace 0, Target 1, Description 2, ParentNamespaces 3 (a string[,]),
		/// SourceFilesList 4 (a string), FilterList 5 (a string[,]).
		/// </summary>
		private enum WizardDataIndexes
		{
			Namespace,
			Target,
			Description,
			ParentNamespaces,
			SourceFilesList,
			FilterList
		}

		private MsiDatabase _outputFileDB;
		private string _outputFilePath;
		private string _projectDir;
		private TextWriter _log;
		/// <summary>
		/// Long file name mapped to File table key, holding only names listed as source files in
		/// the XML; sorted by name.
		/// </summary>
		private SortedList _sourceFiles;
		/// <summary>
		/// Each source file name from the XML mapped to the one shared wizard list, so it serves
		/// both as the set IsSourceFile checks and as the per-file lookup.
		/// </summary>
		private Hashtable _wizardData;
		private ArrayList _mergeModuleWizardData;
		/// <summary>
		/// SourceFile nodes from the XML, kept so Update can pick a branch and FixUpComponentTable
		/// can read the component IDs.
		/// </summary>
		private XmlNodeList _components;

		public OutputFile(string outputFilePath, string projectDir, TextWriter log)
		{
			_log = log;
			_outputFilePath = outputFilePath;
			// A trailing backslash lets later code append folder and file names directly, e.g.
			// "Proj" becomes "Proj\" before "CollectionFiles\" is added.
			_projectDir = (projectDir.EndsWith("\\") ? projectDir : projectDir + "\\");
			log.WriteLine("Opening MSM file...");
			_outputFileDB = MsiInstaller.OpenDatabase(_outputFilePath, MsiDatabase.DatabaseMode.Direct);
			_wizardData = new Hashtable();
			// InitWizardData must run first: GetSourceFileKeys filters rows through IsSourceFile,
			// which reads _wizardData.
			InitWizardData();
			_sourceFiles = GetSourceFileKeys(_outputFileDB);
		}

		~OutputFile()
		{
			Dispose(false);
		}

		// This method is use to dipose of unmanaged resources and to
		// signal the GC that the destructor to an object does not
		// need to be called when it is collected.
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// Any exception is logged with the last MSI error text and not rethrown, so a failure at
		/// one step leaves the later steps undone, and the first commit has already stored the
		/// merged tables.
		/// </summary>
		public void Update()
		{
			try
			{
				MergeHelpTables();
				_outputFileDB.Commit();
				FixUpHelpNamespaceTable();
				FixUpHelpFileTable();
				FixUpHelpFileToNamespaceTable();
				FixUpHelpPluginTable();
				FixUpHelpFilterTable();
				FixUpHelpFilterToNamespaceTable();
				// The first SourceFile's ComponentID decides the direction: a non-empty value
				// means the XML holds the GUIDs to push into the module; an empty one means the
				// module's GUIDs are copied into the XML. With no SourceFile nodes neither step
				// runs.
				if (_components.Count > 0 && _components.Item(0).SelectSingleNode("ComponentID").InnerText != "")
				{
					//there are actually component ids that need to be set
					FixUpComponentTable();
				}
				else if(_components.Count > 0)
				{
					//there are no components just source files, fix-up the wizard file
					FixUpWizardFile();
				}

				_outputFileDB.Commit();
			}
			catch (Exception e)
			{
				_log.WriteLine();
				_log.WriteLine("ERROR: " + e.Message);
				_log.WriteLine(MsiInstaller.GetLastErrorMessage());
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (_outputFileDB != null)
			{
				_outputFileDB.Dispose();
			}
		}

		private void MergeHelpTables()
		{
			_log.WriteLine("Merging Help tables...");
			_log.WriteLine();

			// The help tables come from a fixed merge module in the project's CollectionFiles
			// folder.
			string helpTablesMSMPath = _projectDir + "CollectionFiles\\MSHelp2_RegTables__RTL_---_---.msm";

			// Starts null so the finally block disposes only a database that actually opened.
			MsiDatabase helpTablesDB = null;
			try
			{
				// Open the help tables database.
				helpTablesDB = MsiInstaller.OpenDatabase(
					helpTablesMSMPath,
					MsiDatabase.DatabaseMode.Direct);

				// Merge the output file into it. 
				_outputFileDB.Merge(
					helpTablesDB,
					"_MergeErrors");
			}
			// A failed merge reaches Update, which logs it and stops before any fix-up.
			finally
			{
				// Close it. 
				if (helpTablesDB != null)
				{
					// The help tables database is closed whether or not the merge threw, and the
					// exception still reaches Update.
					helpTablesDB.Dispose();
				}
			}
		}

		/// <summary>
		/// Creates an IntegrationWizard table keyed by Namespace, inserts one row from the wizard
		/// data with UseParentHxQ left unset, and lists the table in ModuleIgnoreTable.
		/// </summary>
		private void AddWizardTable()
		{
			string helpNamespace = (string)_mergeModuleWizardData[(int)WizardDataIndexes.Namespace];
			string helpTarget = (string)_mergeModuleWizardData[(int)WizardDataIndexes.Target];
			string helpDescription = (string)_mergeModuleWizardData[(int)WizardDataIndexes.Description];
			string helpSourceList = (string)_mergeModuleWizardData[(int)WizardDataIndexes.SourceFilesList];

			MsiView view = _outputFileDB.OpenView("CREATE TABLE IntegrationWizard (Namespace CHAR(72), Target CHAR(72), Description CHAR(72), UseParentHxQ CHAR(5), SourceFilesList CHAR PRIMARY KEY Namespace)");
			view.Execute();
			view.Dispose();

			ExecuteQuery("INSERT INTO IntegrationWizard (Namespace, Target, Description, SourceFilesList) VALUES (?, ?, ?, ?)", helpNamespace, helpTarget, helpDescription, helpSourceList);

			view = _outputFileDB.OpenView("INSERT INTO ModuleIgnoreTable (`Table`) VALUES ('IntegrationWizard')");
			view.Execute();
			view.Dispose();
		}

		/// <summary>
		/// FileName may hold "short|long"; the text after the last '|' is used, and with no '|'
		/// LastIndexOf gives -1, so Substring(0) keeps the whole name. Example:
		/// "HELP~1.HXS|Guide.HxS" yields "Guide.HxS". SortedList.Add throws if two rows share a
		/// long name that the XML lists.
		/// </summary>
		private SortedList GetSourceFileKeys(MsiDatabase db)
		{
			SortedList sourceFiles = new SortedList();
			MsiView filesView = db.OpenView("SELECT File, FileName FROM File");
			filesView.Execute();
			for (MsiRecord fetchResult = filesView.Fetch(); fetchResult != null; fetchResult = filesView.Fetch())
			{
				string fileName = fetchResult.GetString(2);
				fileName = fileName.Substring(fileName.LastIndexOf("|") + 1);
				if (IsSourceFile(fileName))
				{
					string key = fetchResult.GetString(1);
					sourceFiles.Add(fileName, key);
				}
				fetchResult.Dispose();
			}
			filesView.Dispose();
			
			return sourceFiles;
		}

		/// <summary>
		/// Reads the wizard XML into one list in WizardDataIndexes order; every file name maps to
		/// this same list object, so the source list and filters added after the loop are visible
		/// through each mapping. Each selected element must exist, since a missing one makes
		/// SelectSingleNode return null and InnerText throw.
		/// </summary>
		private void InitWizardData()
		{
			string collectionDir = _projectDir + "CollectionFiles\\";
			XmlDocument wizardDoc = new XmlDocument();
			wizardDoc.Load(collectionDir + "IntegrationWizard.xml");
			ArrayList wizardData = new ArrayList();
			wizardData.Add(wizardDoc.SelectSingleNode("IntegrationWizard/Namespace").InnerText);
			wizardData.Add(wizardDoc.SelectSingleNode("IntegrationWizard/Target").InnerText);
			wizardData.Add(wizardDoc.SelectSingleNode("IntegrationWizard/Description").InnerText);
			XmlNodeList parentNamespaces = wizardDoc.SelectNodes("IntegrationWizard/ParentNamespaces/ParentNamespace");
			// One row per ParentNamespace element, with columns Name, HxT and HxQ.
			string[,] parentNamespacesData = new string[parentNamespaces.Count, 3];
			int i = 0;
			foreach (XmlNode p in parentNamespaces)
			{
				parentNamespacesData[i, 0] = p.SelectSingleNode("Name").InnerText;
				parentNamespacesData[i, 1] = p.SelectSingleNode("HxT").InnerText;
				parentNamespacesData[i, 2] = p.SelectSingleNode("HxQ").InnerText;
				i++;
			}
			wizardData.Add(parentNamespacesData);
			string helpSourcesList = "";
			_components = wizardDoc.SelectNodes("IntegrationWizard/SourceFiles/SourceFile");
			foreach (XmlNode s in _components)
			{
				string fileName = s.SelectSingleNode("Name").InnerText;
				// A repeated name just stores the same list again.
				_wizardData[fileName] = wizardData;
				helpSourcesList = helpSourcesList + fileName + ";";
			}
			// Names are joined with ';' and the trailing one is cut, e.g. "a.HxS;b.HxC"; with no
			// source files the value is "".
			wizardData.Add(helpSourcesList.Length > 0 ? helpSourcesList.Substring(0, helpSourcesList.Length - 1) : "");
			XmlNodeList queryFilters = wizardDoc.SelectNodes("IntegrationWizard/Filters/Filter");
			string[,] queryFilterData = new string[queryFilters.Count, 2];
			i = 0;
			foreach (XmlNode s in queryFilters)
			{
				queryFilterData[i, 0] = s.SelectSingleNode("Query").InnerText;
				queryFilterData[i, 1] = s.SelectSingleNode("Description").InnerText;
				i++;
			}
			wizardData.Add(queryFilterData);
			_mergeModuleWizardData = wizardData;
		}

		private bool IsSourceFile(string fileName)
		{
			return _wizardData.Contains(fileName);
		}

		private void FixUpHelpNamespaceTable()
		{
			_log.WriteLine("Updating HelpNamespace table...");
			
			foreach (string key in _sourceFiles.GetKeyList())
			{
				// Extension checks are case-insensitive. NamespaceKey is the namespace with dots
				// replaced, e.g. "My.Help" becomes "My_Help"; the other tables apply the same
				// conversion so their keys join to this row.
				if (key.ToUpper().EndsWith(".HXC")) //found the HXC file -- update HelpNamespaceTable
				{
					ArrayList wizardData = (ArrayList)_wizardData[key];
					string ns = (string)wizardData[(int)WizardDataIndexes.Namespace];
					string description = (string)wizardData[(int)WizardDataIndexes.Description];
					string keyQuery = "INSERT INTO HelpNamespace (NamespaceKey, NamespaceName, File_Collection, Description) VALUES (?, ?, ?, ?)";
					_log.WriteLine("    " + keyQuery);
					ExecuteQuery(keyQuery, ns.Replace(".", "_"), ns, (string)_sourceFiles[key], description);
				}
			}
			_log.WriteLine();
		}

		private void FixUpHelpFileTable()
		{
			_log.WriteLine("Updating HelpFile table");
			// first, find the Query (hxq) and Examples (hxr) and the HxI file keys (if any)
			string hxqFileKey = "";
			string hxrFileKey = "";
			string hxiFileKey = "";
			foreach (string key in _sourceFiles.GetKeyList())
			{
				if (key.ToUpper().EndsWith(".HXQ"))
				{
					hxqFileKey = (string)_sourceFiles[key];
				}
				else if (key.ToUpper().EndsWith(".HXR"))
				{
					hxrFileKey = (string)_sourceFiles[key];
				}
			}

			foreach (string key in _sourceFiles.GetKeyList())
			{
				if (key.ToUpper().EndsWith(".HXS")) //found the HXS file -- update HelpFileTable
				{
					string hxsFileKey = (string)_sourceFiles[key];
					// "Guide.HxS" gives the key "Guide", and its HxI is matched as "GUIDE.HXI"
					// ignoring case.
					string helpFileKey = System.IO.Path.GetFileNameWithoutExtension(key); //should be key w/o the extension (hxs)
					// Returns "" when the lookup fails, so the row is still inserted with an empty
					// LangID.
					string helpFileLangID = GetHxSLangID(hxsFileKey);

					//find the HxI file
					hxiFileKey = "";
					foreach (string keyHxI in _sourceFiles.GetKeyList())
					{
						if (keyHxI.ToUpper() == (helpFileKey.ToUpper() + ".HXI"))
						{
							hxiFileKey = (string)_sourceFiles[keyHxI];
							break;
						}
					}
					string keyQuery = "INSERT INTO HelpFile (HelpFileKey, HelpFileName, LangID, File_HxS, File_HxI, File_HxQ, File_HxR, File_Samples) VALUES (?, ?, ?, ?, ?, ?, ?, '')";
					_log.WriteLine("    " + keyQuery);
					ExecuteQuery(keyQuery, helpFileKey, helpFileKey, helpFileLangID, hxsFileKey, hxiFileKey, hxqFileKey, hxrFileKey);
				}
			}
			_log.WriteLine();
		}

		private void FixUpHelpFileToNamespaceTable()
		{
			_log.WriteLine("Updating HelpFileToNamespace table...");
			foreach (string key in _sourceFiles.GetKeyList())
			{
				if (key.ToUpper().EndsWith(".HXS")) //found the HXS file -- update HelpFileToNamespaceTable
				{
					string helpFileKey = System.IO.Path.GetFileNameWithoutExtension(key);
					ArrayList wizardData = (ArrayList)_wizardData[key];
					string ns = (string)wizardData[(int)WizardDataIndexes.Namespace];
					string keyQuery = "INSERT INTO HelpFileToNamespace (HelpFile_, HelpNamespace_) VALUES (?, ?)";
					_log.WriteLine("    " + keyQuery);
					ExecuteQuery(keyQuery, helpFileKey, ns.Replace(".", "_"));
				}
			}
			_log.WriteLine();
		}

		private void FixUpHelpPluginTable()
		{
			_log.WriteLine("Updating HelpPlugin table...");
			foreach (string key in _sourceFiles.GetKeyList())
			{
				if (key.ToUpper().EndsWith(".HXT")) //found an HXT file -- update HelpPluginTable
				{
					string hxt = (string)_sourceFiles[key];
					string hxa = "";
					ArrayList wizardData = (ArrayList)_wizardData[key];
					string ns = (string)wizardData[(int)WizardDataIndexes.Namespace];
					string[,] pNamespaces = (string[,])wizardData[(int)WizardDataIndexes.ParentNamespaces];
					// One HelpPlugin row per parent namespace; with none, GetUpperBound(0) is -1
					// and no row is written. File_HxA is always empty.
					for (int i = 0; i <= pNamespaces.GetUpperBound(0); i++)
					{
						string pNamespace = pNamespaces[i,0];
						string pHxT = pNamespaces[i,1];
						string keyQuery = "INSERT INTO HelpPlugin (HelpNamespace_, HelpNamespace_Parent, File_HxT, File_HxA, File_ParentHxT) VALUES (?, ?, ?, ?, ?)";
						_log.WriteLine("    " + keyQuery);
						ExecuteQuery(keyQuery, ns.Replace(".", "_"), pNamespace, hxt, hxa, pHxT);
					}
				}
			}
			_log.WriteLine();
		}

		private void FixUpHelpFilterTable()
		{
			_log.WriteLine("Updating HelpFilter table...");
			string[,] filters = (string[,])_mergeModuleWizardData[(int)WizardDataIndexes.FilterList];
			for (int i = 0; i <= filters.GetUpperBound(0); i++)
			{
				// Keys are numbered by position, HIW_Filter_0, HIW_Filter_1 and so on;
				// FixUpHelpFilterToNamespaceTable rebuilds the same keys from the same list, which
				// is what links its rows to these.
				string filterKey = "HIW_Filter_" + i;
				string query = filters[i, 0];
				string description = filters[i, 1];
				string keyQuery = "INSERT INTO HelpFilter (FilterKey, Description, QueryString) VALUES (?, ?, ?)";
				_log.WriteLine("    " + keyQuery);
				ExecuteQuery(keyQuery, filterKey, description, query);
			}
			_log.WriteLine();
		}

		private void FixUpHelpFilterToNamespaceTable()
		{
			_log.WriteLine("Updating HelpFilterToNamespace table...");
			string[,] filters = (string[,])_mergeModuleWizardData[(int)WizardDataIndexes.FilterList];
			// All filters are tied to the single namespace from the wizard data.
			string ns = (string)_mergeModuleWizardData[(int)WizardDataIndexes.Namespace];
			for (int i = 0; i <= filters.GetUpperBound(0); i++)
			{
				string filterKey = "HIW_Filter_" + i;
				string keyQuery = "INSERT INTO HelpFilterToNamespace (HelpFilter_, HelpNamespace_) VALUES (?, ?)";
				_log.WriteLine("    " + keyQuery);
				ExecuteQuery(keyQuery, filterKey, ns.Replace(".", "_"));
			}
			_log.WriteLine();
		}

		private void FixUpComponentTable()
		{
			_log.WriteLine("Updating Component table...");

			// get a list of just the source file names mapped to their component ids
			SortedList sourceFiles = new SortedList();
			// Component_ is the Component table's key, not the GUID, which is why it is later used
			// in the WHERE clause.
			MsiView filesView = _outputFileDB.OpenView("SELECT Component_, FileName FROM File");
			filesView.Execute();
			for (MsiRecord fetchResult = filesView.Fetch(); fetchResult != null; fetchResult = filesView.Fetch())
			{
				string componentId = fetchResult.GetString(1);
				string fileName = fetchResult.GetString(2);
				fileName = fileName.Substring(fileName.LastIndexOf("|") + 1);
				// This maps each long file name to its Component table key. A name repeated in
				// another folder keeps the last row's key.
				sourceFiles[fileName] = componentId;
				fetchResult.Dispose();
			}
			filesView.Dispose();

			//update the component ids with the correct ones that match the component guid
			foreach (XmlNode wizardComponent in _components)
			{
				string fileName = wizardComponent.SelectSingleNode("Name").InnerText;

				// XML entries without a matching File row are skipped.
				if (sourceFiles.Contains(fileName))
				{
					string componentId = wizardComponent.SelectSingleNode("ComponentID").InnerText;

					//we have to update with the correct GUID
					string query = "UPDATE Component SET ComponentId=? WHERE Component=?";
					_log.WriteLine("    " + query);
					ExecuteQuery(query, componentId, (string)sourceFiles[fileName]);

				}
			}
			
			//done
			_log.WriteLine();
		}

		private void FixUpWizardFile()
		{
			_log.WriteLine("Updating IntegrationWizard.xml file...");

			// get a list of just the source file names mapped to their component ids
			SortedList sourceFiles = new SortedList();
			// Unlike FixUpComponentTable, this joins to Component so the value read is the GUID
			// itself; a repeated long name keeps the last row's GUID.
			MsiView filesView = _outputFileDB.OpenView("SELECT Component.ComponentId, File.FileName FROM File, Component WHERE File.Component_=Component.Component");
			filesView.Execute();
			for (MsiRecord fetchResult = filesView.Fetch(); fetchResult != null; fetchResult = filesView.Fetch())
			{
				string componentId = fetchResult.GetString(1);
				string fileName = fetchResult.GetString(2);
				fileName = fileName.Substring(fileName.LastIndexOf("|") + 1);
				sourceFiles[fileName] = componentId;
				fetchResult.Dispose();
			}
			filesView.Dispose();

			//update the xml file
			string collectionDir = _projectDir + "CollectionFiles\\";
			XmlDocument wizardDoc = new XmlDocument();
			// Keeps the file's original whitespace and layout when it is saved back over itself
			// below.
			wizardDoc.PreserveWhitespace = true;
			wizardDoc.Load(collectionDir + "IntegrationWizard.xml");
			XmlNodeList wizardComponents = wizardDoc.SelectNodes("IntegrationWizard/SourceFiles/SourceFile");
			foreach (XmlNode wizardComponent in wizardComponents)
			{
				string fileName = wizardComponent.SelectSingleNode("Name").InnerText;

				// Only listed files found in the module get their ComponentID replaced; the rest
				// keep their existing text.
				if (sourceFiles.Contains(fileName))
				{
					//we need to update the xml file with the correct component id
					wizardComponent.SelectSingleNode("ComponentID").InnerText = (string)sourceFiles[fileName];
				}
			}

			//save
			wizardDoc.Save(collectionDir + "IntegrationWizard.xml");
		}

		/// <summary>
		/// Looks up the Language column of one File row. No matching row makes Fetch return null
		/// and GetString throw; that error, like any other here, is logged and "" is returned.
		/// </summary>
		private string GetHxSLangID(string fileKey)
		{
			string hxsFileLangID = "";
			MsiView view = null;
			MsiRecord fetchResult = null;
			MsiRecord sqlParams = null;
			try
			{
				view = _outputFileDB.OpenView("SELECT Language FROM File WHERE File=?");
				sqlParams = new MsiRecord(1);
				sqlParams.SetString(1, fileKey);
				view.Execute(sqlParams);
				fetchResult = view.Fetch();
				hxsFileLangID = fetchResult.GetString(1);
			}
			catch (Exception e)
			{
				_log.WriteLine("ERROR: " + e.Message);
				_log.WriteLine(MsiInstaller.GetLastErrorMessage());
			}
			finally
			{
				if (view != null)
				{
					view.Dispose();
				}
				if (fetchResult != null)
				{
					fetchResult.Dispose();
				}
				if (sqlParams != null)
				{
					sqlParams.Dispose();
				}
			}
			return hxsFileLangID;
		}

		// Run a query whose ? markers are filled from the given values in order.
		private void ExecuteQuery(string query, params string[] values)
		{
			// The record holds one field per value; MSI record fields start at 1, hence i + 1
			// below. With no values the record has zero fields.
			MsiRecord sqlParams = new MsiRecord((uint)values.Length);
			MsiView view = null;
			try
			{
				for (int i = 0; i < values.Length; i++)
				{
					sqlParams.SetString((uint)(i + 1), values[i]);
				}
				// If OpenView throws, view stays null and only the record is disposed.
				view = _outputFileDB.OpenView(query);
				view.Execute(sqlParams);
			}
			finally
			{
				if (view != null)
				{
					view.Dispose();
				}
				sqlParams.Dispose();
			}
		}
	}
}
