using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using DeployPluginsLib;
using EnvDTE;
using OpenMcdf;

namespace HelpIntegrationWizard.Tests
{
	/// <summary>
	/// Scratch folders, merge modules built from the .idt data, and programs run as a post-build step runs them.
	/// </summary>
	static class TestFiles
	{
		public static readonly string BinDir = Path.GetDirectoryName(typeof(TestFiles).Assembly.Location);

		/// <summary>A wizard with no pages, as Visual Studio's Execute leaves it for a new project.</summary>
		class NoPagesWizard : WizardLibrary.WizardLibrary
		{
			public override void Execute(DTE application) {}
		}

		public static WizardLibrary.WizardLibrary NewWizard(DTE dte, string dir, string name, string projectType)
		{
			WizardLibrary.WizardLibrary wizard = new NoPagesWizard();
			wizard.application = dte;
			wizard.visualStudioInstallDirectory = "C:\\VS\\Common7\\IDE\\";
			wizard.newProjectName = name;
			wizard.newProjectLocation = Path.Combine(dir, name);
			wizard.newSolutionName = "";
			wizard.customData["ProjectType"] = projectType;
			return wizard;
		}

		/// <summary>The items of one plug-in of a deployment project: "File", "MergeModule", ...</summary>
		public static ArrayList Items(Project project, string plugIn)
		{
			ArrayList items = new ArrayList();
			foreach (object item in ((IVsdFilePlugIn)((IVsdDeployable)project.Object).PlugIns.Item(plugIn)).Items)
				items.Add(item);
			return items;
		}

		public static string NewDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "hiw-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Writes a compound-file .HxS: the HxT (when given) at the root, html/ with a page per
		/// title, and a "$" entry.
		/// </summary>
		public static string MakeHxS(string dir, string name, string hxt, params string[] pageTitles)
		{
			string path = Path.Combine(dir, name + ".HxS");
			using (RootStorage root = RootStorage.Create(path, OpenMcdf.Version.V3, StorageModeFlags.None))
			{
				if (hxt != null)
					Write(root.CreateStream(name + ".HxT"), "<?xml version=\"1.0\"?>\n<!DOCTYPE HelpTOC SYSTEM \"ms-help://hx/resources/HelpTOC.DTD\">\n" + hxt);
				Storage html = root.CreateStorage("html");
				for (int i = 0; i < pageTitles.Length; i++)
					Write(html.CreateStream("page" + i + ".htm"), "<html><head><title>" + pageTitles[i] + "</title></head><body>" + new string('x', 500) + "</body></html>");
				Write(root.CreateStream("$OBJINST"), "internal");
			}
			return path;
		}

		static void Write(Stream stream, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
			stream.Dispose();
		}

		/// <summary>Builds an .msi or .msm at path from the named tables in tests/data.</summary>
		public static void BuildDatabase(string path, params string[] tables)
		{
			string args = "\"" + path + "\"";
			foreach (string table in tables)
				args += " -i \"" + Path.Combine(BinDir, "data", table + ".idt") + "\"";
			Run("msibuild", args);
		}

		/// <summary>Exports one table and gives its rows, tab-separated, without the three header lines.</summary>
		public static string[] Rows(string database, string table)
		{
			string[] lines = Run("msiinfo", "export \"" + database + "\" " + table).Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);
			string[] rows = new string[Math.Max(0, lines.Length - 3)];
			for (int i = 3; i < lines.Length; i++)
				rows[i - 3] = lines[i].TrimEnd('\r');
			return rows;
		}

		public static string Run(string program, string args)
		{
			return Run(program, args, out _);
		}

		public static string Run(string program, string args, out int exitCode)
		{
			ProcessStartInfo start = new ProcessStartInfo(program, args);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(start))
			{
				p.StandardError.ReadToEndAsync();
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				exitCode = p.ExitCode;
				return output;
			}
		}
	}
}
