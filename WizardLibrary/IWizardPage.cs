using System.Drawing;

namespace WizardLibrary {
	/// <summary>
	/// Interface IWizardPage describes the functionality required to be used as
	/// a wizard page.
	/// </summary>
	public interface IWizardPage {
		/// <summary>
		/// This method is called when the page is to perform work, such as data
		/// validation, not relating to solution creation.
		/// </summary>
		void PerformWork1(WizardLibrary wizardLibrary);

		/// <summary>
		/// This method is called when the page is to perform work, such as
		/// solution creation, not relating to data validation.
		/// </summary>
		void PerformWork2(WizardLibrary wizardLibrary);

		/// <summary>
		/// This value is used to set the caption of the main wizard page.
		/// </summary>
		string HeadingLabel {get;}

		/// <summary>
		/// This value is used to set the description of the main wizard page.
		/// </summary>
		string DescriptionLabel {get;}

		/// <summary>
		/// This value is used to set the displayed icon of the main wizard page.
		/// </summary>
		Image Icon {get;}

		/// <summary>
		/// This method is called when the help button is clicked for a page.
		/// </summary>
		void ShowHelp();

		/// <summary>
		/// This method is called when the page is added to the wizard. The currently
		/// running wizard will pass itself as the only parameter.
		/// </summary>
		void Initialize(WizardLibrary wizardLibrary);
	}
}
