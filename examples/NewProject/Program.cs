// Does Visual Studio's part, and no more: starts the Help Integration Wizard for a new project
// through the Visual Studio stand-in, then prints the result and the deployment project it made.
// Usage: NewProject.exe <project name> <project location>
using System;
using DeployPluginsLib;
using EnvDTE;
using VisualStudioStandIn;

class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		DTE dte = (DTE)new DteStandIn().Proxy;
		object[] contextParams = {"{0F90E1D0-4999-11D1-B6D1-00A0C90F2744}", args[0], args[1], "C:\\VS\\Common7\\IDE\\", true, args[0], false};
		object[] customParams = new object[0];
		wizardResult result = wizardResult.wizardResultFailure;

		new HelpIntegrationWizard.Wizard().Execute(dte, IntPtr.Zero, ref contextParams, ref customParams, ref result);

		Console.WriteLine("Result: " + result);
		for (int i = 1; i <= dte.Solution.Count; i++)
		{
			Project project = dte.Solution.Item(i);
			IVsdCollectionSubset plugIns = ((IVsdDeployable)project.Object).PlugIns;
			Console.WriteLine("Project: " + project.FullName);
			foreach (IVsdFile file in ((IVsdFilePlugIn)plugIns.Item("File")).Items)
				Console.WriteLine("  File: " + file.SourcePath + " -> " + file.Folder.Name + "/" + file.TargetName);
			foreach (IVsdModule module in ((IVsdMergeModulePlugIn)plugIns.Item("MergeModule")).Items)
				Console.WriteLine("  Merge module: " + module.SourcePath);
			Console.WriteLine("  Post-build event: " + ((IVsdModulePlugIn)plugIns.Item("Module")).PostBuildEvent);
		}
	}
}
