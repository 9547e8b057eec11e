/*
 * Fills in the help registration tables of a deployment project's built .msi or .msm package from
 * integration wizard data, and keeps component GUIDs matched between that package and the
 * project's wizard XML file. The constructor finds the built package through the active
 * configuration and opens it. It then gathers wizard data, keyed by source file name, from the
 * project's CollectionFiles\IntegrationWizard.xml and from the IntegrationWizard table of each
 * consumed merge module. Package files whose long names appear in that data become the source
 * files. Update then, for a merge module only, merges in the registration tables and writes its
 * own IntegrationWizard table; it inserts HelpNamespace, HelpFile, HelpFileToNamespace and
 * HelpPlugin rows built from the source files, syncs component GUIDs in one direction and commits.
 * The open database is held until Dispose or the finalizer releases it.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using EnvDTE;
using DeployPluginsLib;
using InstallerLibrary;

namespace DeploymentLibrary
{
    public class OutputFile
    {
        /// <summary>
        /// Column numbers of the IntegrationWizard table start at 1 because MSI record fields are
        /// 1-based; their order matches the CREATE TABLE in AddWizardTable, which
        /// GetMergeModuleData reads back by position.
        /// </summary>
        private enum WizardTableColumns {Namespace = 1, Target, Description, UseParentHxQ, SourceFilesList};
        /// <summary>
        /// Positions in a wizard info ArrayList, which are 0-based. Lists read from a merge module
        /// hold only the first four entries; SourceFilesList exists only in the list from a
        /// MergeModule wizard file.
        /// </summary>
        private enum WizardDataIndexes {Namespace, Target, Description, UseParentHxQ, SourceFilesList};

        Project proj;
        MsiDatabase outputFileDB;
        string outputFilePath;
        /// <summary>
        /// Maps each long file name to its File table key, only for names found in wizardData;
        /// stays null for a project without wizard data.
        /// </summary>
        SortedList sourceFiles;
        /// <summary>
        /// Maps each source file name to its wizard info list; all files from one wizard file share
        /// a single list instance.
        /// </summary>
        Hashtable wizardData;
        /// <summary>
        /// Set only when the wizard file's ProjectType is MergeModule; AddWizardTable and the
        /// UseParentHxQ check read it.
        /// </summary>
        ArrayList mergeModuleWizardData;
        /// <summary>
        /// SourceFile nodes of the wizard file, or null when the project has no wizard file; Update
        /// uses them to pick the sync direction.
        /// </summary>
        XmlNodeList components;

        bool isWizardProject = false;

        public OutputFile(Project proj)
        {
            if (!DeploymentProject.IsDeploymentProject(proj)) 
                throw new Exception(proj.Name + " is not a deployment project.");
            this.proj = proj;
            // The path is resolved first because OpenDatabase needs it.
            outputFilePath = GetOutputFilePath();
            outputFileDB = MsiInstaller.OpenDatabase(outputFilePath, MsiDatabase.DatabaseMode.Direct);
            // Created before InitWizardData because both of its readers add to it.
            wizardData = new Hashtable();
            InitWizardData();
            // Source files are collected only when there is wizard data, since IsSourceFile
            // filters File rows by its keys.
            if (wizardData.Count > 0)
            {
                isWizardProject = true;
                sourceFiles = GetSourceFileKeys(outputFileDB);
            }
        }

        ~OutputFile() 
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Update()
        {
            // sourceFiles is null for such a project, so the FixUp methods below could not run.
            if (!isWizardProject)
                throw new Exception("Can't update a nonwizard project.");
            try
            {
                // Only a merge module output gets the registration tables merged in and an
                // IntegrationWizard table, which lets a consuming project read the wizard data
                // back.
                if (outputFilePath.ToUpper().EndsWith(".MSM"))
                {
                    MergeHelpTables();
                    AddWizardTable();
                }

                FixUpHelpNamespaceTable();
                FixUpHelpFileTable();
                FixUpHelpFileToNamespaceTable();
                FixUpHelpPluginTable();

                // Only the first SourceFile decides the direction. A non-empty ComponentID means
                // the wizard's GUIDs are pushed into the package. Otherwise the GUIDs the build
                // generated are written back into the wizard file.
                // A project with no wizard file of its own has no components to sync.
                if (components != null && components.Count > 0 && components.Item(0).SelectSingleNode("ComponentID").InnerText != "")
                    FixUpComponentTable();
                else if (components != null && components.Count > 0)
                    FixUpWizardFile();

                // Any exception above skips Commit, and the caller is told why.
                outputFileDB.Commit();
            }
            catch (Exception e)
            {
                // The package's file name is prefixed to the message, and the original exception
                // is kept as the inner one.
                throw new Exception(Path.GetFileName(outputFilePath) + " was not updated: " + e.Message, e);
            }
        }

        public bool IsWizardProject
        {
            get {return isWizardProject;}
        }

        /// <summary>
        /// Releases the package database on both the Dispose and the finalizer path; the disposing
        /// branch has nothing extra to free.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
            }
            if (outputFileDB != null)
                outputFileDB.Dispose();
        }

        private string GetOutputFilePath()
        {
            // Item(1) is the first output group, because the collection is 1-based.
            EnvDTE.OutputGroup outputGroup = this.proj.ConfigurationManager.ActiveConfiguration.OutputGroups.Item(1);
            string output = null;
            foreach (string fileURL in (object[]) outputGroup.FileURLs) 
            {
                if (fileURL.ToUpper().EndsWith(".MSI") || fileURL.ToUpper().EndsWith(".MSM"))
                {
                    output = fileURL.Substring(8);
                    break;
                }
            }
            return output;
        }

        private void MergeHelpTables()
        {
            string[] mergeFiles = Registration.GetMergeFiles(this.proj);
            string helpTables = Registration.GetHelpRegistrationTables();
            MsiDatabase mergeDB = null;
            try
            {
                // Merges the registration tables database into the package, passing _MergeErrors
                // as the error table name; any failure here is swallowed, so Update carries on.
                mergeDB = MsiInstaller.OpenDatabase(helpTables, MsiDatabase.DatabaseMode.Direct);
                outputFileDB.Merge(mergeDB, "_MergeErrors");
            }
            catch {}
            finally
            {
                if (mergeDB != null)
                    mergeDB.Dispose();
            }
        }

        private void AddWizardTable()
        {
            // Relies on mergeModuleWizardData, which is set only by a wizard file with ProjectType
            // MergeModule; otherwise this indexing throws and Update reports the package as not
            // updated.
            string theNamespace = (string) mergeModuleWizardData[(int) WizardDataIndexes.Namespace];
            string target = (string) mergeModuleWizardData[(int) WizardDataIndexes.Target];
            string description = (string) mergeModuleWizardData[(int) WizardDataIndexes.Description];
            string useParentHxQ = (string) mergeModuleWizardData[(int) WizardDataIndexes.UseParentHxQ];
            string sourceFilesList = (string) mergeModuleWizardData[(int) WizardDataIndexes.SourceFilesList];

            // Column order must match WizardTableColumns, since GetMergeModuleData in a consuming
            // project reads this table with SELECT * by position.
            MsiView view = outputFileDB.OpenView("CREATE TABLE IntegrationWizard (Namespace CHAR(72), Target CHAR(72), Description CHAR(72), UseParentHxQ CHAR(5), SourceFilesList CHAR PRIMARY KEY Namespace)");
            view.Execute();
            view.Dispose();

            // Writes the single row; SourceFilesList holds the names joined by semicolons, which
            // GetMergeModuleData splits apart again.
            ExecuteQuery("INSERT INTO IntegrationWizard (Namespace, Target, Description, UseParentHxQ, SourceFilesList) VALUES (?, ?, ?, ?, ?)",
                         theNamespace, target, description, useParentHxQ, sourceFilesList);

            // Listing the table in ModuleIgnoreTable keeps the merge from copying
            // IntegrationWizard into the consuming package.
            view = outputFileDB.OpenView("INSERT INTO ModuleIgnoreTable (`Table`) VALUES ('IntegrationWizard')");
            view.Execute();
            view.Dispose();
        }

        private SortedList GetSourceFileKeys(MsiDatabase db)
        {
            SortedList output = new SortedList();
            MsiView view = db.OpenView("SELECT File, FileName FROM File");
            view.Execute();
            MsiRecord record;
            while ((record = view.Fetch()) !=  null)
            {
                string fileName = record.GetString(2);
                // Keeps the long name after the last '|', e.g. HELPFI~1.HXS|Guide.HxS gives
                // Guide.HxS; a name with no '|' is kept whole, since LastIndexOf returns -1.
                fileName = fileName.Substring(fileName.LastIndexOf("|") + 1);
                if (IsSourceFile(fileName))
                {
                    string fileKey = record.GetString(1);
                    // SortedList.Add throws on a duplicate key, so two File rows with the same
                    // long name make the constructor fail.
                    output.Add(fileName, fileKey);
                }
                record.Dispose();
            }
            view.Dispose();
            return output;
        }

        private void InitWizardData()
        {
            // Merge module data is read second, so for a file name found in both sources, the
            // merge module's list overwrites the wizard file's.
            GetWizardFileData();
            GetMergeModuleData();
        }

        private void GetWizardFileData()
        {
            //check and see if it's in the wizard
            string collectionRoot = Path.GetDirectoryName(proj.FullName) + "\\CollectionFiles\\";
            if (File.Exists(collectionRoot + "IntegrationWizard.xml"))
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading fetches no external DTD or entity.
                doc.XmlResolver = null;
                doc.Load(collectionRoot + "IntegrationWizard.xml");
                // One list is shared by every file below, so the SourceFilesList added later also
                // appears in each file's entry.
                ArrayList wizardInfo = new ArrayList();
                // If any of these elements, or ProjectType, is missing, SelectSingleNode returns
                // null and the constructor throws.
                wizardInfo.Add(doc.SelectSingleNode("WizardData/Namespace").InnerText);
                wizardInfo.Add(doc.SelectSingleNode("WizardData/Target").InnerText);
                wizardInfo.Add(doc.SelectSingleNode("WizardData/Description").InnerText);
                wizardInfo.Add(doc.SelectSingleNode("WizardData/UseParentHxQ").InnerText);
                string sourceFilesList = "";
                components = doc.SelectNodes("WizardData/SourceFiles/SourceFile");
                foreach (XmlNode file in components)
                {
                    string fileName = file.SelectSingleNode("Name").InnerText;
                    wizardData[fileName] = wizardInfo;
                    sourceFilesList += fileName + ";";
                }
                if (doc.SelectSingleNode("WizardData/ProjectType").InnerText == "MergeModule")
                {
                    // Drops the trailing ';', e.g. Guide.HxS;Guide.HxC; becomes
                    // Guide.HxS;Guide.HxC. With no SourceFile nodes the string is empty and
                    // Substring throws.
                    wizardInfo.Add(sourceFilesList.Substring(0, sourceFilesList.Length - 1));
                    mergeModuleWizardData = wizardInfo;
                }
            }
        }

        private void GetMergeModuleData()
        {
            // Reaches the consumed merge modules through the project's MergeModule plug-in.
            IVsdDeployable deployable = (IVsdDeployable) proj.Object;
            IVsdCollectionSubset plugIns = deployable.PlugIns;
            IVsdMergeModulePlugIn mergeModulePlugIn = (IVsdMergeModulePlugIn) plugIns.Item("MergeModule");
            foreach (IVsdModule mergeModule in mergeModulePlugIn.Items)
            {
                MsiDatabase mergeModuleDB = null;
                MsiView view = null;
                MsiRecord record = null;
                try
                {
                    mergeModuleDB = MsiInstaller.OpenDatabase(mergeModule.SourcePath, MsiDatabase.DatabaseMode.Direct);
                    // A module without an IntegrationWizard table, or with no row in it, throws
                    // here and is skipped by the empty catch.
                    view = mergeModuleDB.OpenView("SELECT * FROM IntegrationWizard");
                    view.Execute();
                    record = view.Fetch();
                    ArrayList wizardInfo = new ArrayList();
                    wizardInfo.Add(record.GetString((uint) WizardTableColumns.Namespace));
                    wizardInfo.Add(record.GetString((uint) WizardTableColumns.Target));
                    wizardInfo.Add(record.GetString((uint) WizardTableColumns.Description));
                    wizardInfo.Add(record.GetString((uint) WizardTableColumns.UseParentHxQ));
                    // Each name in the semicolon list maps to this four-entry list; an empty list
                    // yields a single empty-string key.
                    string[] fileNames = Regex.Split(record.GetString((uint) WizardTableColumns.SourceFilesList), ";");
                    foreach (string fileName in fileNames)
                        wizardData[fileName] = wizardInfo;
                }
                catch {}
                finally
                {
                    if (mergeModuleDB != null)
                        mergeModuleDB.Dispose();
                    if (view != null)
                        view.Dispose();
                    if (record != null)
                        record.Dispose();
                }
            }
        }

        private bool IsSourceFile(string fileName)
        {
            // An exact, case-sensitive match against the Hashtable keys.
            return wizardData.Contains(fileName);
        }

        private void FixUpHelpNamespaceTable()
        {
            // Each .HXC source file yields one HelpNamespace row keyed by its namespace with dots
            // replaced by underscores, e.g. My.Help.Docs becomes My_Help_Docs; the other help
            // tables build the same key, so their rows link to this one.
            foreach (string fileName in sourceFiles.GetKeyList())
                if (fileName.ToUpper().EndsWith(".HXC"))
                {
                    ArrayList wizardInfo = (ArrayList) wizardData[fileName];
                    string theNamespace = (string) wizardInfo[(int) WizardDataIndexes.Namespace];
                    string description = (string) wizardInfo[(int) WizardDataIndexes.Description];
                    ExecuteQuery("INSERT INTO HelpNamespace (NamespaceKey, NamespaceName, File_Collection, Description) VALUES (?, ?, ?, ?)",
                        theNamespace.Replace(".", "_"), theNamespace, (string) sourceFiles[fileName], description);
                }
        }

        private void FixUpHelpFileTable()
        {
            // Keys stay empty when no such file exists; the samples key is never set.
            string hxqFileKey = "";
            string hxrFileKey = "";
            string samplesFileKey = "";
            // Keys come in sorted order, so if there are several .HXQ or .HXR files, the last one
            // in that order wins.
            foreach (string fileName in sourceFiles.GetKeyList())
                if (fileName.ToUpper().EndsWith(".HXQ"))
                    hxqFileKey = (string) sourceFiles[fileName];
                else if (fileName.ToUpper().EndsWith(".HXR"))
                    hxrFileKey = (string) sourceFiles[fileName];
            // Only the exact string True counts, and the parent's HxQ is used only when the
            // package has none of its own.
            if (hxqFileKey == "" && mergeModuleWizardData != null && (string) mergeModuleWizardData[(int) WizardDataIndexes.UseParentHxQ] == "True")
                hxqFileKey = Registration.GetParentNamespaceHxQ(this.proj);
            foreach (string fileName in sourceFiles.GetKeyList())
                if (fileName.ToUpper().EndsWith(".HXS"))
                {
                    string sourceFileKey = (string) sourceFiles[fileName];
                    // Guide.HxS gives key and name Guide, and Guide.hxi or GUIDE.HXI is matched
                    // case-insensitively as its index file.
                    string helpFileKey = Path.GetFileNameWithoutExtension(fileName);
                    string helpLangID = GetHxSLangID(sourceFileKey);
                    string hxiFileKey = "";
                    foreach (string hxiFileName in sourceFiles.GetKeyList())
                        if (hxiFileName.ToUpper() == helpFileKey.ToUpper() + ".HXI")
                        {
                            hxiFileKey = (string) sourceFiles[hxiFileName];
                            break;
                        }
                    ExecuteQuery("INSERT INTO HelpFile (HelpFileKey, HelpFileName, LangID, File_HxS, File_HxI, File_HxQ, File_HxR, File_Samples) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                        helpFileKey, helpFileKey, helpLangID, sourceFileKey, hxiFileKey, hxqFileKey, hxrFileKey, samplesFileKey);
                }
        }

        private void FixUpHelpFileToNamespaceTable()
        {
            // Links each .HXS file's help file key, its base name as in FixUpHelpFileTable, to the
            // namespace key from that file's own wizard data.
            foreach (string fileName in sourceFiles.GetKeyList())
                if (fileName.ToUpper().EndsWith(".HXS"))
                {
                    string helpFileKey = Path.GetFileNameWithoutExtension(fileName);
                    ArrayList wizardInfo = (ArrayList) wizardData[fileName];
                    string theNamespace = (string) wizardInfo[(int) WizardDataIndexes.Namespace];
                    ExecuteQuery("INSERT INTO HelpFileToNamespace (HelpFile_, HelpNamespace_) VALUES (?, ?)", helpFileKey, theNamespace.Replace(".", "_"));
                }
        }

        private void FixUpHelpPluginTable()
        {
            // The HxA key is left empty in every plug-in row.
            string hxAFileKey = "";
            foreach (string fileName in sourceFiles.GetKeyList())
                if (fileName.ToUpper().EndsWith(".HXT"))
                {
                    string hxTFileKey = (string) sourceFiles[fileName];
                    ArrayList wizardInfo = (ArrayList) wizardData[fileName];
                    string theNamespace = (string) wizardInfo[(int) WizardDataIndexes.Namespace];
                    // The target comes with the file's own wizard data, which a consumed module
                    // gives where the project has no wizard file.
                    string target = (string) wizardInfo[(int) WizardDataIndexes.Target];
                    // The parent namespace key and its HxT file are both looked up from the
                    // target.
                    string parentNamespaceKey = Registration.GetParentNamespace(target);
                    string parentNamespaceHxT = Registration.GetParentNamespaceHxT(target);
                    ExecuteQuery("INSERT INTO HelpPlugin (HelpNamespace_, HelpNamespace_Parent, File_HxT, File_HxA, File_ParentHxT) VALUES (?, ?, ?, ?, ?)",
                        theNamespace.Replace(".", "_"), parentNamespaceKey, hxTFileKey, hxAFileKey, parentNamespaceHxT);
                }
        }

        private void FixUpComponentTable()
        {
            // Maps each long file name to its Component key from the File table.
            SortedList fileToComponent = new SortedList();
            MsiView view = outputFileDB.OpenView("SELECT Component_, FileName FROM File");
            view.Execute();
            MsiRecord record;
            while ((record = view.Fetch()) != null)
            {
                string component = record.GetString(1);
                string fileName = record.GetString(2);
                fileName = fileName.Substring(fileName.LastIndexOf("|") + 1);
                // Files of the same long name in other folders don't stop the update.
                fileToComponent[fileName] = component;
                record.Dispose();
            }
            view.Dispose();
            // Copies each wizard SourceFile's ComponentID into the Component row of the package
            // file with the same long name; names absent from the package are skipped.
            foreach (XmlNode file in components)
            {
                string fileName = file.SelectSingleNode("Name").InnerText;
                if (fileToComponent.Contains(fileName))
                {
                    string componentID = file.SelectSingleNode("ComponentID").InnerText;
                    ExecuteQuery("UPDATE Component SET ComponentId=? WHERE Component=?", componentID, (string) fileToComponent[fileName]);
                }
            }
        }

        private void FixUpWizardFile()
        {
            SortedList fileToComponent = new SortedList();
            // The join maps each long file name to the ComponentId GUID of its component.
            MsiView view = outputFileDB.OpenView("SELECT Component.ComponentId, File.FileName FROM File, Component WHERE File.Component_=Component.Component");
            view.Execute();
            MsiRecord record;
            while ((record = view.Fetch()) != null)
            {
                string component = record.GetString(1);
                string fileName = record.GetString(2);
                fileName = fileName.Substring(fileName.LastIndexOf("|") + 1);
                // A later row with the same long name overwrites the earlier one.
                fileToComponent[fileName] = component;
                record.Dispose();
            }
            view.Dispose();
            string collectionRoot = Path.GetDirectoryName(proj.FullName) + "\\CollectionFiles\\";
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // The file is reloaded with whitespace preserved so that Save keeps its layout.
            doc.PreserveWhitespace = true;
            doc.Load(collectionRoot + "IntegrationWizard.xml");
            foreach (XmlNode file in doc.SelectNodes("WizardData/SourceFiles/SourceFile"))
            {
                string fileName = file.SelectSingleNode("Name").InnerText;
                if (fileToComponent.Contains(fileName))
                    file.SelectSingleNode("ComponentID").InnerText = (string) fileToComponent[fileName];
            }
            // The XML is saved here, before Update commits the package, so a failing Commit still
            // leaves the wizard file changed.
            doc.Save(collectionRoot + "IntegrationWizard.xml");
        }

        private string GetHxSLangID(string fileKey)
        {
            // Reads the Language column of the HxS's File row; if the view fails or finds no row,
            // the error is swallowed and an empty LangID is returned.
            string output = "";
            MsiView view = null;
            MsiRecord record = null;
            try
            {
                view = outputFileDB.OpenView("SELECT Language FROM File WHERE File='" + fileKey + "'");
                view.Execute();
                record = view.Fetch();
                output = record.GetString(1);
            }
            catch {}
            finally
            {
                if (view != null)
                    view.Dispose();
                if (record != null)
                    record.Dispose();
            }
            return output;
        }

        /// <summary>
        /// Runs a query whose ? markers take the given values in order.
        /// </summary>
        private void ExecuteQuery(string sqlQuery, params string[] values)
        {
            // The record gets one field per value; fields are 1-based, so values[0] fills field 1
            // and binds the first ? marker.
            MsiRecord record = MsiInstaller.CreateRecord((uint) values.Length);
            MsiView view = null;
            try
            {
                for (int i = 0; i < values.Length; i++)
                    record.SetString((uint) i + 1, values[i]);
                view = outputFileDB.OpenView(sqlQuery);
                // Errors propagate to Update; the record is always disposed, and the view only if
                // it was opened.
                view.Execute(record);
            }
            finally
            {
                if (view != null)
                    view.Dispose();
                record.Dispose();
            }
        }
   }
}
