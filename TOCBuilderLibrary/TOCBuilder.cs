using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using HelpLibrary;

namespace TOCBuilderLibrary
{
	/// <summary>
	/// The control in which a help collection's table of contents is built: a tree of the runs
	/// of nodes that each HxS brings, and of regular nodes that the user adds to group them.
	/// </summary>
	public class TOCBuilder : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// How the collection's TOC is plugged into its parent: its nodes flat, or under one
		/// node titled with the hierarchy root's text.
		/// </summary>
		public enum PluginStyles
		{
			Flat,
			AppendAsChild
		}

		/// <summary>
		/// The collection's root node.
		/// </summary>
		private class HierarchyRoot : NodeBase
		{
			public HierarchyRoot() : base(NodeKind.HierarchyRoot) {}
		}

		/// <summary>
		/// Stands in for a TOC node's children until the node is first expanded.
		/// </summary>
		private class DummyNode : NodeBase
		{
			public DummyNode() : base(NodeKind.Dummy) {}
		}

		private const string DragFormat = "TOCBuilderLibrary.NodeBase";

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TreeView tocTreeView;
		private System.Windows.Forms.ImageList nodeImageList;
		private System.Windows.Forms.Label nodeTitleLabel;
		private System.Windows.Forms.TextBox nodeTitleTextBox;
		private System.Windows.Forms.Button addNodeButton;
		private System.Windows.Forms.Button cutButton;
		private System.Windows.Forms.Button pasteButton;
		private System.Windows.Forms.Label pluginStyleLabel;
		private System.Windows.Forms.ComboBox pluginStyleComboBox;

		private NodeBase hierarchyRootNode;
		private Hashtable tocTable = new Hashtable();
		private Hashtable tocPropertiesTable = new Hashtable();
		private ArrayList selectedRun = new ArrayList();
		private NodeBase cutNode;

