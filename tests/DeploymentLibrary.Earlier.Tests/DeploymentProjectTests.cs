using System;
using System.Collections;
using System.IO;
using System.Xml;
using DeployPluginsLib;
using DeploymentLibrary;
using EnvDTE;
using HelpIntegrationWizard.Tests;
using VisualStudioStandIn;
using Xunit;

namespace DeploymentLibrary.Earlier.Tests
{
	public class DeploymentProjectTests
	{
		DTE dte = (DTE)new DteStandIn().Proxy;
		string dir = TestFiles.NewDir();

		/// <summary>Writes the project's CollectionFiles\IntegrationWizard.xml in the WizardData format.</summary>
		static string WriteWizardFile(Project project, string projectType, string docsComponentId)
		{
			string collectionDir = Path.Combine(Path.GetDirectoryName(project.FullName), "CollectionFiles");
			Directory.CreateDirectory(collectionDir);
			string files = "";
			// Only Docs.HxS gets the given component ID, and the others get an empty one. The
			// IntegrationWizard row asserted later joins these names with ";" in this same order.
			foreach (string name in new[] {"Docs.HxS", "Docs.HxI", "Coll.HxC", "Coll.HxT", "Coll.HxQ", "Coll.HxR"})
				files += "<SourceFile><Name>" + name + "</Name><ComponentID>" + (name == "Docs.HxS" ? docsComponentId : "") + "</ComponentID></SourceFile>";
			string path = Path.Combine(collectionDir, "IntegrationWizard.xml");
			File.WriteAllText(path, "<WizardData><ProjectType>" + projectType + "</ProjectType><Target>Visual Studio .NET 2003</Target><Namespace>My.Help</Namespace><Description>The team's help</Description><UseParentHxQ>True</UseParentHxQ><SourceFiles>" + files + "</SourceFiles></WizardData>");
			return path;
		}

		static string BuiltOutput(Project project, params string[] tables)
		{
			string path = ((string)((object[])project.ConfigurationManager.ActiveConfiguration.OutputGroups.Item(1).FileURLs)[0]).Substring(8);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			TestFiles.BuildDatabase(path, tables);
			return path;
		}

		[Fact]
		public void AWizardMergeModuleIsFilledAndMakesTheSetupThatHoldsItAWizardProject()
		{
			WizardLibrary.WizardLibrary wizard = TestFiles.NewWizard(dte, dir, "Help", "MergeModule");
			DeploymentProject module = new DeploymentProject(wizard);
			module.AddSourceFiles(new ArrayList {Path.Combine(dir, "Docs.HxS")}, DeploymentProject.ProjectType.MergeModule);
			string wizardFile = WriteWizardFile(module.Project, "MergeModule", "");
			module.AddRegistrationMergeModules();
			string msm = BuiltOutput(module.Project, "File", "Component", "ModuleIgnoreTable");

			Assert.Equal("Module Retargetable Folder", ((IVsdFile)TestFiles.Items(module.Project, "File")[0]).Folder.Name);
			Assert.Equal(new[] {"MSHelp2_RegTables__RTL_---_---.msm"}, Array.ConvertAll(TestFiles.Items(module.Project, "MergeModule").ToArray(), m => ((IVsdModule)m).Name));
			Assert.True(DeploymentProject.IsWizardProject(module.Project));

			// Update fills the help tables of the built .msm from the wizard file. It also fills
			// the empty Docs.HxS component ID in that file, which is checked at the end of this
			// block.
			new OutputFile(module.Project).Update();

			Assert.Equal(new[] {"My_Help\tMy.Help\tF_Coll_HxC\tThe team's help"}, TestFiles.Rows(msm, "HelpNamespace"));
			Assert.Equal(new[] {"Docs\tDocs\t1033\tF_Docs_HxS\tF_Docs_HxI\tF_Coll_HxQ\tF_Coll_HxR\t"}, TestFiles.Rows(msm, "HelpFile"));
			Assert.Equal(new[] {"Docs\tMy_Help"}, TestFiles.Rows(msm, "HelpFileToNamespace"));
			Assert.Equal(new[] {"My_Help\tMS.VSCC.2003\tF_Coll_HxT\t\t_DEFAULT"}, TestFiles.Rows(msm, "HelpPlugin"));
			Assert.Equal(new[] {"My.Help\tVisual Studio .NET 2003\tThe team's help\tTrue\tDocs.HxS;Docs.HxI;Coll.HxC;Coll.HxT;Coll.HxQ;Coll.HxR"}, TestFiles.Rows(msm, "IntegrationWizard"));
			XmlDocument wizardDoc = new XmlDocument();
			wizardDoc.Load(wizardFile);
			Assert.Equal("{11111111-1111-1111-1111-111111111111}", wizardDoc.SelectSingleNode("WizardData/SourceFiles/SourceFile[Name='Docs.HxS']/ComponentID").InnerText);

			// a setup that holds the module is a wizard project, and gets the module's registration modules once
			DeploymentProject setup = new DeploymentProject(TestFiles.NewWizard(dte, dir, "Setup", "Installer"));
			setup.AddSourceFiles(new ArrayList {Path.Combine(dir, "Readme.txt")}, DeploymentProject.ProjectType.Installer);
			VsdModuleClass helpModule = new VsdModuleClass();
			helpModule.SourcePath = msm;
			((IVsdMergeModulePlugIn)((IVsdDeployable)setup.Project.Object).PlugIns.Item("MergeModule")).Items.Add(helpModule);

			Assert.Equal("Application Folder", ((IVsdFile)TestFiles.Items(setup.Project, "File")[0]).Folder.Name);
			Assert.True(DeploymentProject.IsWizardProject(setup.Project));
			// The second call checks that nothing is added twice: Help.msm and one registration
			// module are all that is expected.
			DeploymentProject.AddMissingMergeModules(setup.Project);
			DeploymentProject.AddMissingMergeModules(setup.Project);
			Assert.Equal(new[] {"Help.msm", "MSHelp2_RegTables__RTL_---_---.msm"}, Array.ConvertAll(TestFiles.Items(setup.Project, "MergeModule").ToArray(), m => ((IVsdModule)m).Name));

			// with no wizard file of its own, the setup's tables are filled from the module's data
			string msi = BuiltOutput(setup.Project, "File", "Component", "HelpNamespace", "HelpFile", "HelpFileToNamespace", "HelpPlugin", "HelpFilter", "HelpFilterToNamespace");
			new OutputFile(setup.Project).Update();
			Assert.Equal(new[] {"My_Help\tMy.Help\tF_Coll_HxC\tThe team's help"}, TestFiles.Rows(msi, "HelpNamespace"));
			Assert.Equal(new[] {"My_Help\tMS.VSCC.2003\tF_Coll_HxT\t\t_DEFAULT"}, TestFiles.Rows(msi, "HelpPlugin"));
		}

