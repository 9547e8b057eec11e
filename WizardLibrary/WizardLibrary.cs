/*
 * Runs a multi-page wizard form that the Visual Studio automation model starts through
 * IDTWizard.Execute. That entry point copies the context parameters into public fields, then calls
 * the abstract Execute so a subclass can set the title and register pages with AddPage. It then
 * either shows the first page modally or, when silent, goes straight to the finish logic. Next and
 * Back swap the visible page inside hostPanel through the shared currentPage field, and Finish
 * runs every page's PerformWork1 pass before any PerformWork2 pass. Helpers open project items as
 * text documents to replace or strip tokens, and create the project from a template.
 */
using EnvDTE;

using System;
using System.Drawing;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace WizardLibrary {
	/// <summary>
	/// Base form for Visual Studio wizards that host a sequence of wizard pages.
	/// </summary>
	public abstract class WizardLibrary : System.Windows.Forms.Form, IDTWizard {
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Filled by Execute from ContextParams. Only the fields for the detected wizard type are
		/// set; the others keep their defaults.
		/// </summary>
		public string wizardType;
		public string newProjectName;
		public string newProjectLocation;
		public string visualStudioInstallDirectory;
		public bool exclusiveProject;
		public string newSolutionName;
		public bool runSilent;
		public string projectName;
		public ProjectItems projectItems;
		public string newItemLocation;
		public string newItemName;
		public string productInstallDirectory;
		public DTE application;
		public object[] CustomArguments;
		public ListDictionary customData = new ListDictionary();
		public abstract void Execute(DTE applicationObject);
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label captionLabel;
		private System.Windows.Forms.Label descriptionLabel;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.PictureBox iconPictureBox;
		/// <summary>
		/// Result handed back to Visual Studio. It starts as success and is overwritten by the
		/// Finish, Cancel and Back handlers.
		/// </summary>
		private wizardResult wizardResult;

		#region Default Members
		private System.Windows.Forms.Button nextButton;
		private System.Windows.Forms.Button backButton;
		private System.Windows.Forms.Button helpButton;
		private System.Windows.Forms.Button finishButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Panel hostPanel;
		#endregion

		public WizardLibrary()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			_wizardPages = new ArrayList();
			// A dialog closed without using any handler still reports success.
			wizardResult = wizardResult.wizardResultSuccess;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.hostPanel = new System.Windows.Forms.Panel();
			this.nextButton = new System.Windows.Forms.Button();
			this.backButton = new System.Windows.Forms.Button();
			this.helpButton = new System.Windows.Forms.Button();
			this.finishButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.iconPictureBox = new System.Windows.Forms.PictureBox();
			this.descriptionLabel = new System.Windows.Forms.Label();
			this.captionLabel = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// hostPanel
			// 
			this.hostPanel.Location = new System.Drawing.Point(0, 56);
			this.hostPanel.Name = "hostPanel";
			this.hostPanel.Size = new System.Drawing.Size(496, 256);
			this.hostPanel.TabIndex = 0;
			// 
			// nextButton
			// 
			this.nextButton.Location = new System.Drawing.Point(256, 328);
			this.nextButton.Name = "nextButton";
			this.nextButton.TabIndex = 1;
			this.nextButton.Text = "&Next >";
			this.nextButton.Click += new System.EventHandler(this.nextButton_Click);
			// 
			// backButton
			// 
			this.backButton.Location = new System.Drawing.Point(176, 328);
			this.backButton.Name = "backButton";
			this.backButton.TabIndex = 2;
			this.backButton.Text = "< &Back";
			this.backButton.Click += new System.EventHandler(this.backButton_Click);
			// 
			// helpButton
			// 
			this.helpButton.Location = new System.Drawing.Point(8, 328);
			this.helpButton.Name = "helpButton";
			this.helpButton.TabIndex = 3;
			this.helpButton.Text = "&Help";
			this.helpButton.Visible = false;
			this.helpButton.Click += new System.EventHandler(this.helpButton_Click);
			// 
			// finishButton
			// 
			this.finishButton.Location = new System.Drawing.Point(336, 328);
			this.finishButton.Name = "finishButton";
			this.finishButton.TabIndex = 4;
			this.finishButton.Text = "&Finish";
			this.finishButton.Click += new System.EventHandler(this.finishButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(416, 328);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 5;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.Color.White;
			this.panel1.Controls.AddRange(new System.Windows.Forms.Control[] {
																				 this.iconPictureBox,
																				 this.descriptionLabel,
																				 this.captionLabel});
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(512, 56);
			this.panel1.TabIndex = 6;
			// 
			// iconPictureBox
			// 
			this.iconPictureBox.Location = new System.Drawing.Point(440, 8);
			this.iconPictureBox.Name = "iconPictureBox";
			this.iconPictureBox.Size = new System.Drawing.Size(40, 40);
			this.iconPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.iconPictureBox.TabIndex = 2;
			this.iconPictureBox.TabStop = false;
			// 
			// descriptionLabel
			// 
			this.descriptionLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.descriptionLabel.Location = new System.Drawing.Point(24, 24);
			this.descriptionLabel.Name = "descriptionLabel";
			this.descriptionLabel.Size = new System.Drawing.Size(392, 32);
			this.descriptionLabel.TabIndex = 1;
			this.descriptionLabel.Text = "label1";
			// 
			// captionLabel
			// 
			this.captionLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.captionLabel.Location = new System.Drawing.Point(8, 8);
			this.captionLabel.Name = "captionLabel";
			this.captionLabel.Size = new System.Drawing.Size(408, 16);
			this.captionLabel.TabIndex = 0;
			this.captionLabel.Text = "label1";
			// 
			// groupBox1
			// 
			this.groupBox1.BackColor = System.Drawing.Color.White;
			this.groupBox1.Location = new System.Drawing.Point(0, 48);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(560, 8);
			this.groupBox1.TabIndex = 7;
			this.groupBox1.TabStop = false;
			// 
			// groupBox2
			// 
			this.groupBox2.Location = new System.Drawing.Point(0, 312);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(520, 8);
			this.groupBox2.TabIndex = 8;
			this.groupBox2.TabStop = false;
			// 
			// WizardLibrary
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(5F, 14F);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(498, 360);
			this.ControlBox = false;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.groupBox2,
																		  this.groupBox1,
																		  this.cancelButton,
																		  this.finishButton,
																		  this.helpButton,
																		  this.backButton,
																		  this.nextButton,
																		  this.hostPanel,
																		  this.panel1});
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WizardLibrary";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "WizardLibrary";
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region IDTWizard Members

		/// <summary>
		/// This method will be called when the wizard starts.  All UI goes here.
		/// </summary>
		/// <remarks>
		/// THIS METHOD IS CALLED BY VISUAL STUDIO.  DO NOT RENAME!
		/// </remarks>
		public void Execute(Object Application, IntPtr hwndOwner, ref object[] ContextParams, ref object[] CustomParams, ref wizardResult retval)
		{
			// A cancelled save prompt ends the wizard before any parameters are read or pages are
			// built.
			application = (DTE) Application;
			if (application.ItemOperations.PromptToSave == vsPromptResult.vsPromptResultCancelled) {
				retval = wizardResult.wizardResultCancel;
				return;
			}
			
			CustomArguments = CustomParams;
			// Index 0 names the wizard kind, and the meaning of indexes 1 to 6 depends on it, as
			// the two branches below show.
			wizardType = (string) ContextParams[0];

			// We're creating a new Project
			if (string.Compare(wizardType, Constants.vsWizardNewProject, true) == 0) {
				newProjectName = (string) ContextParams[1];
				newProjectLocation = (string) ContextParams[2];
				visualStudioInstallDirectory = (string) ContextParams[3];
				exclusiveProject = (bool) ContextParams[4];
				newSolutionName = (string) ContextParams[5];
				runSilent = (bool) ContextParams[6];
			} else if (string.Compare(wizardType, Constants.vsWizardAddItem, true) == 0) {
				projectName = (string) ContextParams[1];
				projectItems = (ProjectItems) ContextParams[2];
				newItemLocation = (string) ContextParams[3];
				newItemName = (string) ContextParams[4];
				productInstallDirectory = (string) ContextParams[5];
				runSilent = (bool) ContextParams[6];
			}
			
			
			
			
			// Pages added by the subclass here are the ones shown below, so AddPage must be called
			// within this call.
			Execute(application);


			// With no pages and not silent, no dialog is shown and retval keeps the value it came
			// in with.
			if ((_wizardPages.Count > 0) && !runSilent) {
				// If only one page, don't activate Next button
				if (_wizardPages.Count == 1) {
					nextButton.Enabled = false;
				}

				// Show/hide wizardPages as necessary
				currentPage = (IWizardPage) _wizardPages[0];
				((Control) _wizardPages[0]).Visible = true;

				// Set labels
				captionLabel.Text = currentPage.HeadingLabel;
				// With a title of "Setup" and three pages this reads "Setup (Page 1 of 3)". If
				// Title was never set, only the page counter appears.
				this.Text = wizardTitle + " (Page 1 of " + _wizardPages.Count.ToString() + ")";
				descriptionLabel.Text = currentPage.DescriptionLabel;
				iconPictureBox.Image = currentPage.Icon;

				// Wrapping hwndOwner makes the dialog modal to the Visual Studio window.
				// ShowDialog blocks until a handler calls Close.
				this.ShowDialog(new WinWrapper(hwndOwner));
				retval = wizardResult;
			} else if (runSilent) {
				// Silent runs skip the UI but still do both work passes on every page.
				finishButton_Click(null,null);
				retval = wizardResult;
			}
		}

		#endregion


		#region Properties
		/// <summary>
		/// Sets the caption of the MainPage
		/// </summary>
		public string Title
		{
			set
			{
				this.Text = value;
				// Kept separately because the navigation handlers rebuild the caption from it plus
				// the page counter.
				this.wizardTitle = value;
			}
		}

		#endregion

		#region Public Members

		private string wizardTitle;
		private IWizardPage currentPage;

		private ArrayList _wizardPages;
		/// <summary>
		/// Every page must also be a Control, because it is cast for sizing and parenting. The
		/// return value is the page's zero-based position, which decides its place in navigation.
		/// </summary>
		public int AddPage(IWizardPage page)
		{
			// Hide the page, set to hosting panel and return ID
			((Control) page).Visible = false;
			((Control) page).Parent = hostPanel;
			((Control) page).Top = 0;
			((Control) page).Left = 0;
			((Control) page).Width = hostPanel.Width;
			((Control) page).Height = hostPanel.Height;
			// Called after the page is parented and sized, so Initialize already sees its final
			// bounds and the owning wizard.
			page.Initialize(this);

			return _wizardPages.Add(page);
		}

		
		public void MakeReplacements(ProjectItem projectItem, string token, string replaceWith) 
		{
			Window fileWin;
			TextDocument txtDoc;
			TextRanges tr = null;
			// FromStart makes the replacement cover the whole document, not just the text after
			// the caret.
			int flags = (int) (vsFindOptions.vsFindOptionsFromStart | vsFindOptions.vsFindOptionsMatchCase | vsFindOptions.vsFindOptionsMatchWholeWord);
            
			fileWin = projectItem.Open(Constants.vsViewKindTextView);        
			txtDoc = (TextDocument) fileWin.Document.Object("TextDocument");
                  
			// Matches are case-sensitive and whole-word only, so a token embedded in a longer word
			// is left alone.
			txtDoc.ReplacePattern(token, replaceWith, flags, ref tr);
		}

		public void DeleteBetweenTokens(ProjectItem projectItem, string token1, string token2)
		{
			EditPoint endPoint = null;
			EditPoint EP, EP2;
			TextRanges tr = null;
			int flags = (int) (vsFindOptions.vsFindOptionsMatchCase | vsFindOptions.vsFindOptionsMatchWholeWord);
			Window fileWin;
			TextDocument txtDoc;
			fileWin = projectItem.Open(Constants.vsViewKindTextView);        
			txtDoc = (TextDocument) fileWin.Document.Object("TextDocument");

			EP = txtDoc.StartPoint.CreateEditPoint();
			EP2 = txtDoc.StartPoint.CreateEditPoint();

			// Each round finds the next token1 at EP2 and a token2 at EP, selects the text between
			// those two edit points and deletes it. The loop stops when either token is no longer
			// found.
			while (EP2.FindPattern(token1, flags, ref endPoint, ref tr)) {
				if (!EP.FindPattern(token2, flags, ref EP, ref tr)) break;
				txtDoc.Selection.MoveToPoint(EP2, false);
				txtDoc.Selection.MoveToPoint(EP, true);
				txtDoc.Selection.Delete(1);
			}
		}

		public Project CreateProject(string templatePath)
		{
			if ((newSolutionName != "") && exclusiveProject) {
				// The solution goes in the parent folder of the project, so "C:\a\b\Proj" gives
				// "C:\a\b". A location with no backslash or slash makes Substring throw.
				int x = newProjectLocation.LastIndexOfAny(new char[] {'\\', '/'});
				string solnPath = newProjectLocation.Substring(0, x);
				application.Solution.Create(solnPath, newSolutionName);

			}
			// The project folder is created before AddFromTemplate, so the template has an
			// existing target directory.
			System.IO.Directory.CreateDirectory(newProjectLocation);
			return application.Solution.AddFromTemplate( templatePath, newProjectLocation, newProjectName, exclusiveProject);
		}

		#endregion

		#region Event Handlers
		private void finishButton_Click(object sender, System.EventArgs e)
		{
			try {
				// Validation for all pages finishes before any page creates output. An exception
				// from any page stops the remaining pages in both passes.
				foreach (IWizardPage page in _wizardPages) {
					page.PerformWork1(this);
				}
				foreach (IWizardPage page in _wizardPages) {
					page.PerformWork2(this);
				}
				wizardResult = wizardResult.wizardResultSuccess;
			} catch (Exception) {
				// The exception is not rethrown; the caller only sees the failure result.
				wizardResult = wizardResult.wizardResultFailure;
			}

			// Closing also ends ShowDialog in Execute, which then returns wizardResult.
			this.Close();
		}

		private void nextButton_Click(object sender, System.EventArgs e)
		{
			// Hide current page
			((Control) currentPage).Visible = false;
			int currentIndex = _wizardPages.IndexOf(currentPage);

			// If current page is the last, there is no next page to show
			if ((currentIndex + 1) == _wizardPages.Count) {
				throw new Exception ("Error! No more pages, we should not be here.");
			} else {
				// We are moving to the last page, so disable Next
				if ((currentIndex + 2) == _wizardPages.Count) {
					nextButton.Enabled = false;
				}
				
				currentPage = (IWizardPage) _wizardPages[currentIndex + 1];

				((Control) currentPage).Visible = true;

				// Show the page
				captionLabel.Text = currentPage.HeadingLabel;
				descriptionLabel.Text = currentPage.DescriptionLabel;
				iconPictureBox.Image = currentPage.Icon;
				// currentIndex + 2 converts the old zero-based index into the new page's one-based
				// number.
				this.Text = wizardTitle + " (Page " + (currentIndex + 2).ToString() + " of " + _wizardPages.Count.ToString() + ")";
			}
		}

		private void backButton_Click(object sender, System.EventArgs e)
		{
			// Hide current page
			((Control) currentPage).Visible = false;
			int currentIndex = _wizardPages.IndexOf(currentPage);

			// Back on the first page closes the wizard with the back-out result instead of moving.
			if (currentIndex == 0) {
				// go back out of the wizard
				wizardResult = wizardResult.wizardResultBackOut;
				Close();
			} else {
				currentPage = (IWizardPage) _wizardPages[currentIndex - 1];
				// Moving back always leaves at least one page ahead, so Next is turned back on.
				nextButton.Enabled = true;

			}

			

			((Control) currentPage).Visible = true;
			
			captionLabel.Text = currentPage.HeadingLabel;
			descriptionLabel.Text = currentPage.DescriptionLabel;
			iconPictureBox.Image = currentPage.Icon;
			// The old zero-based index equals the new page's one-based number. For example, going
			// back from index 2 shows "Page 2 of 3".
			this.Text = wizardTitle + " (Page " + currentIndex.ToString() + " of " + _wizardPages.Count.ToString() + ")";
		}

		private void helpButton_Click(object sender, System.EventArgs e)
		{
			// Delegates to whichever page is showing. The Help button starts hidden, so a subclass
			// must make it visible for this handler to run.
			currentPage.ShowHelp();
		}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			wizardResult = wizardResult.wizardResultCancel;
			// The form's CancelButton is this button, so pressing Escape also goes through this
			// handler.
			Close();
		}

		#endregion

		// A class to wrap the numeric window handle with
		private class WinWrapper : System.Windows.Forms.IWin32Window {
			/// <summary>
			/// Owner handle supplied by Visual Studio, exposed through IWin32Window for ShowDialog.
			/// </summary>
			private IntPtr _handle;
			public WinWrapper(IntPtr handle) {_handle = handle;}
			public IntPtr Handle {get {return _handle;}}
		}
	}
}
