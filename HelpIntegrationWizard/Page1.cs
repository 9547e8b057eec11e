/*
 * Collects the help collection's namespace, title, description, target and project type, then
 * builds the collection's folder from them. Initialize fills the target list, PerformWork1 checks
 * the fields and stores them in the wizard's shared customData table, and PerformWork2 reads
 * Namespace and Title back from that table, so it needs PerformWork1 to have run first.
 * PerformWork2 writes the HxC and the index files, records their paths under CollectionFiles for
 * the filters page, and copies four support files next to them. The HxT is only named here;
 * Page3's PerformWork2 writes it to the same namespace.HxT path.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using CollectionFilesLibrary;

namespace HelpIntegrationWizard
{
	/// <summary>
	/// The collection: its namespace, title and description, the target it plugs into, and the
	/// kind of project that installs it. Finish makes the collection file, the index files and the
	/// post-build tool's folder.
	/// </summary>
	public class Page1 : System.Windows.Forms.UserControl, WizardLibrary.IWizardPage
	{
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Label namespaceLabel;
		private System.Windows.Forms.TextBox namespaceTextBox;
		private System.Windows.Forms.Label titleLabel;
		private System.Windows.Forms.TextBox titleTextBox;
		private System.Windows.Forms.Label descriptionLabel;
		private System.Windows.Forms.TextBox descriptionTextBox;
		private System.Windows.Forms.Label targetLabel;
		private System.Windows.Forms.ComboBox targetComboBox;
		private System.Windows.Forms.GroupBox projectTypeGroupBox;
		private System.Windows.Forms.RadioButton installerRadioButton;
		private System.Windows.Forms.RadioButton mergeModuleRadioButton;

		/// <summary>
		/// A blank 32×32 bitmap that Icon returns; nothing in this class draws on it.
		/// </summary>
		private Image icon = new Bitmap(32, 32);

		public Page1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.namespaceLabel = new System.Windows.Forms.Label();
			this.namespaceTextBox = new System.Windows.Forms.TextBox();
			this.titleLabel = new System.Windows.Forms.Label();
			this.titleTextBox = new System.Windows.Forms.TextBox();
			this.descriptionLabel = new System.Windows.Forms.Label();
			this.descriptionTextBox = new System.Windows.Forms.TextBox();
			this.targetLabel = new System.Windows.Forms.Label();
			this.targetComboBox = new System.Windows.Forms.ComboBox();
			this.projectTypeGroupBox = new System.Windows.Forms.GroupBox();
			this.installerRadioButton = new System.Windows.Forms.RadioButton();
			this.mergeModuleRadioButton = new System.Windows.Forms.RadioButton();
			this.projectTypeGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// namespaceLabel
			// 
			this.namespaceLabel.Location = new System.Drawing.Point(16, 16);
			this.namespaceLabel.Name = "namespaceLabel";
			this.namespaceLabel.Size = new System.Drawing.Size(112, 16);
			this.namespaceLabel.TabIndex = 0;
			this.namespaceLabel.Text = "&Namespace:";
			// 
			// namespaceTextBox
			// 
			this.namespaceTextBox.Location = new System.Drawing.Point(136, 16);
			this.namespaceTextBox.Name = "namespaceTextBox";
			this.namespaceTextBox.Size = new System.Drawing.Size(336, 21);
			this.namespaceTextBox.TabIndex = 1;
			// 
			// titleLabel
			// 
			this.titleLabel.Location = new System.Drawing.Point(16, 48);
			this.titleLabel.Name = "titleLabel";
			this.titleLabel.Size = new System.Drawing.Size(112, 16);
			this.titleLabel.TabIndex = 2;
			this.titleLabel.Text = "&Title:";
			// 
			// titleTextBox
			// 
			this.titleTextBox.Location = new System.Drawing.Point(136, 48);
			this.titleTextBox.Name = "titleTextBox";
			this.titleTextBox.Size = new System.Drawing.Size(336, 21);
			this.titleTextBox.TabIndex = 3;
			// 
			// descriptionLabel
			// 
			this.descriptionLabel.Location = new System.Drawing.Point(16, 80);
			this.descriptionLabel.Name = "descriptionLabel";
			this.descriptionLabel.Size = new System.Drawing.Size(112, 16);
			this.descriptionLabel.TabIndex = 4;
			this.descriptionLabel.Text = "&Description:";
			// 
			// descriptionTextBox
			// 
			this.descriptionTextBox.Location = new System.Drawing.Point(136, 80);
			this.descriptionTextBox.Name = "descriptionTextBox";
			this.descriptionTextBox.Size = new System.Drawing.Size(336, 21);
			this.descriptionTextBox.TabIndex = 5;
			// 
			// targetLabel
			// 
			this.targetLabel.Location = new System.Drawing.Point(16, 112);
			this.targetLabel.Name = "targetLabel";
			this.targetLabel.Size = new System.Drawing.Size(112, 16);
			this.targetLabel.TabIndex = 6;
			this.targetLabel.Text = "T&arget:";
			// 
			// targetComboBox
			// 
			this.targetComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.targetComboBox.Location = new System.Drawing.Point(136, 112);
			this.targetComboBox.Name = "targetComboBox";
			this.targetComboBox.Size = new System.Drawing.Size(336, 21);
			this.targetComboBox.TabIndex = 7;
			// 
			// projectTypeGroupBox
			// 
			this.projectTypeGroupBox.Controls.AddRange(new System.Windows.Forms.Control[] {
																							  this.mergeModuleRadioButton,
																							  this.installerRadioButton});
			this.projectTypeGroupBox.Location = new System.Drawing.Point(16, 152);
			this.projectTypeGroupBox.Name = "projectTypeGroupBox";
			this.projectTypeGroupBox.Size = new System.Drawing.Size(456, 80);
			this.projectTypeGroupBox.TabIndex = 8;
			this.projectTypeGroupBox.TabStop = false;
			this.projectTypeGroupBox.Text = "Project type";
			// 
			// installerRadioButton
			// 
			this.installerRadioButton.Location = new System.Drawing.Point(16, 24);
			this.installerRadioButton.Name = "installerRadioButton";
			this.installerRadioButton.Size = new System.Drawing.Size(424, 20);
			this.installerRadioButton.TabIndex = 0;
			this.installerRadioButton.Text = "&Installer (setup project)";
			// 
			// mergeModuleRadioButton
			// 
			this.mergeModuleRadioButton.Checked = true;
			this.mergeModuleRadioButton.Location = new System.Drawing.Point(16, 48);
			this.mergeModuleRadioButton.Name = "mergeModuleRadioButton";
			this.mergeModuleRadioButton.Size = new System.Drawing.Size(424, 20);
			this.mergeModuleRadioButton.TabIndex = 1;
			this.mergeModuleRadioButton.TabStop = true;
			this.mergeModuleRadioButton.Text = "&Merge module";
			// 
			// Page1
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.projectTypeGroupBox,
																		  this.targetComboBox,
																		  this.targetLabel,
																		  this.descriptionTextBox,
																		  this.descriptionLabel,
																		  this.titleTextBox,
																		  this.titleLabel,
																		  this.namespaceTextBox,
																		  this.namespaceLabel});
			this.Name = "Page1";
			this.Size = new System.Drawing.Size(496, 256);
			this.projectTypeGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region IWizardPage Members

		public void PerformWork1(WizardLibrary.WizardLibrary wizardLibrary)
		{
			// Trimming makes input of only spaces count as empty.
			if (namespaceTextBox.Text.Trim() == "")
				throw new Exception("Enter the collection's namespace.");
			if (titleTextBox.Text.Trim() == "")
				throw new Exception("Enter the collection's title.");
			// The combo box is a DropDownList, so its text is either one of the items or empty;
			// this check fails when no target has been chosen.
			if (!targetComboBox.Items.Contains(targetComboBox.Text))
				throw new Exception("Choose the target that the collection plugs into.");

			// Values are stored trimmed, so later file names use the trimmed namespace: "  My.Help
			// " gives "My.Help.HxC".
			wizardLibrary.customData["Namespace"] = namespaceTextBox.Text.Trim();
			wizardLibrary.customData["Title"] = titleTextBox.Text.Trim();
			wizardLibrary.customData["Description"] = descriptionTextBox.Text.Trim();
			wizardLibrary.customData["Target"] = targetComboBox.Text;
			// The merge module button starts checked, so ProjectType is "MergeModule" unless the
			// user picks the installer.
			wizardLibrary.customData["ProjectType"] = installerRadioButton.Checked ? "Installer" : "MergeModule";
		}

		/// <summary>
		/// Makes the project's CollectionFiles folder with the collection file and its four index
		/// files (the TOC file comes from Page3), and copies the post-build tool, its msi.dll
		/// replacement and the help registration tables module there from the wizard's own folder.
		/// </summary>
		public void PerformWork2(WizardLibrary.WizardLibrary wizardLibrary)
		{
			string ns = (string)wizardLibrary.customData["Namespace"];
			string collectionDir = Path.Combine(wizardLibrary.newProjectLocation, "CollectionFiles");
			// CreateDirectory does nothing when the folder already exists.
			Directory.CreateDirectory(collectionDir);

			ArrayList indexes = new ArrayList();
			// One index file is made for each value of the Indexes enum, named
			// namespace_value.HxK; for namespace "My.Help" and a value named K this gives
			// "My.Help_K.HxK".
			foreach (CollectionIndexProperties.Indexes index in Enum.GetValues(typeof(CollectionIndexProperties.Indexes)))
			{
				CollectionIndexProperties indexProps = new CollectionIndexProperties(index);
				indexProps.DTDVersion = "1.0";
				indexProps.FullPath = Path.Combine(collectionDir, ns + "_" + index + ".HxK");
				CollectionFiles.CreateCollectionIndex(indexProps);
				// The properties objects are kept so CreateCollectionHxC can list the index files
				// in the collection file.
				indexes.Add(indexProps);
			}

			CollectionProperties colProps = new CollectionProperties();
			colProps.DTDVersion = "1.0";
			colProps.Title = (string)wizardLibrary.customData["Title"];
			colProps.FullPath = Path.Combine(collectionDir, ns + ".HxC");
			// Only the path is set here, so the collection file can refer to the HxT.
			CollectionTOCProperties tocProps = new CollectionTOCProperties();
			tocProps.FullPath = Path.Combine(collectionDir, ns + ".HxT");
			CollectionFiles.CreateCollectionHxC(colProps, tocProps, indexes);

			// the files of the collection, to be installed with the chosen ones
			ArrayList collectionFiles = new ArrayList();
			// The order is HxC, HxT, then the index files in enum order; Page4 appends this list
			// to the source files.
			collectionFiles.Add(colProps.FullPath);
			collectionFiles.Add(tocProps.FullPath);
			foreach (CollectionIndexProperties indexProps in indexes)
				collectionFiles.Add(indexProps.FullPath);
			wizardLibrary.customData["CollectionFiles"] = collectionFiles;

			// The support files are taken from the folder of the assembly that holds Page1.
			string wizardDir = Path.GetDirectoryName(typeof(Page1).Assembly.Location);
			// Overwrite is on, so running again replaces earlier copies; a file missing from the
			// wizard's folder makes File.Copy throw.
			foreach (string file in new string[] {"FixRegTables.exe", "FixRegTables.exe.config", "libmsireplacement.so", "MSHelp2_RegTables__RTL_---_---.msm"})
				File.Copy(Path.Combine(wizardDir, file), Path.Combine(collectionDir, file), true);
		}

		public string HeadingLabel
		{
			get { return "Help collection"; }
		}

		public string DescriptionLabel
		{
			get { return "Name the collection, choose its target and its project type."; }
		}

		public Image Icon
		{
			get { return icon; }
		}

		public void ShowHelp()
		{
			MessageBox.Show(DescriptionLabel, HeadingLabel);
		}

		/// <summary>
		/// Offers the targets of DeploymentLibrary's Registration.xml.
		/// </summary>
		public void Initialize(WizardLibrary.WizardLibrary wizardLibrary)
		{
			XmlDocument registration = new XmlDocument();
			registration.Load(Path.Combine(Path.GetDirectoryName(typeof(DeploymentLibrary.Registration).Assembly.Location), "Registration.xml"));
			// Each Registration/Target/Id text becomes an item, in document order, added after any
			// items the list already holds.
			foreach (XmlNode id in registration.SelectNodes("Registration/Target/Id"))
				targetComboBox.Items.Add(id.InnerText);
		}

		#endregion
	}
}
