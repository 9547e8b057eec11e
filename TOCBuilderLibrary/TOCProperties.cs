namespace TOCBuilderLibrary
{
	/// <summary>
	/// What the collection's HxT gets for the run of nodes of one HxS: a HelpTOCNode with these
	/// attributes (empty ones are left out).
	/// </summary>
	public class TOCProperties
	{
		private string id = "";
		private string nodeType = "";
		private string url = "";

		public TOCProperties(string nodeType, string url)
		{
			this.nodeType = nodeType;
			this.url = url;
		}

		public string Id
		{
			get { return id; }
		}

		public string NodeType
		{
			get { return nodeType; }
		}

		public string Url
		{
			get { return url; }
		}
	}
}
