using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CollectionFilesLibrary;
using TOCBuilderLibrary;

namespace HelpIntegrationWizard
{
	/// <summary>
	/// The table of contents, built from the .HxS files chosen on the source files page.
	/// </summary>
	public class Page3 : System.Windows.Forms.UserControl, WizardLibrary.IWizardPage
	{
		private System.ComponentModel.Container components = null;
		private TOCBuilderLibrary.TOCBuilder tocBuilder;

		private Image icon = new Bitmap(32, 32);
		private Page2 page2;

		public Page3(Page2 page2)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this.page2 = page2;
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
			this.tocBuilder = new TOCBuilderLibrary.TOCBuilder();
			this.SuspendLayout();
			// 
			// tocBuilder
			// 
			this.tocBuilder.Location = new System.Drawing.Point(4, 8);
			this.tocBuilder.Name = "tocBuilder";
			this.tocBuilder.Size = new System.Drawing.Size(488, 216);
			this.tocBuilder.TabIndex = 0;
			// 
			// Page3
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.tocBuilder});
			this.Name = "Page3";
			this.Size = new System.Drawing.Size(496, 256);
			this.VisibleChanged += new System.EventHandler(this.Page3_VisibleChanged);
			this.ResumeLayout(false);

		}
		#endregion

		#region IWizardPage Members

		public void PerformWork1(WizardLibrary.WizardLibrary wizardLibrary)
		{
		}

		/// <summary>
		/// Writes the collection's HxT from the tree, loaded with the source files page's current
		/// .HxS files; the plug-in title is the collection's title.
		/// </summary>
		public void PerformWork2(WizardLibrary.WizardLibrary wizardLibrary)
		{
			tocBuilder.LoadHxSFiles(page2.HxSFiles);
			tocBuilder.HierarchyRootNode.Text = (string)wizardLibrary.customData["Title"];

			CollectionTOCProperties tocProps = new CollectionTOCProperties();
			tocProps.DTDVersion = "1.0";
			tocProps.FullPath = Path.Combine(Path.Combine(wizardLibrary.newProjectLocation, "CollectionFiles"), (string)wizardLibrary.customData["Namespace"] + ".HxT");
			CollectionFiles.CreateCollectionHxT(tocBuilder, tocProps);
		}

		public string HeadingLabel
		{
			get { return "Table of contents"; }
		}

		public string DescriptionLabel
		{
			get { return "Arrange the help files' contents and choose the plug-in style."; }
		}

		public Image Icon
		{
			get { return icon; }
		}

		public void ShowHelp()
		{
			MessageBox.Show(DescriptionLabel, HeadingLabel);
		}

		public void Initialize(WizardLibrary.WizardLibrary wizardLibrary)
		{
		}

		#endregion

		private void Page3_VisibleChanged(object sender, System.EventArgs e)
		{
			if (!this.Visible)
				return;
			try
			{
				tocBuilder.LoadHxSFiles(page2.HxSFiles);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, HeadingLabel);
			}
		}
	}
}
