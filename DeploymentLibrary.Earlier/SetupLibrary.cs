using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;
using EnvDTE;

using WizardLibrary;
using DeployPluginsLib;
using InstallerLibrary;

namespace DeploymentLibrary
{
#region DeploymentProject

	/// <summary>
	/// Handles the deployment project part of the integration.
	/// </summary>
	public class DeploymentProject
	{

		/// <summary>
		/// Kind of projects that can be added to the solution.
		/// </summary>
		public enum ProjectType
		{
			/// <summary>
			/// A Visual Studio installer project.
			/// </summary>
			Installer,
			/// <summary>
			/// A merge module.
			/// </summary>
			MergeModule
		}


		#region Private Members

		/// <summary>
		/// Type of project.
		/// </summary>
		private ProjectType projectType;

		/// <summary>
		/// Added deployment project.
		/// </summary>
		private Project proj;

		#endregion Private Members


		#region Constructors

		/// <summary>
		/// Initializes a new deployment project or merge module project 
		/// from a template to be part of the wizard project.
		/// </summary>
		/// <param name="baseWizard">Wizard library of the collection wizard.</param>
		public DeploymentProject(WizardLibrary.WizardLibrary baseWizard)
		{
			// Read type of project.
			string projType;
			
			try
			{
				// A missing key yields null instead of throwing, and null is then treated as a
				// merge module below; only a value that is not a string ends up here.
				projType = (string) baseWizard.customData["ProjectType"];
			}
			catch
			{
				throw new System.SystemException("Missing 'ProjectType' from baseWizard.customData");
			}

			// Get solution.
			Solution solution = baseWizard.application.Solution;

			string templatePath;

			// Any value other than "Installer" selects the merge module template.
			if (projType == "Installer")
			{
				projectType = ProjectType.Installer;
				// The templates are found relative to the Visual Studio install directory.
				templatePath = baseWizard.visualStudioInstallDirectory + @"..\Tools\Deployment\VsdProjects\setup.vdproj";
			}
			else
			{
				projectType = ProjectType.MergeModule;
				templatePath = baseWizard.visualStudioInstallDirectory + @"..\Tools\Deployment\VsdProjects\MergeModule.vdproj";
			}

			// Add project.
			solution.AddFromTemplate(templatePath, baseWizard.newProjectLocation, baseWizard.newProjectName + ".vdproj", true); 
		
			// Get project (calling AddFromTemplate does not return anything).
			for (int i = 1; i <= solution.Count; i++)
				if (solution.Item(i).Name == baseWizard.newProjectName)
				{
					proj = solution.Item(i);
					break;
				}
		}


		#endregion Constructors

		/// <summary>
		/// Checks if the given project is a deployment project.
		/// </summary>
		/// <param name="proj">Project to check.</param>
		/// <returns>True if project is a deployment project, otherwise false.</returns>
		public static bool IsDeploymentProject(Project proj)
		{
			IVsdDeployable deployment = null;

			try
			{
				// The cast throws for projects whose automation object does not implement
				// IVsdDeployable, and the catch turns that into false.
				deployment = (IVsdDeployable) proj.Object;
			}
			catch
			{
				// Not a deployment project.
			}
			return (deployment != null);
		}

