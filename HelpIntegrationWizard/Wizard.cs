using System;
using System.Runtime.InteropServices;
using EnvDTE;

namespace HelpIntegrationWizard
{
	/// <summary>
	/// integracija unutar projekta
	/// </summary>
	[Guid("7fe015d3-14c1-46a1-84f5-b6f12f4ad941")]
	[ProgId("HelpIntegrationWizard.Wizard")]
	public class Wizard : WizardLibrary.WizardLibrary
	{
		/// <summary>
		/// constructor
		/// </summary>
		public Wizard()
		{
		}

		/// <summary>
		/// implementation Execute method form WizardLibrary 
		/// </summary>
		/// <param name="application"></param>
		public override void Execute(DTE application)
		{
			//set the name of the Wizard, for use in warning dialogs
			base.Title = "Help Integration Wizard";

			//adding the required Wizard Pages
			base.AddPage(new Page1());
			// Page3 is built with this same Page2 instance so it can read the choices made on the
			// second page; it must be created before Page3.
			Page2 page2 = new Page2();
			base.AddPage(page2);
			// Pages are added in display order, so Page3 must stay after Page2.
			base.AddPage(new Page3(page2));
			base.AddPage(new Page4());
		}
	}
}
