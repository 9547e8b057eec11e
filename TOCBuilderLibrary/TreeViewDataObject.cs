using System.Windows.Forms;
using System.Xml;

namespace TOCBuilderLibrary
{
	/// <summary>
	/// A node base class. It encapsulates all the needed information for the TreeView and the TOC XMLNode.
	/// </summary>
	public abstract class NodeBase : TreeNode
	{
		/// <summary>
		/// These values are positions in the tree view's image list, so the list must hold its
		/// images in exactly this order. Renumbering or reordering a member changes which picture
		/// is shown.
		/// </summary>
		private enum NodeImageIndexes
		{
			HierarchyRootOpenBook = 0,
			HierarchyRootClosedBook = 1,
			RegularOpenBook = 2,
			RegularClosedBook = 3,
			TOCOpenBook = 4,
			TOCClosedBook = 5,
			File = 6,
			TOCOpenBookSelected = 7,
			TOCClosedBookSelected = 8,
			FileSelected = 9
		};

		public enum NodeKind
		{
			HierarchyRoot,
			Regular,
			TOC,
			File,
			Dummy
		};

		private NodeKind nodeKind;
		private string hxsName;
		private System.Xml.XmlNode xmlNode;
		private bool selected;
		/// <summary>
		/// Nothing in this class sets this or childHxSName. Callers keep the two in step.
		/// </summary>
		private bool isChildTOC = false;
		private string childHxSName = null;

		// TOC node attributes (use the property definitions at the end of the file to get/set these attributes)
		private string attrId = "";
		private string attrNodeType = "";
		private string attrIcon = "";
		private string attrNew = "";
		private string attrTitle = "";
		private string attrLangId = "";
		private string attrFont = "";
		private string attrFontSize = "";
		private string attrCharset = "";
		private string attrUrl = "";
		private string attrOwner = "";


		/// <summary>
		/// This form is used when there is no XML entry. HxSName and XMLNode stay null, and every
		/// attribute property returns "".
		/// </summary>
		public NodeBase(NodeKind nodeKind)
		{
			this.nodeKind = nodeKind;
			this.DisplayClosed();
		}

		public NodeBase(NodeKind nodeKind, System.Xml.XmlNode nodeData, string hxsName)
		{
			this.nodeKind = nodeKind;
			this.hxsName = hxsName;
			this.xmlNode = nodeData;

			// Attributes are read once when the node is built. Later changes through the
			// properties are not written back to xmlNode, and changes to xmlNode are not seen
			// here.
			InitAttributes(nodeData);

			// selected is still false at this point, so a new node always starts with its
			// unselected closed icon.
			this.DisplayClosed();
		}

		public string HxSName
		{
			get { return this.hxsName; }
		}

		public System.Xml.XmlNode XMLNode
		{
			get { return this.xmlNode; }
		}

		/// <summary>
		/// Indicates whether this instance represents a child TOC node.
		/// </summary>
		public bool IsChildTOC
		{
			get { return this.isChildTOC; }
			set { this.isChildTOC = value; }
		}

		/// <summary>
		/// If this TOCNode instance represents a child TOC node, this field holds the full name of the child HxS file.
		/// </summary>
		public string ChildHxSName
		{
			// This is null unless a caller sets it, even when IsChildTOC is true.
			get { return this.childHxSName; }
			set { this.childHxSName = value; }
		}

		public void DisplayClosed()
		{
			// Dummy has no case here and keeps whatever index it already had. A new Dummy node
			// therefore keeps the TreeNode default.
			switch (nodeKind)
			{
				case NodeKind.HierarchyRoot:
					// ImageIndex and SelectedImageIndex always get the same value, so the tree
					// view does not switch pictures on its own when it selects a node.
					// Highlighting comes only from the Selected image entries.
					this.ImageIndex = (int)NodeImageIndexes.HierarchyRootClosedBook;
					this.SelectedImageIndex = (int)NodeImageIndexes.HierarchyRootClosedBook;
					break;
				case NodeKind.Regular:
					this.ImageIndex = (int)NodeImageIndexes.RegularClosedBook;
					this.SelectedImageIndex = (int)NodeImageIndexes.RegularClosedBook;
					break;
				case NodeKind.TOC:
					// The closed TOC and File icons depend on the selected flag that Select and
					// Deselect keep, not on the tree view's own selection. A node selected earlier
					// keeps its highlighted icon when it collapses.
					if (selected)
					{
						this.ImageIndex = (int)NodeImageIndexes.TOCClosedBookSelected;
						this.SelectedImageIndex = (int)NodeImageIndexes.TOCClosedBookSelected;
					}
					else
					{
						this.ImageIndex = (int)NodeImageIndexes.TOCClosedBook;
						this.SelectedImageIndex = (int)NodeImageIndexes.TOCClosedBook;
					}
					break;
				case NodeKind.File:
					if (selected)
					{
						this.ImageIndex = (int)NodeImageIndexes.FileSelected;
						this.SelectedImageIndex = (int)NodeImageIndexes.FileSelected;
					}
					else
					{
						this.ImageIndex = (int)NodeImageIndexes.File;
						this.SelectedImageIndex = (int)NodeImageIndexes.File;
					}
					break;
			}
		}