		[Fact]
		public void AnInstallerGetsTheWizardFilesComponentGuids()
		{
			DeploymentProject setup = new DeploymentProject(TestFiles.NewWizard(dte, dir, "Setup", "Installer"));
			WriteWizardFile(setup.Project, "Installer", "{AAAAAAAA-0000-0000-0000-000000000001}");
			setup.AddRegistrationMergeModules();
			string msi = BuiltOutput(setup.Project, "File", "Component", "HelpNamespace", "HelpFile", "HelpFileToNamespace", "HelpPlugin", "HelpFilter", "HelpFilterToNamespace");

			new OutputFile(setup.Project).Update();

			// An installer is expected to get two registration merge modules.
			Assert.Equal(2, TestFiles.Items(setup.Project, "MergeModule").Count);
			// The Docs.HxS component row carries the GUID from the wizard file and is placed under
			// TARGETDIR.
			Assert.Contains("C_Docs_HxS\t{AAAAAAAA-0000-0000-0000-000000000001}\tTARGETDIR\t0\t\tF_Docs_HxS", TestFiles.Rows(msi, "Component"));
			Assert.Equal(new[] {"My_Help\tMy.Help\tF_Coll_HxC\tThe team's help"}, TestFiles.Rows(msi, "HelpNamespace"));
		}

		[Fact]
		public void OnlyAWizardDeploymentProjectIsUpdated()
		{
			Project library = dte.Solution.AddFromTemplate("C:\\VS\\ProjectTemplates\\ClassLibrary.csproj", Path.Combine(dir, "Lib"), "Lib", false);
			Assert.False(DeploymentProject.IsDeploymentProject(library));
			Assert.Equal("Lib is not a deployment project.", Assert.Throws<Exception>(() => new OutputFile(library)).Message);

			// With no wizard file, this merge module does not count as a wizard project.
			DeploymentProject plain = new DeploymentProject(TestFiles.NewWizard(dte, dir, "Plain", "MergeModule"));
			BuiltOutput(plain.Project, "File", "Component");
			Assert.False(DeploymentProject.IsWizardProject(plain.Project));
			Assert.Equal("Can't update a nonwizard project.", Assert.Throws<Exception>(() => new OutputFile(plain.Project).Update()).Message);
		}

		[Fact]
		public void AFailedUpdateIsReportedAndAMergeOfOtherColumnsIsRefused()
		{
			DeploymentProject setup = new DeploymentProject(TestFiles.NewWizard(dte, dir, "Setup", "Installer"));
			WriteWizardFile(setup.Project, "Installer", "");
			string msi = BuiltOutput(setup.Project, "File", "Component");
			// Here the package has only File and Component tables. The expected message names the
			// .msi and then gives the database's own error.
			Assert.Equal("Setup.msi was not updated: Invalid SQL string.", Assert.Throws<Exception>(() => new OutputFile(setup.Project).Update()).Message);

			// the package's File table has other columns than the module's
			string module = Path.Combine(dir, "Other.msm");
			TestFiles.BuildDatabase(module, "ModuleIgnoreTable");
			InstallerLibrary.MsiDatabase moduleDB = InstallerLibrary.MsiInstaller.OpenDatabase(module, InstallerLibrary.MsiDatabase.DatabaseMode.Direct);
			// This File table has two columns, which differ from the package's File table. Merge
			// is expected to refuse it with its own message.
			moduleDB.OpenView("CREATE TABLE File (File CHAR(72) NOT NULL, Size SHORT PRIMARY KEY File)").Execute();
			InstallerLibrary.MsiDatabase packageDB = InstallerLibrary.MsiInstaller.OpenDatabase(msi, InstallerLibrary.MsiDatabase.DatabaseMode.Direct);
			Assert.Equal("The tables of the two databases have different columns.", Assert.Throws<Exception>(() => packageDB.Merge(moduleDB, "_MergeErrors")).Message);
		}

		[Fact]
		public void RegistrationGivesATargetsDataAndRefusesAnUnknownOne()
		{
			// The three lookups for Visual Studio .NET 2003 are joined with spaces so that one
			// assertion checks all of them.
			Assert.Equal("MS.VSCC.2003 _DEFAULT _DEFAULT", Registration.GetParentNamespace("Visual Studio .NET 2003") + " " + Registration.GetParentNamespaceHxT("Visual Studio .NET 2003") + " " + Registration.GetParentNamespaceHxQ("Visual Studio .NET 2003"));
			Assert.True(File.Exists(Registration.GetHelpRegistrationTables()));
			Assert.Equal("Invalid target", Assert.Throws<Exception>(() => Registration.GetMergeFiles("Nowhere")).Message);
		}
	}
}