		/// <summary>
		/// Checks if the given project is a project added by the integration wizard.
		/// </summary>
		/// <param name="proj">Project to check.</param>
		/// <returns>True if project is a project added by the integration wizard.</returns>
		public static bool IsWizardProject(Project proj)
		{	
			// Checked first because the plug-in lookups below cast proj.Object to IVsdDeployable.
			if (!IsDeploymentProject(proj))
				return false;

			// Check if we can find IntegrationWizard.xml in CollectionFiles directory.
			if (File.Exists(Path.GetDirectoryName(proj.FullName) + @"\CollectionFiles\" + "IntegrationWizard.xml"))
				return true;

			// Check for a wizard merge module.
			IVsdCollectionSubset plugins = ((IVsdDeployable) proj.Object).PlugIns;
			IVsdMergeModulePlugIn plugin = (IVsdMergeModulePlugIn) plugins.Item("MergeModule");

			// Each module's database is opened read-only and checked for an IntegrationWizard
			// table.
			foreach (IVsdModule module in plugin.Items)
				if (IsWizardMergeModule(module))
					return true;

			return false;
		}

		/// <summary>
		/// Adds missing registration merge modules to the given project.
		/// </summary>
		/// <param name="proj">Project to add merge modules to.</param>
		public static void AddMissingMergeModules(Project proj)
		{
			// Get registration merge modules.
			ArrayList registrationMergeModules = GetRegistrationMergeModules(proj);
		
			// Remove existing merge modules from list.
			IVsdCollectionSubset plugins = ((IVsdDeployable) proj.Object).PlugIns;
			IVsdMergeModulePlugIn plugin = (IVsdMergeModulePlugIn) plugins.Item("MergeModule"); 
			// Matching is by file name only, so a module already in the project from another
			// folder still counts as present and is not added twice.
			foreach (IVsdModule module in plugin.Items)
				foreach (string mm in registrationMergeModules)
					if (module.Name == Path.GetFileName(mm))
					{
						registrationMergeModules.Remove(mm);
						// Removing from the list being enumerated is only valid because the break
						// leaves the inner loop at once, so its enumerator is never advanced again
						// after the change.
						break;
					}

			// Add remaining merge modules.
			foreach (string mm in registrationMergeModules)
			{
				VsdModuleClass module = new VsdModuleClass();
				module.SourcePath = mm;

				plugin.Items.Add(module);
			}
		}


		/// <summary>
		/// Returns the added deployment project.
		/// </summary>
		public Project Project
		{
			get {return proj;}
		}


		#region Public Methods

		/// <summary>
		/// Adds source files to deployment project.
		/// </summary>
		/// <param name="sourceFiles">List with full paths to source files.</param>
		/// <param name="projType">Project type (do this on a deployment project instance).</param>
		public void AddSourceFiles(ArrayList sourceFiles, ProjectType projType)
		{
			// Get file plug-in.
			IVsdDeployable deployable = (IVsdDeployable) proj.Object;
			IVsdCollectionSubset plugins = deployable.PlugIns;

			// Get folder collection.
			IVsdFolderPlugIn folderPlugin = (IVsdFolderPlugIn) plugins.Item("Folder");
			IEnumerator enumFolder = folderPlugin.Items.GetEnumerator();

			string destDir = null;
			VsdFolder destFolder = null;

			// Installer projects put files in the application folder; merge modules use the
			// retargetable folder.
			if (projType == ProjectType.Installer)
				destDir = "Application Folder";
			else
				destDir = "Module Retargetable Folder";

			// Find correct folder.
			while (enumFolder.MoveNext())
			{
				destFolder = (VsdFolder) enumFolder.Current;
				
				if (destFolder.Name == destDir)
					break;
			}

			// Get file collection.
			IVsdFilePlugIn filePlugin = (IVsdFilePlugIn) plugins.Item("File");
			IVsdManagedCollection fileCollection = filePlugin.Items;

			foreach (string file in sourceFiles)
			{
				VsdFileClass f = new VsdFileClass();
				f.SourcePath = file;
				f.Folder = destFolder;
				// The target name is the part of the path after the last backslash or slash, e.g.
				// "C:\Help\a.HxS" gives "a.HxS".
				f.TargetName = (file.Substring(file.LastIndexOfAny(new char[] {'\\', '/'}) + 1));

				fileCollection.Add(f);
			}
		}

		/// <summary>
		/// Adds registration merge modules to deployment project.
		/// </summary>
		public void AddRegistrationMergeModules()
		{
			// Get merge module plugin.
			IVsdCollectionSubset plugins = ((IVsdDeployable) proj.Object).PlugIns;
			IVsdMergeModulePlugIn plugin = (IVsdMergeModulePlugIn) plugins.Item("MergeModule"); 
			IVsdManagedCollection collection = plugin.Items; 

			// Add registration merge modules.
			string[] mergeFiles = Registration.GetMergeFiles(proj);

			for (int i = 0; i < mergeFiles.Length; i++)
			{
				VsdModuleClass module = new VsdModuleClass();
				module.SourcePath = mergeFiles[i];

				collection.Add(module);
			}

			// Add registration tables merge module (only needed in installer project).
			if (projectType == ProjectType.Installer)
			{
				VsdModuleClass module = new VsdModuleClass();
				module.SourcePath = Registration.GetHelpRegistrationTables();

				collection.Add(module);
			}
		}

		#endregion Public Methods


		#region Private Methods

		/// <summary>
		/// Checks if the given merge module is created by the integration wizard 
		/// by checking for the existance of the IntegrationWizard table.
		/// </summary>
		/// <param name="mergeModule">Merge module to check.</param>
		/// <returns>True if merge module is created by the integration wizard, otherwise false.</returns>
		private static bool IsWizardMergeModule(IVsdModule mergeModule)
		{
			bool isWizardMergeModule = false;

			MsiDatabase database = null;
			MsiView view = null;
			
			try
			{
				database = MsiInstaller.OpenDatabase(mergeModule.SourcePath, MsiDatabase.DatabaseMode.ReadOnly);
				// Executing the query fails when the table is absent, so reaching the next line is
				// the proof that the module came from the wizard.
				view = database.OpenView("SELECT * FROM IntegrationWizard");
				view.Execute();
				isWizardMergeModule = true;
			}
			catch
			{
				// No table with given name, so this is not a wizard merge module.
			}
			finally
			{
				if (database != null)
					database.Dispose();
				
				if (view != null)
					view.Dispose();
			}

			return isWizardMergeModule;
		}

		/// <summary>
		/// Returns list of all registration merge modules for a given project (including merge module projects).
		/// </summary>
		/// <param name="proj">Project to retrieve merge modules for.</param>
		/// <returns>List of merge modules.</returns>
		private static ArrayList GetRegistrationMergeModules(Project proj)
		{
			// Holds each target id once; the project's own target comes first, then those found in
			// its merge modules.
			ArrayList targets = new ArrayList();	// List with all targets in project (including merge modules).
			
			// Add target for wizard project.
			string targetId = GetProjectTarget(proj);

			// Empty means no IntegrationWizard.xml; such an id is skipped so no lookup throws for
			// it.
			if ((targetId != "") && (!targets.Contains(targetId)))
				targets.Add(targetId);
			
			// Add targets for all merge modules.
			IVsdCollectionSubset plugins = ((IVsdDeployable) proj.Object).PlugIns;
			IVsdMergeModulePlugIn plugin = (IVsdMergeModulePlugIn) plugins.Item("MergeModule"); 

			foreach (IVsdModule module in plugin.Items)
			{
				targetId = GetMergeModuleTarget(module);
				// Modules without an IntegrationWizard table yield an empty id and add no target.
				if ((targetId != "") && (!targets.Contains(targetId)))
					targets.Add(targetId);
			}

			// Build merge module list from targets (avoids duplicates).
			ArrayList mergeModules = new ArrayList();

			// Several targets can list the same module path, so each path is added only once.
			foreach (string target in targets)
				foreach (string mm in Registration.GetMergeFiles(target))
					if (!mergeModules.Contains(mm))
						mergeModules.Add(mm);

			return mergeModules;
		}

		/// <summary>
		/// Retrieves target id from IntegrationWizard.xml located in the CollectionFiles
		/// directory of the wizard project.
		/// </summary>
		/// <param name="proj">Project to return target for.</param>
		/// <returns>The target id of the project.</returns>
		private static string GetProjectTarget(Project proj)
		{
			string targetId = "";

			// Open IntegrationWizard.xml.
			string wizardFileDir = Path.GetDirectoryName(proj.FullName) + @"\CollectionFiles\";

			if (File.Exists(wizardFileDir + "IntegrationWizard.xml"))
			{
				XmlDocument xmlDoc = new XmlDocument();
				// With no resolver, no DTDs or external entities referenced by the file are
				// fetched.
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(wizardFileDir + "IntegrationWizard.xml");
				// The file must have a WizardData/Target element; if it is missing,
				// SelectSingleNode returns null and reading InnerText throws.
				targetId = xmlDoc.SelectSingleNode("WizardData/Target").InnerText;
			}

			return targetId;
		}

		/// <summary>
		/// Retrieves target id from IntegrationWizard table in the
		/// given merge module.
		/// </summary>
		/// <param name="module">Module to retrieve target id from.</param>
		/// <returns>The target id of the merge module.</returns>
		private static string GetMergeModuleTarget(IVsdModule module)
		{
			string targetId = "";

			MsiDatabase database = null;
			MsiView view = null;
			MsiRecord rec = null;

			try
			{
				// Open merge module database.
				database = MsiInstaller.OpenDatabase(module.SourcePath, MsiDatabase.DatabaseMode.ReadOnly);
				view = database.OpenView("SELECT Target FROM IntegrationWizard");
				view.Execute();
				rec = view.Fetch();
				// Only the first row is read; a table with no rows leaves the record null, the
				// call throws, and the id stays empty.
				targetId = rec.GetString(1);
			}
			catch
			{
				// Module might not have wizard table.
			}
			finally
			{
				if (database != null)
					database.Dispose();

				if (view != null)
					view.Dispose();

				if (rec != null)
					rec.Dispose();
			}

			return targetId;
		}

		#endregion Private Methods

	}

#endregion DeploymentProject

#region Registration

	/// <summary>
	/// Contains information about the help collection's registration 
	/// needed by the deployment project.
	/// </summary>
	public class Registration
	{
		#region Private Members

		/// <summary>
		/// Indexes of the entries in the data for one target.
		/// </summary>
		private enum TargetDataIndexes
		{
			ParentNamespace,
			ParentNamespaceHxT,
			ParentNamespaceHxQ,

			/// <summary>
			/// List with full paths to merge modules.
			/// </summary>
			MergeModules
		}

		/// <summary>
		/// List containing data for each target.
		/// </summary>
		private static Hashtable registrationData;

		/// <summary>
		/// Full path to the registration tables merge module.
		/// </summary>
		private static string registrationTables;

		#endregion Private Members

		/// <summary>
		/// Default constructor.
		/// </summary>
		public Registration()
		{
		}

		/// <summary>
		/// Creates one-time datastructure.
		/// </summary>
		static Registration()
		{
			registrationData = new Hashtable();
			registrationTables = "";

			// Open registration.xml.
			Assembly assembly = Assembly.GetExecutingAssembly();
			string dir = Path.GetDirectoryName(assembly.Location) + @"\"; 
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(dir + @"Registration.xml");

			// Retrieve registration tables path.
			registrationTables = Path.GetFullPath(dir + xmlDoc.SelectSingleNode("RegistrationData/RegistrationTables").InnerText);

			// Retrieve target data.
			foreach (System.Xml.XmlNode entry in xmlDoc.SelectNodes("RegistrationData/Target"))
			{
				// Add order must follow TargetDataIndexes: the three namespace strings first, then
				// the merge module array last.
				ArrayList list = new ArrayList();

				list.Add(entry.SelectSingleNode("ParentNamespace").InnerText);
				list.Add(entry.SelectSingleNode("ParentNamespaceHxT").InnerText);
				list.Add(entry.SelectSingleNode("ParentNamespaceHxQ").InnerText);

				XmlNodeList nodes = entry.SelectNodes("MergeModules/Module");
				string[] mergeModules = new string[nodes.Count];

				int i = 0;
				foreach (XmlNode node in nodes)
					mergeModules[i++] = Path.GetFullPath(dir + node.InnerText);
				list.Add(mergeModules);

				// A repeated Id overwrites the earlier entry, so the last Target with a given Id
				// wins.
				registrationData[entry.SelectSingleNode("Id").InnerText] = list;
			}
		}


		#region Public Methods

		/// <summary>
		/// Get the full path to the registration tables merge module.
		/// </summary>
		/// <returns>Full path to registration tables.</returns>
		public static string GetHelpRegistrationTables()
		{
			return registrationTables;
		}

		/// <summary>
		/// Retrieves merge module list for the given project.
		/// </summary>
		/// <param name="proj">Project to retrieve data for.</param>
		/// <returns>List with full paths to merge modules</returns>
		public static string[] GetMergeFiles(Project proj)
		{
			// Uses the project's IntegrationWizard.xml, so it throws for projects without a known
			// target.
			return GetMergeFiles(GetTarget(proj));
		}


		/// <summary>
		/// Retrieves merge module list for the given target id.
		/// </summary>
		/// <param name="targetId">Target id to retrieve data for.</param>
		/// <returns>List with full paths to merge modules</returns>
		/// <exception cref="System.Exception">Target not found in list.</exception>
		public static string[] GetMergeFiles(string targetId)
		{
			// Hashtable returns null for an unknown key instead of throwing, so the null check
			// below is the only test for an unknown target id.
			ArrayList data = ((ArrayList) registrationData[targetId]);

			if (data == null)
				throw new System.Exception("Invalid target");

			// The entries are stored in the order of TargetDataIndexes, so the enum order must
			// match the Add calls in the static constructor.
			return ((string[]) data[(int) TargetDataIndexes.MergeModules]);
		}


		/// <summary>
		/// Retrieves parent namespace string for the given project.
		/// </summary>
		/// <param name="proj">Project to retrieve data for.</param>
		/// <returns>Requested string.</returns>
		public static string GetParentNamespace(Project proj)
		{
			// Throws "Invalid target" when the project has no readable target id.
			return GetParentNamespace(GetTarget(proj));
		}


		/// <summary>
		/// Retrieves parent namespace string for the given target id.
		/// </summary>
		/// <param name="targetId">Target id to retrieve data for.</param>
		/// <returns>Requested string.</returns>
		/// <exception cref="System.Exception">Target not found in list.</exception>
		public static string GetParentNamespace(string targetId)
		{
			ArrayList data = ((ArrayList) registrationData[targetId]);

			if (data == null)
				throw new System.Exception("Invalid target");

			return ((string) data[(int) TargetDataIndexes.ParentNamespace]);
		}


		/// <summary>
		/// Retrieves parent namespace string (in HxT format) for the given project.
		/// </summary>
		/// <param name="proj">Project to retrieve data for.</param>
		/// <returns>Requested string.</returns>
		public static string GetParentNamespaceHxT(Project proj)
		{
			return GetParentNamespaceHxT(GetTarget(proj));
		}


		/// <summary>
		/// Retrieves parent namespace string (in HxT format) for the given target.
		/// </summary>
		/// <param name="targetId">Target to retrieve data for.</param>
		/// <returns>Requested string.</returns>
		/// <exception cref="System.Exception">Target not found in list.</exception>
		public static string GetParentNamespaceHxT(string targetId)
		{
			ArrayList data = ((ArrayList) registrationData[targetId]);

			if (data == null)
				throw new System.Exception("Invalid target");

			return ((string) data[(int) TargetDataIndexes.ParentNamespaceHxT]);
		}

		/// <summary>
		/// Retrieves parent namespace string (in HxQ format) for the given project.
		/// </summary>
		/// <param name="proj">Project to retrieve data for.</param>
		/// <returns>Requested string.</returns>
		public static string GetParentNamespaceHxQ(Project proj)
		{
			return GetParentNamespaceHxQ(GetTarget(proj));
		}


		/// <summary>
		/// Retrieves parent namespace string (in HxQ format) for the given target.
		/// </summary>
		/// <param name="targetId">Target to retrieve data for.</param>
		/// <returns>Requested string.</returns>
		/// <exception cref="System.Exception">Target not found in list.</exception>
		public static string GetParentNamespaceHxQ(string targetId)
		{
			ArrayList data = ((ArrayList) registrationData[targetId]);

			if (data == null)
				throw new System.Exception("Invalid target");

			return ((string) data[(int) TargetDataIndexes.ParentNamespaceHxQ]);
		}

		#endregion Public Methods


		#region Private Methods

		/// <summary>
		/// Retrieves target id from IntegrationWizard.xml located in the CollectionFiles
		/// directory of the wizard project.
		/// </summary>
		/// <param name="proj">Project to return target for.</param>
		/// <returns>The target id of the project.</returns>
		private static string GetTarget(Project proj)
		{
			// Stays empty when the file or its Target node cannot be read, and GetMergeFiles then
			// throws "Invalid target" for the empty id.
			string targetId = "";

			// Open IntegrationWizard.xml.
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			
			try
			{
				xmlDoc.Load(Path.GetDirectoryName(proj.FullName) + @"\CollectionFiles\IntegrationWizard.xml");
				targetId = xmlDoc.SelectSingleNode("WizardData/Target").InnerText;
			}
			catch
			{
				// File not found.
			}

			return targetId;
		}

		#endregion Private Methods

	}

#endregion Registration

}