		public TOCBuilder()
		{
			InitializeComponent();

			// The image list holds blank placeholders, in the order of NodeBase's image indexes.
			for (int i = 0; i < 10; i++)
				nodeImageList.Images.Add(new Bitmap(16, 16));

			hierarchyRootNode = new HierarchyRoot();
			hierarchyRootNode.Text = "Collection";
			tocTreeView.Nodes.Add(hierarchyRootNode);
			pluginStyleComboBox.SelectedIndex = (int)PluginStyles.Flat;
		}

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
			this.components = new System.ComponentModel.Container();
			this.tocTreeView = new System.Windows.Forms.TreeView();
			this.nodeImageList = new System.Windows.Forms.ImageList(this.components);
			this.nodeTitleLabel = new System.Windows.Forms.Label();
			this.nodeTitleTextBox = new System.Windows.Forms.TextBox();
			this.addNodeButton = new System.Windows.Forms.Button();
			this.cutButton = new System.Windows.Forms.Button();
			this.pasteButton = new System.Windows.Forms.Button();
			this.pluginStyleLabel = new System.Windows.Forms.Label();
			this.pluginStyleComboBox = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			// 
			// tocTreeView
			// 
			this.tocTreeView.AllowDrop = true;
			this.tocTreeView.HideSelection = false;
			this.tocTreeView.ImageList = this.nodeImageList;
			this.tocTreeView.Location = new System.Drawing.Point(8, 8);
			this.tocTreeView.Name = "tocTreeView";
			this.tocTreeView.Size = new System.Drawing.Size(320, 200);
			this.tocTreeView.TabIndex = 0;
			this.tocTreeView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.tocTreeView_BeforeExpand);
			this.tocTreeView.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.tocTreeView_AfterCollapse);
			this.tocTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tocTreeView_AfterSelect);
			this.tocTreeView.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.tocTreeView_ItemDrag);
			this.tocTreeView.DragOver += new System.Windows.Forms.DragEventHandler(this.tocTreeView_DragOver);
			this.tocTreeView.DragDrop += new System.Windows.Forms.DragEventHandler(this.tocTreeView_DragDrop);
			// 
			// nodeImageList
			// 
			this.nodeImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.nodeImageList.ImageSize = new System.Drawing.Size(16, 16);
			// 
			// nodeTitleLabel
			// 
			this.nodeTitleLabel.Location = new System.Drawing.Point(336, 8);
			this.nodeTitleLabel.Name = "nodeTitleLabel";
			this.nodeTitleLabel.Size = new System.Drawing.Size(144, 16);
			this.nodeTitleLabel.TabIndex = 1;
			this.nodeTitleLabel.Text = "New node &title:";
			// 
			// nodeTitleTextBox
			// 
			this.nodeTitleTextBox.Location = new System.Drawing.Point(336, 24);
			this.nodeTitleTextBox.Name = "nodeTitleTextBox";
			this.nodeTitleTextBox.Size = new System.Drawing.Size(144, 21);
			this.nodeTitleTextBox.TabIndex = 2;
			// 
			// addNodeButton
			// 
			this.addNodeButton.Location = new System.Drawing.Point(336, 48);
			this.addNodeButton.Name = "addNodeButton";
			this.addNodeButton.TabIndex = 3;
			this.addNodeButton.Text = "&Add";
			this.addNodeButton.Click += new System.EventHandler(this.addNodeButton_Click);
			// 
			// cutButton
			// 
			this.cutButton.Location = new System.Drawing.Point(336, 88);
			this.cutButton.Name = "cutButton";
			this.cutButton.TabIndex = 4;
			this.cutButton.Text = "Cu&t";
			this.cutButton.Click += new System.EventHandler(this.cutButton_Click);
			// 
			// pasteButton
			// 
			this.pasteButton.Location = new System.Drawing.Point(336, 116);
			this.pasteButton.Name = "pasteButton";
			this.pasteButton.TabIndex = 5;
			this.pasteButton.Text = "&Paste";
			this.pasteButton.Click += new System.EventHandler(this.pasteButton_Click);
			// 
			// pluginStyleLabel
			// 
			this.pluginStyleLabel.Location = new System.Drawing.Point(336, 152);
			this.pluginStyleLabel.Name = "pluginStyleLabel";
			this.pluginStyleLabel.Size = new System.Drawing.Size(144, 16);
			this.pluginStyleLabel.TabIndex = 6;
			this.pluginStyleLabel.Text = "Plug-in &style:";
			// 
			// pluginStyleComboBox
			// 
			this.pluginStyleComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.pluginStyleComboBox.Items.AddRange(new object[] {
																	 "Flat",
																	 "AppendAsChild"});
			this.pluginStyleComboBox.Location = new System.Drawing.Point(336, 168);
			this.pluginStyleComboBox.Name = "pluginStyleComboBox";
			this.pluginStyleComboBox.Size = new System.Drawing.Size(144, 21);
			this.pluginStyleComboBox.TabIndex = 7;
			// 
			// TOCBuilder
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.pluginStyleComboBox,
																		  this.pluginStyleLabel,
																		  this.pasteButton,
																		  this.cutButton,
																		  this.addNodeButton,
																		  this.nodeTitleTextBox,
																		  this.nodeTitleLabel,
																		  this.tocTreeView});
			this.Name = "TOCBuilder";
			this.Size = new System.Drawing.Size(488, 216);
			this.ResumeLayout(false);

		}
		#endregion

		#region Properties
		public PluginStyles PluginStyle
		{
			get { return (PluginStyles)pluginStyleComboBox.SelectedIndex; }
			set { pluginStyleComboBox.SelectedIndex = (int)value; }
		}

		/// <summary>
		/// The collection's root node; its text is the plug-in title.
		/// </summary>
		public NodeBase HierarchyRootNode
		{
			get { return hierarchyRootNode; }
		}

		public TreeNodeCollection RootCollection
		{
			get { return hierarchyRootNode.Nodes; }
		}

		/// <summary>
		/// HxS name → ArrayList: the consecutive run of nodes that HxS put in one level.
		/// </summary>
		public Hashtable TOCTable
		{
			get { return tocTable; }
		}

		/// <summary>
		/// HxS name → TOCProperties of its run.
		/// </summary>
		public Hashtable TOCPropertiesTable
		{
			get { return tocPropertiesTable; }
		}
		#endregion

		#region Public Members
		/// <summary>
		/// Makes the tree hold a run for each of the given .HxS files: runs of files no longer
		/// listed go, new files get theirs under the root, and the others stay where they are.
		/// </summary>
		public void LoadHxSFiles(ArrayList hxsFiles)
		{
			Hashtable names = new Hashtable();
			foreach (string file in hxsFiles)
				names[Path.GetFileNameWithoutExtension(file)] = file;

			foreach (string hxsName in new ArrayList(tocTable.Keys))
			{
				if (!names.Contains(hxsName))
				{
					foreach (NodeBase n in (ArrayList)tocTable[hxsName])
						n.Remove();
					tocTable.Remove(hxsName);
					tocPropertiesTable.Remove(hxsName);
				}
			}

			foreach (string file in hxsFiles)
			{
				if (!tocTable.Contains(Path.GetFileNameWithoutExtension(file)))
					AddRun(new HxSManager(file));
			}
			hierarchyRootNode.Expand();
		}

		/// <summary>
		/// Moves a node, or the whole run of a TOC or file node, to the end of a regular node or
		/// of the root. Gives false, and moves nothing, for any other target or a move into itself.
		/// </summary>
		public bool MoveNode(NodeBase node, NodeBase target)
		{
			if (node == null || !(target is RegularNode || target == hierarchyRootNode))
				return false;

			ArrayList run = RunOf(node);
			for (TreeNode t = target; t != null; t = t.Parent)
			{
				if (run.Contains(t))
					return false;
			}

			foreach (NodeBase n in run)
			{
				n.Remove();
				target.Nodes.Add(n);
			}
			target.Expand();
			return true;
		}
		#endregion

		#region Helpers
		/// <summary>
		/// Adds the run of an HxS under the root: a TOC node for each top-level entry of its HxT,
		/// or, when it has no HxT, a file node for each of its HTML files.
		/// </summary>
		private void AddRun(HxSManager hxs)
		{
			ArrayList run = new ArrayList();
			XmlDocument hxt = null;
			try
			{
				hxt = hxs.GetHxTDoc();
			}
			catch
			{
				// no HxT: the run is made of the files
			}

			if (hxt != null)
			{
				foreach (XmlNode entry in hxt.SelectNodes("HelpTOC/HelpTOCNode"))
					run.Add(NewTOCNode(entry, hxs.Name));
			}
			else
			{
				foreach (string file in hxs.GetHelpFilesList())
				{
					string ext = Path.GetExtension(file).ToLower();
					if (ext == ".htm" || ext == ".html")
					{
						string title = hxs.GetHtmlTitle(file).Trim();
						run.Add(new FileNode(file, title != "" ? title : Path.GetFileName(file), hxs.Name));
					}
				}
			}

			foreach (NodeBase n in run)
				hierarchyRootNode.Nodes.Add(n);
			tocTable[hxs.Name] = run;
			tocPropertiesTable[hxs.Name] = new TOCProperties("TOC", hxs.Name);
		}

		private TOCNode NewTOCNode(XmlNode entry, string hxsName)
		{
			TOCNode node = new TOCNode(entry, hxsName);
			node.Text = node.Title;
			if (entry.SelectSingleNode("HelpTOCNode") != null)
				node.Nodes.Add(new DummyNode());
			return node;
		}

		/// <summary>
		/// What moves and is selected with a node: the run of a TOC or file node, else the node.
		/// </summary>
		private ArrayList RunOf(NodeBase node)
		{
			if ((node is TOCNode || node is FileNode) && tocTable.Contains(node.HxSName))
				return new ArrayList((ArrayList)tocTable[node.HxSName]);
			ArrayList single = new ArrayList();
			single.Add(node);
			return single;
		}

		private NodeBase SelectedOrRoot()
		{
			NodeBase node = tocTreeView.SelectedNode as NodeBase;
			return node is RegularNode ? node : hierarchyRootNode;
		}
		#endregion

		#region Event Handlers
		private void tocTreeView_BeforeExpand(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{
			NodeBase node = (NodeBase)e.Node;
			if (node.Nodes.Count == 1 && node.Nodes[0] is DummyNode)
			{
				node.Nodes.Clear();
				foreach (XmlNode entry in node.XMLNode.SelectNodes("HelpTOCNode"))
					node.Nodes.Add(NewTOCNode(entry, node.HxSName));
			}
			node.DisplayExpanded();
		}

		private void tocTreeView_AfterCollapse(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			((NodeBase)e.Node).DisplayClosed();
		}

		private void tocTreeView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			foreach (NodeBase n in selectedRun)
				n.Deselect();
			selectedRun = RunOf((NodeBase)e.Node);
			foreach (NodeBase n in selectedRun)
				n.Select();
		}

		private void addNodeButton_Click(object sender, System.EventArgs e)
		{
			if (nodeTitleTextBox.Text.Trim() == "")
				return;
			NodeBase target = SelectedOrRoot();
			target.Nodes.Add(new RegularNode(nodeTitleTextBox.Text.Trim()));
			target.Expand();
			nodeTitleTextBox.Text = "";
		}

		private void cutButton_Click(object sender, System.EventArgs e)
		{
			cutNode = tocTreeView.SelectedNode as NodeBase;
		}

		private void pasteButton_Click(object sender, System.EventArgs e)
		{
			if (MoveNode(cutNode, SelectedOrRoot()))
				cutNode = null;
		}

		private void tocTreeView_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e)
		{
			tocTreeView.DoDragDrop(new DataObject(DragFormat, e.Item), DragDropEffects.Move);
		}

		private void tocTreeView_DragOver(object sender, System.Windows.Forms.DragEventArgs e)
		{
			NodeBase target = tocTreeView.GetNodeAt(tocTreeView.PointToClient(new Point(e.X, e.Y))) as NodeBase;
			bool canDrop = e.Data.GetDataPresent(DragFormat) && (target is RegularNode || target == hierarchyRootNode);
			e.Effect = canDrop ? DragDropEffects.Move : DragDropEffects.None;
		}

		private void tocTreeView_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			NodeBase target = tocTreeView.GetNodeAt(tocTreeView.PointToClient(new Point(e.X, e.Y))) as NodeBase;
			MoveNode((NodeBase)e.Data.GetData(DragFormat), target);
		}
		#endregion
	}
}
