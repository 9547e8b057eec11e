/*
 * Gathers the help source file paths, typed in or picked in a multi-select file dialog, and hands
 * them on. AddFile is the only way into the list, and it drops empty and duplicate paths; Remove
 * deletes every selected item. HxSFiles picks out the .HxS paths, which Page3 loads into its tree.
 * PerformWork1 requires at least one .HxS file and stores the whole list under SourceFiles, and
 * Page4 later extends that list.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace HelpIntegrationWizard
{
	/// <summary>
	/// The source files: the compiled help files and their companions (.HxS, .HxI, .HxQ, .HxR).
	/// </summary>
	public class Page2 : System.Windows.Forms.UserControl, WizardLibrary.IWizardPage
	{
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Label fileLabel;
		private System.Windows.Forms.TextBox fileTextBox;
		private System.Windows.Forms.Button browseButton;
		private System.Windows.Forms.Button addButton;
		private System.Windows.Forms.ListBox sourceFilesListBox;
		private System.Windows.Forms.Button removeButton;
		private System.Windows.Forms.OpenFileDialog openFileDialog;

		private Image icon = new Bitmap(32, 32);

		public Page2()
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
			this.fileLabel = new System.Windows.Forms.Label();
			this.fileTextBox = new System.Windows.Forms.TextBox();
			this.browseButton = new System.Windows.Forms.Button();
			this.addButton = new System.Windows.Forms.Button();
			this.sourceFilesListBox = new System.Windows.Forms.ListBox();
			this.removeButton = new System.Windows.Forms.Button();
			this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.SuspendLayout();
			// 
			// fileLabel
			// 
			this.fileLabel.Location = new System.Drawing.Point(16, 16);
			this.fileLabel.Name = "fileLabel";
			this.fileLabel.Size = new System.Drawing.Size(64, 16);
			this.fileLabel.TabIndex = 0;
			this.fileLabel.Text = "&File:";
			// 
			// fileTextBox
			// 
			this.fileTextBox.Location = new System.Drawing.Point(80, 16);
			this.fileTextBox.Name = "fileTextBox";
			this.fileTextBox.Size = new System.Drawing.Size(232, 21);
			this.fileTextBox.TabIndex = 1;
			// 
			// browseButton
			// 
			this.browseButton.Location = new System.Drawing.Point(320, 16);
			this.browseButton.Name = "browseButton";
			this.browseButton.TabIndex = 2;
			this.browseButton.Text = "&Browse...";
			this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
			// 
			// addButton
			// 
			this.addButton.Location = new System.Drawing.Point(400, 16);
			this.addButton.Name = "addButton";
			this.addButton.TabIndex = 3;
			this.addButton.Text = "&Add";
			this.addButton.Click += new System.EventHandler(this.addButton_Click);
			// 
			// sourceFilesListBox
			// 
			this.sourceFilesListBox.Location = new System.Drawing.Point(16, 48);
			this.sourceFilesListBox.Name = "sourceFilesListBox";
			this.sourceFilesListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.sourceFilesListBox.Size = new System.Drawing.Size(376, 186);
			this.sourceFilesListBox.TabIndex = 4;
			// 
			// removeButton
			// 
			this.removeButton.Location = new System.Drawing.Point(400, 48);
			this.removeButton.Name = "removeButton";
			this.removeButton.TabIndex = 5;
			this.removeButton.Text = "&Remove";
			this.removeButton.Click += new System.EventHandler(this.removeButton_Click);
			// 
			// openFileDialog
			// 
			this.openFileDialog.Filter = "Help files (*.HxS;*.HxI;*.HxQ;*.HxR)|*.HxS;*.HxI;*.HxQ;*.HxR|All files (*.*)|*.*";
			this.openFileDialog.Multiselect = true;
			this.openFileDialog.Title = "Add source files";
			// 
			// Page2
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.removeButton,
																		  this.sourceFilesListBox,
																		  this.addButton,
																		  this.browseButton,
																		  this.fileTextBox,
																		  this.fileLabel});
			this.Name = "Page2";
			this.Size = new System.Drawing.Size(496, 256);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The .HxS files now in the list, for the table of contents page.
		/// </summary>
		public ArrayList HxSFiles
		{
			get
			{
				ArrayList hxsFiles = new ArrayList();
				foreach (string file in sourceFilesListBox.Items)
				{
					// ToUpper makes the test case-insensitive, so "a.hxs" and "A.HxS" both pass;
					// .HxI, .HxQ and .HxR files are left out.
					if (file.ToUpper().EndsWith(".HXS"))
						hxsFiles.Add(file);
				}
				return hxsFiles;
			}
		}

		#region IWizardPage Members

		public void PerformWork1(WizardLibrary.WizardLibrary wizardLibrary)
		{
			if (HxSFiles.Count == 0)
				throw new Exception("Add at least one compiled help file (.HxS).");
			// A copy of the items is stored, so later edits to the list box do not change it.
			wizardLibrary.customData["SourceFiles"] = new ArrayList(sourceFilesListBox.Items);
		}

		public void PerformWork2(WizardLibrary.WizardLibrary wizardLibrary)
		{
		}

		public string HeadingLabel
		{
			get { return "Source files"; }
		}

		public string DescriptionLabel
		{
			get { return "Add the help files (.HxS) and their .HxI, .HxQ and .HxR files."; }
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

		#region Event Handlers
		private void browseButton_Click(object sender, System.EventArgs e)
		{
			if (openFileDialog.ShowDialog(this) == DialogResult.OK)
			{
				foreach (string file in openFileDialog.FileNames)
					AddFile(file);
			}
		}

		private void addButton_Click(object sender, System.EventArgs e)
		{
			// Trim plus AddFile's empty check means that a blank box adds nothing.
			AddFile(fileTextBox.Text.Trim());
			fileTextBox.Text = "";
		}

		private void AddFile(string file)
		{
			// Duplicates are found by exact string, so two paths that differ only in case count as
			// different files.
			if (file != "" && !sourceFilesListBox.Items.Contains(file))
				sourceFilesListBox.Items.Add(file);
		}

		private void removeButton_Click(object sender, System.EventArgs e)
		{
			// SelectedItems is copied first because removing items changes the selection while it
			// is being iterated.
			foreach (object file in new ArrayList(sourceFilesListBox.SelectedItems))
				sourceFilesListBox.Items.Remove(file);
		}
		#endregion
	}
}
