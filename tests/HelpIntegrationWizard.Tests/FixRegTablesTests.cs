/*
 * Runs FixRegTables.exe from the test output folder the way the post-build command does, against a
 * merge module built from the Component and File .idt tables, and reads the results back through
 * msiinfo exports. The constructor makes a fresh project folder for each test. It puts the
 * registration .msm and a copy of data/IntegrationWizard.xml in CollectionFiles and builds
 * Debug/Help.msm. The tests check the help tables filled from the wizard file, component GUIDs
 * passed both ways between the wizard file and the module, and errors written to the log.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace HelpIntegrationWizard.Tests
{
	public class FixRegTablesTests
	{
		/// <summary>
		/// Paths set by the constructor; xUnit creates a new instance for each test, so no two
		/// tests share a folder.
		/// </summary>
		string projectDir;
		string module;
		string wizardFile;
		/// <summary>
		/// Exit code of the most recent RunPostBuild call.
		/// </summary>
		int exitCode;

		public FixRegTablesTests()
		{
			projectDir = TestFiles.NewDir();
			string collectionDir = Path.Combine(projectDir, "CollectionFiles");
			Directory.CreateDirectory(collectionDir);
			File.Copy(Path.Combine(TestFiles.BinDir, "MSHelp2_RegTables__RTL_---_---.msm"), Path.Combine(collectionDir, "MSHelp2_RegTables__RTL_---_---.msm"));
			wizardFile = Path.Combine(collectionDir, "IntegrationWizard.xml");
			File.Copy(Path.Combine(TestFiles.BinDir, "data", "IntegrationWizard.xml"), wizardFile);
			module = Path.Combine(projectDir, "Debug", "Help.msm");
			Directory.CreateDirectory(Path.GetDirectoryName(module));
			// Debug/Help.msm starts with only the File and Component tables from the data folder.
			TestFiles.BuildDatabase(module, "File", "Component");
		}

		/// <summary>Runs FixRegTables.exe as the post-build command names it and gives its log; keeps its exit code.</summary>
		string RunPostBuild(string builtOutput)
		{
			// The log is deleted first so that reading it afterwards sees only this run; if the
			// program writes no log, ReadAllText throws FileNotFoundException.
			string log = Path.Combine(TestFiles.BinDir, "log.txt");
			File.Delete(log);
			// The arguments are the module and the project folder, each quoted, and the folder
			// gets two backslashes before its closing quote.
			TestFiles.Run(Path.Combine(TestFiles.BinDir, "FixRegTables.exe"), "\"" + builtOutput + "\" \"" + projectDir + "\\\\\"", out exitCode);
			return File.ReadAllText(log);
		}

		[Fact]
		public void PostBuildFillsTheHelpTablesAndWritesTheComponentGuidsBack()
		{
			string log = RunPostBuild(module);

			Assert.DoesNotContain("ERROR", log);
			// Each expected row is one exported line with its columns separated by tabs; an empty
			// column leaves nothing between two tabs, as the trailing tab of the HelpFile row
			// shows.
			Assert.Equal(new[] {"My_Help\tMy.Help\tF_Coll_HxC\tMy help"}, TestFiles.Rows(module, "HelpNamespace"));
			Assert.Equal(new[] {"Docs\tDocs\t1033\tF_Docs_HxS\tF_Docs_HxI\tF_Coll_HxQ\tF_Coll_HxR\t"}, TestFiles.Rows(module, "HelpFile"));
			Assert.Equal(new[] {"Docs\tMy_Help"}, TestFiles.Rows(module, "HelpFileToNamespace"));
			Assert.Equal(new[] {"My_Help\tMS.VSCC\tF_Coll_HxT\t\t_DEFAULT"}, TestFiles.Rows(module, "HelpPlugin"));
			// Filters are keyed HIW_Filter_ plus their position counted from 0, and each one is
			// linked to the namespace.
			Assert.Equal(new[] {"HIW_Filter_0\tMy docs\t\"DocSet\"=\"My\"", "HIW_Filter_1\tC# only\t\"Lang\"=\"C#\""}, TestFiles.Rows(module, "HelpFilter"));
			Assert.Equal(new[] {"HIW_Filter_0\tMy_Help", "HIW_Filter_1\tMy_Help"}, TestFiles.Rows(module, "HelpFilterToNamespace"));

			XmlDocument wizard = new XmlDocument();
			wizard.Load(wizardFile);
			// Component GUIDs from the module are written back into the wizard file's ComponentID
			// elements, here checked for Docs.HxS and Coll.HxR.
			Assert.Equal("{11111111-1111-1111-1111-111111111111}", wizard.SelectSingleNode("IntegrationWizard/SourceFiles/SourceFile[Name='Docs.HxS']/ComponentID").InnerText);
			Assert.Equal("{66666666-6666-6666-6666-666666666666}", wizard.SelectSingleNode("IntegrationWizard/SourceFiles/SourceFile[Name='Coll.HxR']/ComponentID").InnerText);
		}

		[Fact]
		public void ComponentIdsInTheWizardFileAreSetOnTheModule()
		{
			XmlDocument wizard = new XmlDocument();
			wizard.Load(wizardFile);
			// Set before the run, so the module's C_Docs_HxS component takes this GUID from the
			// wizard file.
			wizard.SelectSingleNode("IntegrationWizard/SourceFiles/SourceFile[Name='Docs.HxS']/ComponentID").InnerText = "{AAAAAAAA-0000-0000-0000-000000000001}";
			wizard.Save(wizardFile);

			RunPostBuild(module);

			Assert.Contains("C_Docs_HxS\t{AAAAAAAA-0000-0000-0000-000000000001}\tTARGETDIR\t0\t\tF_Docs_HxS", TestFiles.Rows(module, "Component"));
		}

		[Fact]
		public void AMissingModuleOrWizardFileIsLoggedAsAnError()
		{
			string missing = Path.Combine(projectDir, "none.msm");
			// A module that cannot be opened is logged as an error, yet the exit code stays 0.
			Assert.Contains("ERROR: The database could not be opened as requested.\n1: 110 2: " + missing + " \n", RunPostBuild(missing));
			Assert.Equal(0, exitCode);

			// With the wizard file deleted, the run is also logged as an error.
			File.Delete(wizardFile);
			Assert.Contains("ERROR: Could not find", RunPostBuild(module));
		}
	}
}
