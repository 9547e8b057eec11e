/*
 * Collects the collection's filters in a two-column grid, then turns everything earlier pages
 * stored in customData into the wizard file and the deployment project. PerformWork1 checks each
 * filled row and stores a rows×2 string array under Filters. PerformWork2 reads Namespace, Target,
 * Description, ProjectType, SourceFiles and CollectionFiles, so the earlier pages' steps must have
 * run first. It merges the collection files into the source list and writes the wizard file with
 * the target's parent namespaces. It then builds the deployment project in order: source files,
 * registration merge modules, then the post-build command.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CollectionFilesLibrary;
using DeploymentLibrary;

namespace HelpIntegrationWizard
{
	/// <summary>
	/// The filters: a query and a description each. Finish writes the wizard file and makes the
	/// deployment project that installs the collection.
	/// </summary>
	public class Page4 : System.Windows.Forms.UserControl, WizardLibrary.IWizardPage
	{
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Label filtersLabel;
		private System.Windows.Forms.DataGridView filtersDataGridView;
		private System.Windows.Forms.DataGridViewTextBoxColumn queryColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn descriptionColumn;

		private Image icon = new Bitmap(32, 32);

		public Page4()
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
			this.filtersLabel = new System.Windows.Forms.Label();
			this.filtersDataGridView = new System.Windows.Forms.DataGridView();
			this.queryColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.descriptionColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			((System.ComponentModel.ISupportInitialize)(this.filtersDataGridView)).BeginInit();
			this.SuspendLayout();
			// 
			// filtersLabel
			// 
			this.filtersLabel.Location = new System.Drawing.Point(16, 16);
			this.filtersLabel.Name = "filtersLabel";
			this.filtersLabel.Size = new System.Drawing.Size(456, 16);
			this.filtersLabel.TabIndex = 0;
			this.filtersLabel.Text = "&Filters of the collection:";
			// 
			// filtersDataGridView
			// 
			this.filtersDataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
																										 this.queryColumn,
																										 this.descriptionColumn});
			this.filtersDataGridView.Location = new System.Drawing.Point(16, 40);
			this.filtersDataGridView.Name = "filtersDataGridView";
			this.filtersDataGridView.Size = new System.Drawing.Size(456, 200);
			this.filtersDataGridView.TabIndex = 1;
			// 
			// queryColumn
			// 
			this.queryColumn.HeaderText = "Query";
			this.queryColumn.Name = "queryColumn";
			this.queryColumn.Width = 200;
			// 
			// descriptionColumn
			// 
			this.descriptionColumn.HeaderText = "Description";
			this.descriptionColumn.Name = "descriptionColumn";
			this.descriptionColumn.Width = 200;
			// 
			// Page4
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.filtersDataGridView,
																		  this.filtersLabel});
			this.Name = "Page4";
			this.Size = new System.Drawing.Size(496, 256);
			((System.ComponentModel.ISupportInitialize)(this.filtersDataGridView)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#region IWizardPage Members

		/// <summary>
		/// Takes the filter rows, each with both a query and a description.
		/// </summary>
		public void PerformWork1(WizardLibrary.WizardLibrary wizardLibrary)
		{
			ArrayList rows = new ArrayList();
			foreach (DataGridViewRow row in filtersDataGridView.Rows)
			{
				// The grid's empty row for new entries is skipped, so an untouched grid gives a
				// 0×2 array, meaning no filters.
				if (!row.IsNewRow)
					rows.Add(row);
			}

			// Column 0 holds the query and column 1 the description; two filled rows give a [2,2]
			// array.
			string[,] filters = new string[rows.Count, 2];
			for (int i = 0; i < rows.Count; i++)
			{
				DataGridViewRow row = (DataGridViewRow)rows[i];
				// Convert.ToString turns a null cell into an empty string, so an unedited cell
				// fails the check below instead of throwing.
				filters[i, 0] = Convert.ToString(row.Cells[0].Value).Trim();
				filters[i, 1] = Convert.ToString(row.Cells[1].Value).Trim();
				// Rows are numbered from 1 in the message, so the third row gives "Filter 3
				// needs…".
				if (filters[i, 0] == "" || filters[i, 1] == "")
					throw new Exception("Filter " + (i + 1) + " needs both a query and a description.");
			}
			wizardLibrary.customData["Filters"] = filters;
		}

		/// <summary>
		/// Writes IntegrationWizard.xml, then makes the deployment project of the chosen type
		/// with the chosen files and the collection files, the registration merge modules of the
		/// target and the post-build command.
		/// </summary>
		public void PerformWork2(WizardLibrary.WizardLibrary wizardLibrary)
		{
			string ns = (string)wizardLibrary.customData["Namespace"];
			string target = (string)wizardLibrary.customData["Target"];
			string collectionDir = Path.Combine(wizardLibrary.newProjectLocation, "CollectionFiles");

			// The Page2 list is copied before the collection files are appended, and the merged
			// list is stored back before the deployment project is built from wizardLibrary.
			ArrayList sourceFiles = new ArrayList((ArrayList)wizardLibrary.customData["SourceFiles"]);
			sourceFiles.AddRange((ArrayList)wizardLibrary.customData["CollectionFiles"]);
			wizardLibrary.customData["SourceFiles"] = sourceFiles;

			// Registration is read from the DeploymentLibrary assembly's folder, the same folder
			// Page1 reads Registration.xml from.
			Registration registration = new Registration(Path.GetDirectoryName(typeof(Registration).Assembly.Location));
			WizardFileProperties wizProps = new WizardFileProperties(collectionDir);
			wizProps.ProjectType = (string)wizardLibrary.customData["ProjectType"];
			wizProps.Target = target;
			wizProps.Namespace = ns;
			wizProps.Description = (string)wizardLibrary.customData["Description"];
			wizProps.ParentNamespaces = registration.GetParentNamespaces(target);
			wizProps.SourceFiles = sourceFiles;
			wizProps.Filters = (string[,])wizardLibrary.customData["Filters"];
			CollectionFiles.CreateWizardFile(wizProps);

			// The deployment steps run in this order after the wizard file is written; a throw in
			// one skips the rest.
			DeploymentProject deployment = new DeploymentProject(wizardLibrary);
			deployment.AddSourceFiles(wizardLibrary);
			deployment.AddRegistrationMergeModules();
			deployment.AddPostBuildCommand(wizardLibrary);
		}

		public string HeadingLabel
		{
			get { return "Filters"; }
		}

		public string DescriptionLabel
		{
			get { return "Add the collection's filters: a query and a description each."; }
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
	}
}