		//
		// Displays an expanded icon while expanding children.
		//
		public void DisplayExpanded()
		{
			// File and Dummy nodes have no open image and are left unchanged. HierarchyRoot and
			// Regular never show a selected variant.
			switch (nodeKind)
			{
				case NodeKind.HierarchyRoot:
					this.ImageIndex = (int)NodeImageIndexes.HierarchyRootOpenBook;
					this.SelectedImageIndex = (int)NodeImageIndexes.HierarchyRootOpenBook;
					break;
				case NodeKind.Regular:
					this.ImageIndex = (int)NodeImageIndexes.RegularOpenBook;
					this.SelectedImageIndex = (int)NodeImageIndexes.RegularOpenBook;
					break;
				case NodeKind.TOC:
					if (selected)
					{
						this.ImageIndex = (int)NodeImageIndexes.TOCOpenBookSelected;
						this.SelectedImageIndex = (int)NodeImageIndexes.TOCOpenBookSelected;
					}
					else
					{
						this.ImageIndex = (int)NodeImageIndexes.TOCOpenBook;
						this.SelectedImageIndex = (int)NodeImageIndexes.TOCOpenBook;
					}
					break;
			}
		}

		/// <summary>
		/// Select this node (visually select the node in the TreeView).
		/// </summary>
		public void Select()
		{
			this.selected = true;
			// Only TOC and File nodes get a new icon. For other kinds only the flag changes, and
			// that flag is never read for them.
			switch (nodeKind)
			{
				case NodeKind.TOC:
					// Open or closed is read from IsExpanded here, while DisplayExpanded and
					// DisplayClosed are told the state by the caller. If one of these is called
					// before the tree view updates IsExpanded, the wrong book picture can show.
					if (this.IsExpanded)
					{
						this.ImageIndex = (int)NodeImageIndexes.TOCOpenBookSelected;
						this.SelectedImageIndex = (int)NodeImageIndexes.TOCOpenBookSelected;
					}
					else
					{
						this.ImageIndex = (int)NodeImageIndexes.TOCClosedBookSelected;
						this.SelectedImageIndex = (int)NodeImageIndexes.TOCClosedBookSelected;
					}
					break;
				case NodeKind.File:
					this.ImageIndex = (int)NodeImageIndexes.FileSelected;
					this.SelectedImageIndex = (int)NodeImageIndexes.FileSelected;
					break;
			}
		}

		/// <summary>
		/// Deselect this node (visually deselect the node in the TreeView).
		/// </summary>
		public void Deselect()
		{
			this.selected = false;
			// This mirrors Select. It is also the only place the flag goes back to false, so the
			// highlighted icon stays until this is called.
			switch (nodeKind)
			{
				case NodeKind.TOC:
					if (this.IsExpanded)
					{
						this.ImageIndex = (int)NodeImageIndexes.TOCOpenBook;
						this.SelectedImageIndex = (int)NodeImageIndexes.TOCOpenBook;
					}
					else
					{
						this.ImageIndex = (int)NodeImageIndexes.TOCClosedBook;
						this.SelectedImageIndex = (int)NodeImageIndexes.TOCClosedBook;
					}
					break;
				case NodeKind.File:
					this.ImageIndex = (int)NodeImageIndexes.File;
					this.SelectedImageIndex = (int)NodeImageIndexes.File;
					break;
			}
		}

