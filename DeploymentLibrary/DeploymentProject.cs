/*
 * Creates a Visual Studio setup or merge module project and fills it through the deployment
 * automation interfaces. The constructor adds the project from a template and keeps the resulting
 * Project, which every other method reads. It also loads Registration data from the folder that
 * holds this assembly. Each Add method takes a plugin collection from the project, creates new
 * deployment items as in-process COM objects through the shell's local registry, sets their
 * properties and adds them to that collection.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;

using DeployPluginsLib;

namespace DeploymentLibrary
{
	public class DeploymentProject
	{
		public enum ProjectType	
		{
			Installer = 0,
			MergeModule = 1
		}

		/// <summary>
		/// Set by the constructor to the solution item whose name equals the new project name; it
		/// stays null if no item matches.
		/// </summary>
		private Project proj;
		/// <summary>
		/// Loaded from Registration.xml next to this assembly; it supplies the merge module paths
		/// for AddRegistrationMergeModules.
		/// </summary>
		private Registration registration;

		public DeploymentProject(WizardLibrary.WizardLibrary baseWizard)
		{
			// Create the setup project and then get the object via its name
			Solution projsln = ((_DTE)baseWizard.application).Solution;
			String projfile;
			// Any value other than "Installer", including a missing key, selects the merge module
			// template. The path is built by plain concatenation, one level above the install
			// directory.
			if ((String) baseWizard.customData["ProjectType"] == "Installer")
				projfile = baseWizard.visualStudioInstallDirectory + "..\\Tools\\Deployment\\VsdProjects\\setup.vdproj";
			else
				projfile = baseWizard.visualStudioInstallDirectory + "..\\Tools\\Deployment\\VsdProjects\\MergeModule.vdproj";

			// Passing false for the last argument adds the project to the open solution instead of
			// replacing it.
			projsln.AddFromTemplate(projfile, baseWizard.newProjectLocation, baseWizard.newProjectName + ".vdproj", false);

			// Solution items are indexed from 1, which is why the loop runs up to and including
			// Count. The first matching name wins.
			for(int i=1;i <= projsln.Count;i++)
			{
				if(projsln.Item(i).Name == baseWizard.newProjectName)
				{
					proj = projsln.Item(i);
					break;
				}
			}

			// The registration file is looked up beside this assembly, not beside the new project.
			Assembly myAssembly = Assembly.GetExecutingAssembly();
			this.registration = new Registration(Path.GetDirectoryName(myAssembly.Location));
		}

		public Project Project
		{
			get{return proj;}
		}

		public void AddSourceFiles(WizardLibrary.WizardLibrary baseWizard)
		{
			// Get the project plugins 
			ArrayList files = (ArrayList)baseWizard.customData["SourceFiles"];
			IVsdCollectionSubset plugins = ((IVsdDeployable)proj.Object).PlugIns;
			
			// Fetch the Folder collection from the plugins collection subset
			IEnumerator folderEnum = ((IVsdFolderPlugIn)plugins.Item("Folder")).Items.GetEnumerator();
			
			// If no folder has this name, targetFolder ends as the last folder enumerated, or null
			// when there are no folders.
			String targetDir = "Module Retargetable Folder";

			VsdFolder targetFolder = null;
			
			while (folderEnum.MoveNext())
			{
				targetFolder = (VsdFolder)folderEnum.Current;
				if (targetFolder.Name == targetDir)
				{
					break;
				}
			}

			// Get Files collection
			IVsdManagedCollection vFileItems = ((IVsdFilePlugIn)plugins.Item("File")).Items;

			ILocalRegistry oLR = GetILocalRegistry(proj.DTE);
			IntPtr pUnk = IntPtr.Zero ;
			Guid cls = typeof(DeployPluginsLib.VsdFileClass).GUID;
			Guid iid = typeof(DeployPluginsLib.IVsdFile).GUID;
			IVsdFile vFile;

			foreach (String file in files)
			{
				// Each file gets its own new COM object; pUnk is overwritten on every pass.
				oLR.CreateInstance(cls, null, ref iid, (uint)CLSCTX.CLSCTX_INPROC_SERVER, out pUnk);
				vFile = (IVsdFile)Marshal.GetObjectForIUnknown(pUnk);
				vFile.SourcePath = file;
				vFile.Folder = targetFolder;
				// TargetName is the text after the last backslash or slash, so "C:\docs\a.hxs"
				// installs as "a.hxs". A path without either is kept whole.
				vFile.TargetName = file.Substring(file.LastIndexOfAny(new char[] {'\\', '/'}) + 1);
				// Adding the item to the managed collection is the step that puts the file into
				// the project.
				vFileItems.Add(vFile);
			}
		}

		public void AddRegistrationMergeModules()
		{
			// Get the project plugins 
			IVsdCollectionSubset plugins = ((IVsdDeployable)proj.Object).PlugIns;
			
			// Get merge modules collection
			IVsdManagedCollection vMergeModuleCollection = ((IVsdMergeModulePlugIn)plugins.Item("MergeModule")).Items;
			
			ILocalRegistry oLR = GetILocalRegistry(proj.DTE);
			IntPtr pUnk = IntPtr.Zero ;
			Guid cls = typeof(DeployPluginsLib.VsdModuleClass).GUID;
			Guid iid = typeof(DeployPluginsLib.IVsdModule).GUID;
			IVsdModule vMergeModule;

			String[] mergeFiles;
			// The target id is read from the project's CollectionFiles\IntegrationWizard.xml. If
			// that id is unreadable or not registered, this call throws.
			mergeFiles = this.registration.GetMergeFiles(proj);		

			// One merge module item is created per registered path, in the order Registration.xml
			// lists them.
			for(int i = 0;i < mergeFiles.Length; i++)
			{
				oLR.CreateInstance(cls, null, ref iid, (uint)CLSCTX.CLSCTX_INPROC_SERVER, out pUnk);
				vMergeModule = (IVsdModule)Marshal.GetObjectForIUnknown(pUnk);
				vMergeModule.SourcePath = mergeFiles[i];
				vMergeModuleCollection.Add(vMergeModule);
			}

		}

		/// <summary>
		/// Plugins come from the proj parameter, while the DTE and OutputProject come from the
		/// field. So the parameter's project receives the output of the wizard's project.
		/// </summary>
		public void AddProjectOutputGroups(Project proj)
		{
			// Get the project plugins 
			IVsdCollectionSubset plugins = ((IVsdDeployable)proj.Object).PlugIns;

			// Get Project Output plugin
			IVsdProjectOutputPlugIn vPlugin = (IVsdProjectOutputPlugIn)plugins.Item("ProjectOutput");
			// Get ProjectOutput collection
			IVsdManagedCollection vProjectOutputCollection = vPlugin.Items;														
			
			ILocalRegistry oLR = GetILocalRegistry(this.proj.DTE);
			IntPtr pUnk = System.IntPtr.Zero ;
			Guid cls = typeof(DeployPluginsLib.VsdProjectOutputGroupClass).GUID;
			Guid iid = typeof(DeployPluginsLib.IVsdProjectOutputGroup).GUID;
			oLR.CreateInstance(cls, null, ref iid, (uint)CLSCTX.CLSCTX_INPROC_SERVER, out pUnk);
			IVsdProjectOutputGroup vProjectOutput = (IVsdProjectOutputGroup)Marshal.GetObjectForIUnknown(pUnk);
												
			vProjectOutput.OutputConfig = "";
			// "Built" is the output group name for the project's primary build output.
			vProjectOutput.OutputGroup = "Built";

			//Set TARGETDIR folder as Target directory
			IVsdFolderPlugIn folderPlugin = (IVsdFolderPlugIn)plugins.Item("Folder");	
			IVsdManagedCollection folderCollection = folderPlugin.Items;
			IEnumerator folderEnum = folderCollection.GetEnumerator();
			while(folderEnum.MoveNext())
			{
				IVsdFolder folder = (IVsdFolder)folderEnum.Current;
				// The folder is chosen by its Property value, not by its display name. If no
				// folder matches, Folder is left unset.
				if (folder.Property == "TARGETDIR")
				{
					vProjectOutput.Folder = (VsdFolder)folder;
					break;
				}
			}

			// UniqueName identifies the source project within the solution.
			vProjectOutput.OutputProject = this.proj.UniqueName;
			vProjectOutputCollection.Add(vProjectOutput);
		}

		public void AddPostBuildCommand(WizardLibrary.WizardLibrary baseWizard)
		{
			String command;
			// Each path is wrapped in double quotes so that spaces survive. The $(...) macros are
			// expanded by the build.
			command = "\"$(ProjectDir)\\CollectionFiles\\FixRegTables.exe" + "\" \"$(BuiltOuputPath)\" \"$(ProjectDir)\\" + "\"";

			// Get the project plugins 
			IVsdCollectionSubset plugins = ((IVsdDeployable)proj.Object).PlugIns;
			
			// The post build event is on the module item in the plug-ins
			IVsdModulePlugIn modulePI = (IVsdModulePlugIn)plugins.Item("Module");
			// Assigning here replaces any post-build command already on the module.
			modulePI.PostBuildEvent = command;
		}

		private ILocalRegistry	GetILocalRegistry(EnvDTE.DTE dte)
		{
			IntPtr pUnk = System.IntPtr.Zero;
			Guid iid = typeof(ILocalRegistry).GUID;
			// The DTE object also implements the OLE IServiceProvider, so it can be cast to query
			// shell services.
			Microsoft.VisualStudio.OLE.Interop.IServiceProvider isp = (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte;
			// The interface GUID is passed as both the service id and the interface id.
			isp.QueryService(ref iid, ref iid, out pUnk);
			return (ILocalRegistry)Marshal.GetObjectForIUnknown(pUnk);
		}

	}
}
