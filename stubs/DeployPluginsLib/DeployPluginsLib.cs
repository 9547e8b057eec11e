// Stand-in for DeployPluginsLib, the deployment project automation library (not available
// here): the interfaces and classes that DeploymentLibrary calls, keeping a deployment
// project's folders, files, merge modules, project outputs and post-build event in memory.
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

namespace DeployPluginsLib
{
	public interface IVsdManagedCollection : IEnumerable
	{
		void Add(object item);
	}

	public interface IVsdCollectionSubset
	{
		/// <summary>The plug-in of the given name: "Folder", "File", "MergeModule", "ProjectOutput" or "Module".</summary>
		object Item(object index);
	}

	public interface IVsdDeployable
	{
		IVsdCollectionSubset PlugIns { get; }
	}

	public interface IVsdFolderPlugIn { IVsdManagedCollection Items { get; } }
	public interface IVsdFilePlugIn { IVsdManagedCollection Items { get; } }
	public interface IVsdMergeModulePlugIn { IVsdManagedCollection Items { get; } }
	public interface IVsdProjectOutputPlugIn { IVsdManagedCollection Items { get; } }

	public interface IVsdModulePlugIn
	{
		string PostBuildEvent { get; set; }
	}

	public interface IVsdFolder
	{
		string Name { get; }
		string Property { get; }
	}

	public interface IVsdFile
	{
		string SourcePath { get; set; }
		VsdFolder Folder { get; set; }
		string TargetName { get; set; }
	}

	public interface IVsdModule
	{
		string SourcePath { get; set; }
		string Name { get; }
	}

	public interface IVsdProjectOutputGroup
	{
		string OutputConfig { get; set; }
		string OutputGroup { get; set; }
		VsdFolder Folder { get; set; }
		string OutputProject { get; set; }
	}

	public class VsdFolder : IVsdFolder
	{
		private string name;
		private string property;

		public VsdFolder(string name, string property)
		{
			this.name = name;
			this.property = property;
		}

		public string Name { get { return name; } }
		public string Property { get { return property; } }
	}

	[Guid("6F5A3C2E-8C55-4C8B-9D5E-3A1A2F0D0E02")]
	public class VsdFileClass : IVsdFile
	{
		public string SourcePath { get; set; }
		public VsdFolder Folder { get; set; }
		public string TargetName { get; set; }
	}

	[Guid("6F5A3C2E-8C55-4C8B-9D5E-3A1A2F0D0E03")]
	public class VsdModuleClass : IVsdModule
	{
		public string SourcePath { get; set; }
		public string Name { get { return Path.GetFileName(SourcePath); } }
	}

	[Guid("6F5A3C2E-8C55-4C8B-9D5E-3A1A2F0D0E04")]
	public class VsdProjectOutputGroupClass : IVsdProjectOutputGroup
	{
		public string OutputConfig { get; set; }
		public string OutputGroup { get; set; }
		public VsdFolder Folder { get; set; }
		public string OutputProject { get; set; }
	}

	public class VsdManagedCollection : IVsdManagedCollection
	{
		private ArrayList items = new ArrayList();

		public void Add(object item)
		{
			items.Add(item);
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}

	/// <summary>One plug-in of a deployment project: a collection of items, and for "Module" the post-build event.</summary>
	public class VsdPlugIn : IVsdFolderPlugIn, IVsdFilePlugIn, IVsdMergeModulePlugIn, IVsdProjectOutputPlugIn, IVsdModulePlugIn
	{
		private VsdManagedCollection items = new VsdManagedCollection();

		public IVsdManagedCollection Items { get { return items; } }
		public string PostBuildEvent { get; set; }
	}

	/// <summary>
	/// The automation object of a setup project (folders "Application Folder", TARGETDIR, and
	/// "User's Desktop") or of a merge module ("Common Files Folder" and "Module Retargetable Folder").
	/// </summary>
	public class VsdDeployable : IVsdDeployable, IVsdCollectionSubset
	{
		private Hashtable plugIns = new Hashtable();

		public VsdDeployable(bool mergeModule)
		{
			foreach (string name in new string[] {"Folder", "File", "MergeModule", "ProjectOutput", "Module"})
				plugIns[name] = new VsdPlugIn();
			IVsdManagedCollection folders = ((VsdPlugIn)plugIns["Folder"]).Items;
			if (mergeModule)
			{
				folders.Add(new VsdFolder("Common Files Folder", "CommonFilesFolder"));
				folders.Add(new VsdFolder("Module Retargetable Folder", "NEWRETARGETABLEPROPERTY1"));
			}
			else
			{
				folders.Add(new VsdFolder("Application Folder", "TARGETDIR"));
				folders.Add(new VsdFolder("User's Desktop", "DesktopFolder"));
			}
		}

		public IVsdCollectionSubset PlugIns { get { return this; } }

		public object Item(object index)
		{
			return plugIns[index];
		}
	}
}
