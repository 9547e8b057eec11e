// Plain stand-in for Visual Studio, the host that starts the wizard and owns its projects; it
// is not rebuilt. Each class here answers, through a transparent proxy that casts to the EnvDTE,
// Shell and OLE interop interfaces, only the members that the project's code calls: each call
// goes to the stand-in's own public method of the same name (get_Solution, AddFromTemplate, ...).
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using DeployPluginsLib;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudioStandIn
{
	public abstract class StandIn : RealProxy, IRemotingTypeInfo
	{
		protected StandIn(Type type) : base(type) {}

		public string TypeName { get; set; }

		public bool CanCastTo(Type fromType, object o)
		{
			return true;
		}

		/// <summary>The object that the code sees: it casts to any interface.</summary>
		public object Proxy
		{
			get { return GetTransparentProxy(); }
		}

		public static T Of<T>(object proxy) where T : StandIn
		{
			return (T)RemotingServices.GetRealProxy(proxy);
		}

		public override IMessage Invoke(IMessage msg)
		{
			IMethodCallMessage call = (IMethodCallMessage)msg;
			object[] args = call.Args;
			foreach (MethodInfo method in GetType().GetMethods())
			{
				if (method.Name != call.MethodName || method.GetParameters().Length != args.Length)
					continue;
				try
				{
					object ret = method.Invoke(this, args);
					return new ReturnMessage(ret, args, args.Length, call.LogicalCallContext, call);
				}
				catch (TargetInvocationException e)
				{
					return new ReturnMessage(e.InnerException, call);
				}
			}
			return new ReturnMessage(new NotImplementedException("Visual Studio stand-in: " + call.MethodName), call);
		}
	}

	/// <summary>The DTE: its solution, the save prompt, and the shell's services.</summary>
	public class DteStandIn : StandIn
	{
		private SolutionStandIn solution;
		private LocalRegistryStandIn localRegistry = new LocalRegistryStandIn();

		public DteStandIn() : base(typeof(DTE))
		{
			solution = new SolutionStandIn(this);
		}

		public Solution get_Solution()
		{
			return (Solution)solution.Proxy;
		}

		public ItemOperations get_ItemOperations()
		{
			return (ItemOperations)Proxy;
		}

		/// <summary>As ItemOperations: the user saved.</summary>
		public vsPromptResult get_PromptToSave()
		{
			return vsPromptResult.vsPromptResultYes;
		}

		/// <summary>As the OLE IServiceProvider: gives ILocalRegistry.</summary>
		public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
		{
			ppvObject = IntPtr.Zero;
			if (guidService != typeof(ILocalRegistry).GUID)
				return unchecked((int)0x80004002);
			ppvObject = Marshal.GetIUnknownForObject(localRegistry.Proxy);
			return 0;
		}
	}

	/// <summary>ILocalRegistry: makes the DeployPluginsLib class whose class GUID is asked for.</summary>
	public class LocalRegistryStandIn : StandIn
	{
		public LocalRegistryStandIn() : base(typeof(ILocalRegistry)) {}

		public int CreateInstance(Guid clsid, object punkOuterIUnknown, ref Guid riid, uint dwFlags, out IntPtr ppvObj)
		{
			ppvObj = IntPtr.Zero;
			foreach (Type type in typeof(VsdFileClass).Assembly.GetTypes())
			{
				if (type.IsDefined(typeof(GuidAttribute), false) && type.GUID == clsid)
				{
					ppvObj = Marshal.GetIUnknownForObject(Activator.CreateInstance(type));
					return 0;
				}
			}
			return unchecked((int)0x80040154);
		}
	}

	public class SolutionStandIn : StandIn
	{
		private DteStandIn dte;
		private ArrayList projects = new ArrayList();

		public SolutionStandIn(DteStandIn dte) : base(typeof(Solution))
		{
			this.dte = dte;
		}

		/// <summary>A new solution: the projects of the old one are gone.</summary>
		public void Create(string Destination, string Name)
		{
			projects.Clear();
		}

		/// <summary>
		/// Adds a project named after ProjectName without ".vdproj", at Destination; its
		/// deployment object is a setup project for setup.vdproj, a merge module for
		/// MergeModule.vdproj, and none for other templates.
		/// </summary>
		public Project AddFromTemplate(string FileName, string Destination, string ProjectName, bool Exclusive)
		{
			if (Exclusive)
				projects.Clear();
			string template = FileName.Substring(FileName.LastIndexOfAny(new char[] {'\\', '/'}) + 1).ToLower();
			object deployable = null;
			if (template == "setup.vdproj" || template == "mergemodule.vdproj")
				deployable = new VsdDeployable(template == "mergemodule.vdproj");
			ProjectStandIn project = new ProjectStandIn(dte, Destination, ProjectName, deployable, template == "setup.vdproj" ? ".msi" : ".msm");
			projects.Add(project);
			return (Project)project.Proxy;
		}

		public int get_Count()
		{
			return projects.Count;
		}

		public Project Item(object index)
		{
			return (Project)((ProjectStandIn)projects[(int)index - 1]).Proxy;
		}
	}

	/// <summary>
	/// A project; it also stands for its configuration manager, active configuration, output
	/// groups and first output group, whose file is the project's built .msi or .msm.
	/// </summary>
	public class ProjectStandIn : StandIn
	{
		private DteStandIn dte;
		private string name;
		private string fullName;
		private string uniqueName;
		private object deployable;
		private string builtOutput;

		public ProjectStandIn(DteStandIn dte, string destination, string projectName, object deployable, string outputExtension) : base(typeof(Project))
		{
			this.dte = dte;
			this.name = projectName.EndsWith(".vdproj") ? projectName.Substring(0, projectName.Length - 7) : projectName;
			this.fullName = Path.Combine(destination, name + ".vdproj");
			this.uniqueName = Path.GetFileName(destination) + "\\" + name + ".vdproj";
			this.deployable = deployable;
			this.builtOutput = Path.Combine(Path.Combine(destination, "Debug"), name + outputExtension);
		}

		public string get_Name() { return name; }
		public string get_FullName() { return fullName; }
		public string get_UniqueName() { return uniqueName; }
		public object get_Object() { return deployable; }
		public DTE get_DTE() { return (DTE)dte.Proxy; }
		public ConfigurationManager get_ConfigurationManager() { return (ConfigurationManager)Proxy; }
		public Configuration get_ActiveConfiguration() { return (Configuration)Proxy; }
		public OutputGroups get_OutputGroups() { return (OutputGroups)Proxy; }
		public OutputGroup Item(object index) { return (OutputGroup)Proxy; }

		public object get_FileURLs()
		{
			return new object[] {"file:///" + builtOutput};
		}
	}

	/// <summary>
	/// A project item over a text file; it also stands for the window, document, text document
	/// and selection that WizardLibrary reaches through it. The file is rewritten at each edit.
	/// </summary>
	public class TextFileStandIn : StandIn
	{
		private string path;
		internal string text;
		private ArrayList points = new ArrayList();
		private int anchor;
		private int active;

		public TextFileStandIn(string path) : base(typeof(ProjectItem))
		{
			this.path = path;
			this.text = File.ReadAllText(path);
		}

		public Window Open(string ViewKind) { return (Window)Proxy; }
		public Document get_Document() { return (Document)Proxy; }
		public object Object(string ModelKind) { return Proxy; }
		public TextSelection get_Selection() { return (TextSelection)Proxy; }

		public TextPoint get_StartPoint()
		{
			return (TextPoint)NewPoint(0).Proxy;
		}

		internal EditPointStandIn NewPoint(int offset)
		{
			EditPointStandIn point = new EditPointStandIn(this, offset);
			points.Add(point);
			return point;
		}

		/// <summary>Where pattern is next found from offset on, or -1, as the find options ask.</summary>
		internal int Find(string pattern, int offset, int options)
		{
			StringComparison comparison = (options & (int)vsFindOptions.vsFindOptionsMatchCase) != 0 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			if ((options & (int)vsFindOptions.vsFindOptionsFromStart) != 0)
				offset = 0;
			for (int at = text.IndexOf(pattern, offset, comparison); at >= 0; at = text.IndexOf(pattern, at + 1, comparison))
			{
				if ((options & (int)vsFindOptions.vsFindOptionsMatchWholeWord) == 0 || (!IsWordChar(at - 1) && !IsWordChar(at + pattern.Length)))
					return at;
			}
			return -1;
		}

		private bool IsWordChar(int at)
		{
			return at >= 0 && at < text.Length && (char.IsLetterOrDigit(text[at]) || text[at] == '_');
		}

		public bool ReplacePattern(string Pattern, string Replace, int vsFindOptionsValue, ref TextRanges Tags)
		{
			bool found = false;
			for (int at = Find(Pattern, 0, vsFindOptionsValue); at >= 0; at = Find(Pattern, at + Replace.Length, vsFindOptionsValue & ~(int)vsFindOptions.vsFindOptionsFromStart))
			{
				text = text.Substring(0, at) + Replace + text.Substring(at + Pattern.Length);
				found = true;
			}
			File.WriteAllText(path, text);
			return found;
		}

		public void MoveToPoint(TextPoint Point, bool Extend)
		{
			active = Of<EditPointStandIn>(Point).offset;
			if (!Extend)
				anchor = active;
		}

		/// <summary>Deletes the selection, or Count characters after an empty one.</summary>
		public void Delete(int Count)
		{
			int start = Math.Min(anchor, active);
			int end = anchor == active ? Math.Min(text.Length, start + Count) : Math.Max(anchor, active);
			text = text.Substring(0, start) + text.Substring(end);
			foreach (EditPointStandIn point in points)
			{
				if (point.offset >= end)
					point.offset -= end - start;
				else if (point.offset > start)
					point.offset = start;
			}
			anchor = active = start;
			File.WriteAllText(path, text);
		}
	}

	/// <summary>A point in a text file, as TextPoint and EditPoint.</summary>
	public class EditPointStandIn : StandIn
	{
		private TextFileStandIn file;
		internal int offset;

		public EditPointStandIn(TextFileStandIn file, int offset) : base(typeof(EditPoint))
		{
			this.file = file;
			this.offset = offset;
		}

		public EditPoint CreateEditPoint()
		{
			return (EditPoint)file.NewPoint(offset).Proxy;
		}

		/// <summary>Moves this point to the next match and EndPoint to the match's end.</summary>
		public bool FindPattern(string Pattern, int vsFindOptionsValue, ref EditPoint EndPoint, ref TextRanges Tags)
		{
			int at = file.Find(Pattern, offset, vsFindOptionsValue);
			if (at < 0)
				return false;
			offset = at;
			EditPointStandIn end = EndPoint != null ? Of<EditPointStandIn>(EndPoint) : file.NewPoint(0);
			end.offset = at + Pattern.Length;
			EndPoint = (EditPoint)end.Proxy;
			return true;
		}
	}
}
