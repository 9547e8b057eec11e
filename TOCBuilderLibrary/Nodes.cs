namespace TOCBuilderLibrary
{
	/// <summary>
	/// A node the user adds to group other nodes; its title is its HelpTOCNode's Title.
	/// </summary>
	public class RegularNode : NodeBase
	{
		public RegularNode(string title)
			: base(NodeKind.Regular)
		{
			this.Title = title;
			this.Text = title;
		}
	}

	/// <summary>
	/// A node for one file of an HxS that has no HxT of its own.
	/// </summary>
	public class FileNode : NodeBase
	{
		public FileNode(string url, string title, string hxsName)
			: base(NodeKind.File, null, hxsName)
		{
			this.Url = url;
			this.Title = title;
			this.Text = title;
		}
	}
}
