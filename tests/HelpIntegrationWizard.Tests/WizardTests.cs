/*
 * Drives the Wizard form end to end through Execute, passing a context array of the kind sent for
 * a new project, and clicks buttons and fills controls found by name. The test steps are queued on
 * Application.Idle so they run once while Execute is still under way. The returned wizardResult
 * and the files, project and solution left behind are asserted afterwards. Tests cover navigation
 * and cancel, a full merge-module run and an installer run, rejection of bad input, silent mode,
 * and running the generated FixRegTables.exe on a built module.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using DeployPluginsLib;
using EnvDTE;
using HelpIntegrationWizard;
using VisualStudioStandIn;
using Xunit;

namespace HelpIntegrationWizard.Tests
{
	public class WizardTests
	{
		const string Hxt = "<HelpTOC><HelpTOCNode Title=\"Intro\"/><HelpTOCNode Title=\"Reference\"/></HelpTOC>";

		/// <summary>
		/// Field initializers give each test a fresh DTE, temporary folder and Wizard, since xUnit
		/// creates a new instance per test.
		/// </summary>
		DTE dte = (DTE)new DteStandIn().Proxy;
		string dir = TestFiles.NewDir();
		string projectDir;
		Wizard wizard = new Wizard();

		public WizardTests()
		{
			projectDir = Path.Combine(dir, "MyHelp");
		}

		/// <summary>Starts the wizard as Visual Studio does for a new project; steps run in the open window.</summary>
		wizardResult Execute(bool silent, Action steps)
		{
			// The silent flag is the last context entry, and projectDir, which a test may change,
			// gives the folder for the project.
			object[] context = {"{0F90E1D0-4999-11D1-B6D1-00A0C90F2744}", "MyHelp", projectDir, "C:\\VS\\Common7\\IDE\\", true, "MyHelp", silent};
			object[] custom = new object[0];
			wizardResult result = wizardResult.wizardResultSuccess;
			EventHandler idle = null;
			// The handler unhooks itself before running the steps, so they run once even though
			// Idle keeps firing while the window is open.
			idle = delegate
			{
				Application.Idle -= idle;
				steps();
			};
			Application.Idle += idle;
			wizard.Execute(dte, IntPtr.Zero, ref context, ref custom, ref result);
			// Unhooked again in case the window closed before Idle fired, so a later Execute does
			// not run these steps.
			Application.Idle -= idle;
			return result;
		}

		T Find<T>(string name) where T : Control
		{
			// Searches nested controls too and takes the first match; a name that matches nothing
			// throws IndexOutOfRangeException.
			return (T)wizard.Controls.Find(name, true)[0];
		}

		void Click(string name)
		{
			Find<Button>(name).PerformClick();
		}

		/// <summary>Fills the four pages, moving on with Next, then clicks Finish.</summary>
		void Fill(string ns, string title, string target, bool installer, string[] files, string[,] filters)
		{
			Find<TextBox>("namespaceTextBox").Text = ns;
			Find<TextBox>("titleTextBox").Text = title;
			Find<TextBox>("descriptionTextBox").Text = "My help";
			Find<ComboBox>("targetComboBox").SelectedItem = target;
			Find<RadioButton>(installer ? "installerRadioButton" : "mergeModuleRadioButton").Checked = true;
			Click("nextButton");

			// Page two adds each path through the text box and the Add button.
			foreach (string file in files)
			{
				Find<TextBox>("fileTextBox").Text = file;
				Click("addButton");
			}
			Click("nextButton");

			// a regular node, and the run of the HxS without an HxT moved into it
			TreeView tree = Find<TreeView>("tocTreeView");
			Find<TextBox>("nodeTitleTextBox").Text = "Group";
			Click("addNodeButton");
			// With the good files, the four nodes are Docs' two entries, the single Pages node and
			// Group, so index 2 is moved under index 3. Other inputs give another count and leave
			// the tree unchanged.
			if (tree.Nodes[0].Nodes.Count == 4)
			{
				tree.SelectedNode = tree.Nodes[0].Nodes[2];
				Click("cutButton");
				tree.SelectedNode = tree.Nodes[0].Nodes[3];
				Click("pasteButton");
			}
			Click("nextButton");

			DataGridView grid = Find<DataGridView>("filtersDataGridView");
			// GetUpperBound(0) is the last row index, so a two-row array adds rows 0 and 1.
			for (int i = 0; i <= filters.GetUpperBound(0); i++)
				grid.Rows.Add(filters[i, 0], filters[i, 1]);
			Click("finishButton");
		}

		string[] GoodFiles()
		{
			// Docs.HxI is only a path; no file is created for it.
			return new[] {TestFiles.MakeHxS(dir, "Docs", Hxt), Path.Combine(dir, "Docs.HxI"), TestFiles.MakeHxS(dir, "Pages", null, "First page")};
		}

		static readonly string[,] GoodFilters = {{"\"DocSet\"=\"My\"", "My docs"}, {"\"Lang\"=\"C#\"", "C# only"}};

		[Fact]
		public void TheWindowOpensOnPageOneAndNextBackAndCancelMoveAndEnd()
		{
			string title1 = null, title2 = null, back = null;
			// Next and then Back twice: the second Back, made on page one, is expected to end the
			// wizard with wizardResultBackOut.
			Assert.Equal(wizardResult.wizardResultBackOut, Execute(false, delegate
			{
				title1 = wizard.Text;
				Click("nextButton");
				title2 = wizard.Text;
				Click("backButton");
				back = wizard.Text;
				Click("backButton");
			}));
			Assert.Equal("Help Integration Wizard (Page 1 of 4)", title1);
			Assert.Equal("Help Integration Wizard (Page 2 of 4)", title2);
			Assert.Equal("Help Integration Wizard (Page 1 of 4)", back);

			wizard = new Wizard();
			Assert.Equal(wizardResult.wizardResultCancel, Execute(false, delegate { Click("cancelButton"); }));
		}

		[Fact]
		public void FinishOnGoodInputMakesTheCollectionFilesAndTheDeploymentProject()
		{
			string[] files = GoodFiles();
			Assert.Equal(wizardResult.wizardResultSuccess, Execute(false, delegate { Fill("Coll", "My Help", "Visual Studio 2005", false, files, GoodFilters); }));

			string collectionDir = Path.Combine(projectDir, "CollectionFiles");
			// Besides the HxC, the HxT and four .HxK indexes named Coll_ plus the index name, the
			// folder must hold the wizard file, the copied post-build program, its library and the
			// registration module.
			foreach (string file in new[] {"Coll.HxC", "Coll.HxT", "Coll_K.HxK", "Coll_A.HxK", "Coll_F.HxK", "Coll_NamedUrl.HxK", "IntegrationWizard.xml", "FixRegTables.exe", "libmsireplacement.so", "MSHelp2_RegTables__RTL_---_---.msm"})
				Assert.True(File.Exists(Path.Combine(collectionDir, file)), file);
			XmlDocument hxt = new XmlDocument();
			hxt.XmlResolver = null;
			hxt.Load(Path.Combine(collectionDir, "Coll.HxT"));
			Assert.Equal("Pages", hxt.SelectSingleNode("HelpTOC/HelpTOCNode[@Title='Group']/HelpTOCNode/@Url").Value);
			XmlDocument wizardFile = new XmlDocument();
			wizardFile.XmlResolver = null;
			wizardFile.Load(Path.Combine(collectionDir, "IntegrationWizard.xml"));
			Assert.Equal("MS.VSIPCC.v80", wizardFile.SelectSingleNode("IntegrationWizard/ParentNamespaces/ParentNamespace/Name").InnerText);
			// Nine source files are expected in both the wizard file and the project's File items,
			// more than the three given on page two.
			Assert.Equal(9, wizardFile.SelectNodes("IntegrationWizard/SourceFiles/SourceFile").Count);
			Assert.Equal(2, wizardFile.SelectNodes("IntegrationWizard/Filters/Filter").Count);

			Project project = dte.Solution.Item(1);
			Assert.Equal("MyHelp", project.Name);
			Assert.Equal(9, TestFiles.Items(project, "File").Count);
			Assert.Equal("Module Retargetable Folder", ((IVsdFile)TestFiles.Items(project, "File")[0]).Folder.Name);
			Assert.Single(TestFiles.Items(project, "MergeModule"));
			Assert.Contains("FixRegTables.exe", ((IVsdModulePlugIn)((IVsdDeployable)project.Object).PlugIns.Item("Module")).PostBuildEvent);

			// an installer gets the setup template
			dte = (DTE)new DteStandIn().Proxy;
			wizard = new Wizard();
			projectDir = Path.Combine(TestFiles.NewDir(), "MyHelp");
			Assert.Equal(wizardResult.wizardResultSuccess, Execute(false, delegate { Fill("Coll", "My Help", "Visual Studio 2005", true, files, GoodFilters); }));
			Assert.Equal("Application Folder", ((IVsdFolder)TestFiles.Items(dte.Solution.Item(1), "Folder")[0]).Name);
		}

		[Fact]
		public void FinishOnBadInputFails()
		{
			string[] files = GoodFiles();
			Func<Action, wizardResult> run = steps =>
			{
				wizard = new Wizard();
				return Execute(false, steps);
			};
			// Each case changes one input of the good run: an empty namespace, a blank title, no
			// target, only the HxI file, or a filter without a description.
			Assert.Equal(wizardResult.wizardResultFailure, run(() => Fill("", "My Help", "Visual Studio 2005", false, files, GoodFilters)));
			Assert.Equal(wizardResult.wizardResultFailure, run(() => Fill("Coll", " ", "Visual Studio 2005", false, files, GoodFilters)));
			Assert.Equal(wizardResult.wizardResultFailure, run(() => Fill("Coll", "My Help", null, false, files, GoodFilters)));
			Assert.Equal(wizardResult.wizardResultFailure, run(() => Fill("Coll", "My Help", "Visual Studio 2005", false, new[] {files[1]}, GoodFilters)));
			Assert.Equal(wizardResult.wizardResultFailure, run(() => Fill("Coll", "My Help", "Visual Studio 2005", false, files, new[,] {{"\"DocSet\"=\"My\"", ""}})));
			// Failed Finish runs leave no project folder and no project in the solution.
			Assert.False(Directory.Exists(projectDir));
			Assert.Equal(0, dte.Solution.Count);

			wizard = new Wizard();
			// Silent mode with no steps is expected to fail.
			Assert.Equal(wizardResult.wizardResultFailure, Execute(true, delegate {}));
		}

		[Fact]
		public void ThePostBuildCommandFillsTheHelpTablesFromTheWizardFile()
		{
			// The result is not checked; this run only has to leave CollectionFiles and its
			// post-build program in projectDir.
			Execute(false, delegate { Fill("Coll", "My Help", "Visual Studio 2005", false, GoodFiles(), GoodFilters); });
			string module = Path.Combine(projectDir, "Debug", "MyHelp.msm");
			Directory.CreateDirectory(Path.GetDirectoryName(module));
			TestFiles.BuildDatabase(module, "File", "Component");

			// Runs the FixRegTables.exe copied into the project, with the same argument layout
			// RunPostBuild uses in FixRegTablesTests.
			TestFiles.Run(Path.Combine(projectDir, "CollectionFiles", "FixRegTables.exe"), "\"" + module + "\" \"" + projectDir + "\\\\\"");

			Assert.Equal(new[] {"Coll\tColl\tF_Coll_HxC\tMy help"}, TestFiles.Rows(module, "HelpNamespace"));
			Assert.Equal(new[] {"Coll\tMS.VSIPCC.v80\tF_Coll_HxT\t\t_DEFAULT"}, TestFiles.Rows(module, "HelpPlugin"));
			// Only the Docs HxS gets a HelpFile row, and its last three columns are empty here.
			Assert.Equal(new[] {"Docs\tDocs\t1033\tF_Docs_HxS\tF_Docs_HxI\t\t\t"}, TestFiles.Rows(module, "HelpFile"));
			Assert.Equal(2, TestFiles.Rows(module, "HelpFilterToNamespace").Length);
		}
	}
}
