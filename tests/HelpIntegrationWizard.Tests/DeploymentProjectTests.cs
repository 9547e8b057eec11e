/*
 * Drives DeploymentProject and WizardLibrary against a DTE taken from DteStandIn. The main test
 * checks what a merge-module project receives: its source files, the registration merge module
 * chosen from the target in CollectionFiles/IntegrationWizard.xml, its post-build command, and its
 * output group added to a setup project. The other tests cover a target that matches nothing,
 * project and solution creation, and token replacement and span deletion in a project item's text.
 * Each test makes its own DTE and temporary folder.
 */
using System;
using System.Collections;
using System.IO;
using DeployPluginsLib;
using DeploymentLibrary;
using EnvDTE;
using VisualStudioStandIn;
using Xunit;

namespace HelpIntegrationWizard.Tests
{
	public class DeploymentProjectTests
	{
		/// <summary>
		/// Writes an IntegrationWizard.xml holding only a Target into CollectionFiles beside the
		/// project file, so a test can pick the target that AddRegistrationMergeModules acts on.
		/// </summary>
		static void WriteTarget(Project project, string target)
		{
			string dir = Path.Combine(Path.GetDirectoryName(project.FullName), "CollectionFiles");
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "IntegrationWizard.xml"), "<IntegrationWizard><Target>" + target + "</Target></IntegrationWizard>");
		}

		[Fact]
		public void AMergeModuleProjectGetsItsFilesModulesPostBuildCommandAndGoesIntoASetup()
		{
			DTE dte = (DTE)new DteStandIn().Proxy;
			string dir = TestFiles.NewDir();
			WizardLibrary.WizardLibrary wizard = TestFiles.NewWizard(dte, dir, "Help", "MergeModule");
			// One source file sits in the test folder and the other is a Windows path; both become
			// File items named by file name only.
			wizard.customData["SourceFiles"] = new ArrayList {Path.Combine(dir, "Docs.HxS"), "C:\\Docs\\Coll.HxC"};

			DeploymentProject module = new DeploymentProject(wizard);
			module.AddSourceFiles(wizard);
			// The target file is written after the project exists and before
			// AddRegistrationMergeModules, which throws on a target it does not recognize.
			WriteTarget(module.Project, "Visual Studio 2005");
			module.AddRegistrationMergeModules();
			module.AddPostBuildCommand(wizard);

			Assert.Equal("Help", module.Project.Name);
			ArrayList files = TestFiles.Items(module.Project, "File");
			Assert.Equal("Docs.HxS Coll.HxC", ((IVsdFile)files[0]).TargetName + " " + ((IVsdFile)files[1]).TargetName);
			Assert.Equal("Module Retargetable Folder", ((IVsdFile)files[0]).Folder.Name);
			IVsdModule merge = (IVsdModule)TestFiles.Items(module.Project, "MergeModule")[0];
			Assert.Equal("MSHelp2_RegTables__RTL_---_---.msm", merge.Name);
			// The module's SourcePath must name a file present on disk.
			Assert.True(File.Exists(merge.SourcePath));
			// The command runs FixRegTables.exe from CollectionFiles, passing the built output and
			// the project folder as quoted arguments; the folder argument ends in a backslash just
			// before its closing quote.
			Assert.Equal("\"$(ProjectDir)\\CollectionFiles\\FixRegTables.exe\" \"$(BuiltOuputPath)\" \"$(ProjectDir)\\\"", ((IVsdModulePlugIn)((IVsdDeployable)module.Project.Object).PlugIns.Item("Module")).PostBuildEvent);

			DeploymentProject setup = new DeploymentProject(TestFiles.NewWizard(dte, dir, "Setup", "Installer"));
			// The module's built output is added to the setup project's TARGETDIR, referenced by
			// the module's UniqueName.
			module.AddProjectOutputGroups(setup.Project);
			IVsdProjectOutputGroup output = (IVsdProjectOutputGroup)TestFiles.Items(setup.Project, "ProjectOutput")[0];
			Assert.Equal("TARGETDIR", output.Folder.Property);
			Assert.Equal(module.Project.UniqueName, output.OutputProject);
			Assert.Equal("Built", output.OutputGroup);

			// Registration is pointed at the folder of its own assembly; for this module project
			// it gives MS.VSIPCC.v80 as the first parent namespace.
			Registration registration = new Registration(Path.GetDirectoryName(typeof(Registration).Assembly.Location));
			Assert.Equal("MS.VSIPCC.v80", registration.GetParentNamespaces(module.Project)[0, 0]);
		}

		[Fact]
		public void AnUnknownTargetIsInvalid()
		{
			DTE dte = (DTE)new DteStandIn().Proxy;
			DeploymentProject module = new DeploymentProject(TestFiles.NewWizard(dte, TestFiles.NewDir(), "Help", "MergeModule"));
			WriteTarget(module.Project, "Nowhere");

			// Both the exact exception type and its message are checked.
			Assert.Equal("Invalid target", Assert.Throws<Exception>(() => module.AddRegistrationMergeModules()).Message);
		}

		[Fact]
		public void CreateProjectMakesTheSolutionInTheParentFolderThenTheProject()
		{
			DTE dte = (DTE)new DteStandIn().Proxy;
			string dir = TestFiles.NewDir();
			// Creates an earlier Installer project, so the solution is not empty when the
			// exclusive project is made.
			new DeploymentProject(TestFiles.NewWizard(dte, dir, "Old", "Installer"));
			WizardLibrary.WizardLibrary wizard = TestFiles.NewWizard(dte, dir, "Help", "MergeModule");
			// Because of exclusiveProject, the earlier project is expected to be gone: the
			// solution then counts one project, Help.
			wizard.exclusiveProject = true;
			wizard.newSolutionName = "HelpSolution";

			Project project = wizard.CreateProject("C:\\VS\\Tools\\Deployment\\VsdProjects\\MergeModule.vdproj");

			Assert.True(Directory.Exists(wizard.newProjectLocation));
			Assert.Equal(1, dte.Solution.Count);
			Assert.Equal("Help", dte.Solution.Item(1).Name);
			Assert.IsAssignableFrom<IVsdDeployable>(project.Object);
		}

		[Fact]
		public void TokensInAProjectItemAreReplacedAndSpansDeleted()
		{
			string file = Path.Combine(TestFiles.NewDir(), "Readme.txt");
			// Only the whole-word, case-sensitive TOKEN is replaced: TOKENS, token and xTOKEN
			// stay, while TOKEN before the period is replaced. Each //BEGIN to //END span is
			// removed with its markers, even across a newline, and the spaces around it stay, so
			// "a //BEGIN x //END b" becomes "a  b".
			File.WriteAllText(file, "TOKEN TOKENS token xTOKEN TOKEN.\na //BEGIN x //END b //BEGIN y\n//END c");
			ProjectItem item = (ProjectItem)new TextFileStandIn(file).Proxy;
			WizardLibrary.WizardLibrary wizard = TestFiles.NewWizard((DTE)new DteStandIn().Proxy, TestFiles.NewDir(), "Help", "MergeModule");

			wizard.MakeReplacements(item, "TOKEN", "Help");
			wizard.DeleteBetweenTokens(item, "//BEGIN", "//END");

			Assert.Equal("Help TOKENS token xTOKEN Help.\na  b  c", File.ReadAllText(file));
		}
	}
}