		/// <summary>
		/// Initialize the node's attributes from the xml data.
		/// </summary>
		/// <param name="nodeData"></param>
		private void InitAttributes(System.Xml.XmlNode nodeData)
		{
			// Each attribute has its own try block, so one missing attribute does not stop the
			// ones after it from being read. Any exception is swallowed, not only a missing
			// attribute.
			try
			{
				// GetNamedItem returns null for a missing attribute, so Value throws and the catch
				// leaves the default "". The same happens when nodeData or its Attributes is null,
				// so every field stays "".
				attrId = nodeData.Attributes.GetNamedItem("Id").Value;
			}
			catch
			{
				// the attribute does not exist -> don't worry -> leave as ""
			}

			try
			{
				attrNodeType = nodeData.Attributes.GetNamedItem("NodeType").Value;
			}
			catch
			{
				// the attribute does not exist -> don't worry -> leave as ""
			}
			
			try
			{
				attrIcon = nodeData.Attributes.GetNamedItem("Icon").Value;
			}
			catch
			{
				// the attribute does not exist -> don't worry -> leave as ""
			}

			try
			{
				attrNew = nodeData.Attributes.GetNamedItem("New").Value;
			}
			catch
			{
				// the attribute does not exist -> don't worry -> leave as ""
			}

			try
			{
				attrTitle = nodeData.Attributes.GetNamedItem("Title").Value;
			}
			catch
			{
				// the attribute does not exist -> don't worry -> leave as ""
			}

			try
			{
				attrLangId = nodeData.Attributes.GetNamedItem("LangId").Value;
			}
			catch
			{
				// the attribute does not exist -> don't worry -> leave as ""
			}

			try
			{
				attrFont = nodeData.Attributes.GetNamedItem("Font").Value;
			}
			catch
			{
				// the attribute does not exist -> don't worry -> leave as ""
			}

			try
			{
				attrFontSize = nodeData.Attributes.GetNamedItem("FontSize").Value;
			}
			catch
			{
				// the attribute does not exist -> don't worry -> leave as ""
			}

			try
			{
				attrCharset = nodeData.Attributes.GetNamedItem("Charset").Value;
			}
			catch
			{
				// the attribute does not exist -> don't worry -> leave as ""
			}

			try
			{
				attrUrl = nodeData.Attributes.GetNamedItem("Url").Value;
			}
			catch
			{
				// the attribute does not exist -> don't worry -> leave as ""
			}

			try
			{
				attrOwner = nodeData.Attributes.GetNamedItem("Owner").Value;
			}
			catch
			{
				// the attribute does not exist -> don't worry -> leave as ""
			}
		}

		/// <summary>
		/// Read write property for the Id attribute.
		/// </summary>
		public string Id
		{
			get
			{
				return attrId;
			}
			set
			{
				attrId = value;
			}
		}

		/// <summary>
		/// Read write property for the NodeType attribute.
		/// </summary>
		public string NodeType
		{
			get
			{
				return attrNodeType;
			}
			set
			{
				attrNodeType = value;
			}
		}

		/// <summary>
		/// Read write property for the Icon attribute.
		/// </summary>
		public string Icon
		{
			get
			{
				return attrIcon;
			}
			set
			{
				attrIcon = value;
			}
		}

		/// <summary>
		/// Read write property for the New attribute.
		/// </summary>
		public string New
		{
			get
			{
				return attrNew;
			}
			set
			{
				attrNew = value;
			}
		}

		/// <summary>
		/// Read write property for the Title attribute.
		/// </summary>
		public string Title
		{
			get
			{
				return attrTitle;
			}
			set
			{
				attrTitle = value;
			}
		}
		
		/// <summary>
		/// Read write property for the LangId attribute.
		/// </summary>
		public string LangId
		{
			get
			{
				return attrLangId;
			}
			set
			{
				attrLangId = value;
			}
		}

		/// <summary>
		/// Read write property for the Font attribute.
		/// </summary>
		public string Font
		{
			get
			{
				return attrFont;
			}
			set
			{
				attrFont = value;
			}
		}

		/// <summary>
		/// Read write property for the FontSize attribute.
		/// </summary>
		public string FontSize
		{
			get
			{
				return attrFontSize;
			}
			set
			{
				attrFontSize = value;
			}
		}

		/// <summary>
		/// Read write property for the Charset attribute.
		/// </summary>
		public string Charset
		{
			get
			{
				return attrCharset;
			}
			set
			{
				attrCharset = value;
			}
		}

		/// <summary>
		/// Read write property for the Url attribute.
		/// </summary>
		public string Url
		{
			get
			{
				return attrUrl;
			}
			set
			{
				attrUrl = value;
			}
		}

		/// <summary>
		/// Read write property for the Owner attribute.
		/// </summary>
		public string Owner
		{
			get
			{
				return attrOwner;
			}
			set
			{
				attrOwner = value;
			}
		}

	}

	/// <summary>
	/// A TOCNode node encapsulates a TOC entry (a XMLNode that represents a TOC entry).
	/// </summary>
	public class TOCNode : NodeBase
	{
		/// <summary>
		/// This form builds a TOC node with no XML entry and no HxS name.
		/// </summary>
		public TOCNode()
			: base(NodeKind.TOC)
		{
		}

		public TOCNode(System.Xml.XmlNode nodeData, string hxsName)
			: base(NodeKind.TOC, nodeData, hxsName)
		{
		}
	}
}
