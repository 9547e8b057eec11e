/*
 * Exercises the collection-file writers in CollectionFiles through three tests. The first builds a
 * TOC tree in a TOCBuilder control from two generated .HxS files, edits it with the control's
 * buttons and writes it as an .HxT. The second writes an .HxC that names the TOC and one index per
 * CollectionIndexProperties.Indexes value. The third writes an IntegrationWizard.xml from
 * WizardFileProperties. Each test works in its own folder from TestFiles.NewDir and reads the
 * written XML back through Load to check attributes and element counts.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using CollectionFilesLibrary;
using TOCBuilderLibrary;
using Xunit;

namespace HelpIntegrationWizard.Tests
{
	public class CollectionFilesTests
	{
		/// <summary>
		/// TOC for the Docs file: Intro with one child, Details, followed by Reference; the nested
		/// Details node is what the expand step checks.
		/// </summary>
		const string Hxt = "<HelpTOC><HelpTOCNode Title=\"Intro\"><HelpTOCNode Title=\"Details\"/></HelpTOCNode><HelpTOCNode Title=\"Reference\"/></HelpTOC>";

		static XmlDocument Load(string path)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, Load does not fetch anything named by a DOCTYPE in a written file.
			doc.XmlResolver = null;
			doc.Load(path);
			return doc;
		}

		/// <summary>
		/// Finds a direct child by its Name and clicks it; an unknown name gives null and then a
		/// NullReferenceException, and a non-Button gives an InvalidCastException.
		/// </summary>
		static void Click(Control owner, string button)
		{
			((Button)owner.Controls[button]).PerformClick();
		}

		[Fact]
		public void ATocBuiltFromTwoHxSFilesIsWrittenAsTheCollectionHxT()
		{
			string dir = TestFiles.NewDir();
			// Docs carries the TOC above, while Pages has no HxT and two html pages, so its tree
			// nodes take the page titles.
			ArrayList hxsFiles = new ArrayList {TestFiles.MakeHxS(dir, "Docs", Hxt), TestFiles.MakeHxS(dir, "Pages", null, "First page", "Second page")};

			using (Form form = new Form())
			{
				TOCBuilder builder = new TOCBuilder();
				form.Controls.Add(builder);
				form.Show();
				builder.LoadHxSFiles(hxsFiles);
				TreeView tree = (TreeView)builder.Controls["tocTreeView"];
				// The root holds Docs' two top-level entries followed by one node per Pages page,
				// four nodes in all.
				Assert.Equal(new[] {"Intro", "Reference", "First page", "Second page"}, Texts(builder.RootCollection));

				// expanding a TOC node shows its entry's children
				builder.RootCollection[0].Expand();
				Assert.Equal(new[] {"Details"}, Texts(builder.RootCollection[0].Nodes));

				// a regular node under the root, then the Pages run cut and pasted into it
				builder.Controls["nodeTitleTextBox"].Text = "Group";
				Click(builder, "addNodeButton");
				// The added node goes after the four loaded ones, so it is found at index 4.
				NodeBase group = (NodeBase)builder.RootCollection[4];
				// Selecting only index 3, the second Pages node, also changes the image of index
				// 2, the first node of that run.
				tree.SelectedNode = builder.RootCollection[3];
				Assert.Equal(9, builder.RootCollection[2].ImageIndex);    // the whole run is selected
				// Cut takes both Pages nodes off the root, which leaves Group at index 2; paste
				// then puts them under Group.
				Click(builder, "cutButton");
				tree.SelectedNode = group;
				Click(builder, "pasteButton");
				Assert.Equal(new[] {"Intro", "Reference", "Group"}, Texts(builder.RootCollection));
				Assert.Equal(new[] {"First page", "Second page"}, Texts(group.Nodes));
				// Moving a node onto itself is refused, and MoveNode returns false.
				Assert.False(builder.MoveNode(group, group));

				// These two settings are written as the PluginStyle and PluginTitle attributes of
				// the HelpTOC root.
				builder.PluginStyle = TOCBuilder.PluginStyles.AppendAsChild;
				builder.HierarchyRootNode.Text = "My Help";
				CollectionTOCProperties tocProps = new CollectionTOCProperties();
				tocProps.FullPath = Path.Combine(dir, "My.Help.HxT");
				// Written inside the using block, while the builder still lives on the form; both
				// are disposed when the block ends.
				CollectionFiles.CreateCollectionHxT(builder, tocProps);
			}

			XmlDocument hxt = Load(Path.Combine(dir, "My.Help.HxT"));
			Assert.Equal("AppendAsChild", hxt.SelectSingleNode("HelpTOC/@PluginStyle").Value);
			Assert.Equal("My Help", hxt.SelectSingleNode("HelpTOC/@PluginTitle").Value);
			XmlNodeList top = hxt.SelectNodes("HelpTOC/HelpTOCNode");
			// The Docs entries are written as one node with NodeType TOC and Url Docs, not as
			// Intro and Reference, so with Group there are only two top-level nodes.
			Assert.Equal(2, top.Count);
			Assert.Equal("TOC Docs", top[0].Attributes["NodeType"].Value + " " + top[0].Attributes["Url"].Value);
			Assert.Equal("Group", top[1].Attributes["Title"].Value);
			// Group's two Pages nodes are written as a single child whose Url is the HxS name, and
			// the count that follows confirms there is only one.
			Assert.Equal("Pages", top[1].SelectSingleNode("HelpTOCNode/@Url").Value);
			Assert.Equal(1, top[1].ChildNodes.Count);
		}

		/// <summary>
		/// Copies each node's Text in order; an empty collection gives an empty array.
		/// </summary>
		static string[] Texts(TreeNodeCollection nodes)
		{
			string[] texts = new string[nodes.Count];
			for (int i = 0; i < nodes.Count; i++)
				texts[i] = nodes[i].Text;
			return texts;
		}

		[Fact]
		public void TheHxCNamesTheTocAndEachIndexAndTheIndexesAreWritten()
		{
			string dir = TestFiles.NewDir();
			CollectionProperties colProps = new CollectionProperties();
			colProps.FullPath = Path.Combine(dir, "My.Help.HxC");
			colProps.Title = "My Help";
			CollectionTOCProperties tocProps = new CollectionTOCProperties();
			tocProps.FullPath = Path.Combine(dir, "My.Help.HxT");
			ArrayList indexes = new ArrayList();
			// One properties object and one .HxK file per Indexes value; the HxC is then expected
			// to list four KeywordIndexDef entries.
			foreach (CollectionIndexProperties.Indexes index in Enum.GetValues(typeof(CollectionIndexProperties.Indexes)))
			{
				CollectionIndexProperties indexProps = new CollectionIndexProperties(index);
				// The enum name is appended to My.Help, so K gives My.HelpK.HxK, the file read
				// back by the Visible check.
				indexProps.FullPath = Path.Combine(dir, "My.Help" + index + ".HxK");
				CollectionFiles.CreateCollectionIndex(indexProps);
				indexes.Add(indexProps);
			}
			// Runs after the loop, so every index properties object in the list already has its
			// FullPath set.
			CollectionFiles.CreateCollectionHxC(colProps, tocProps, indexes);

			XmlDocument hxc = Load(colProps.FullPath);
			Assert.Equal("My Help", hxc.SelectSingleNode("HelpCollection/@Title").Value);
			// TOCDef holds only the file name, not the full path set on tocProps.
			Assert.Equal("My.Help.HxT", hxc.SelectSingleNode("HelpCollection/TOCDef/@File").Value);
			Assert.Equal(4, hxc.SelectNodes("HelpCollection/KeywordIndexDef").Count);
			Assert.Equal(7, hxc.SelectNodes("HelpCollection/ItemMoniker").Count);
			// The K index is written visible and the NamedUrl index hidden; each file's HelpIndex
			// element is picked by its Name attribute.
			Assert.Equal("Yes", Load(Path.Combine(dir, "My.HelpK.HxK")).SelectSingleNode("HelpIndex[@Name='K']/@Visible").Value);
			Assert.Equal("No", Load(Path.Combine(dir, "My.HelpNamedUrl.HxK")).SelectSingleNode("HelpIndex[@Name='NamedUrl']/@Visible").Value);
		}

		[Fact]
		public void TheWizardFileIsWrittenInAFolderThatMustExist()
		{
			string dir = TestFiles.NewDir();
			// A folder that does not exist makes the constructor throw; Assert.Throws requires
			// exactly Exception, not a derived type.
			Assert.Throws<Exception>(() => new WizardFileProperties(Path.Combine(dir, "missing")));

			WizardFileProperties wizProps = new WizardFileProperties(dir);
			wizProps.ProjectType = "MergeModule";
			wizProps.Target = "VS";
			wizProps.Namespace = "My.Help";
			// Each row is one parent namespace, and only its first column is read back here.
			wizProps.ParentNamespaces = new string[,] {{"MS.VSCC", "_DEFAULT", "_DEFAULT"}};
			// A rooted slash path and a full path both come back as bare file names.
			wizProps.SourceFiles = new ArrayList {"/docs/Docs.HxS", Path.Combine(dir, "My.Help.HxC")};
			// Each filter row pairs a query with its description.
			wizProps.Filters = new string[,] {{"\"DocSet\"=\"My\"", "My docs"}};
			CollectionFiles.CreateWizardFile(wizProps);

			XmlDocument wizard = Load(Path.Combine(dir, "IntegrationWizard.xml"));
			Assert.Equal("MS.VSCC", wizard.SelectSingleNode("IntegrationWizard/ParentNamespaces/ParentNamespace/Name").InnerText);
			Assert.Equal("Docs.HxS My.Help.HxC", wizard.SelectNodes("IntegrationWizard/SourceFiles/SourceFile/Name")[0].InnerText + " " + wizard.SelectNodes("IntegrationWizard/SourceFiles/SourceFile/Name")[1].InnerText);
			Assert.Equal("My docs", wizard.SelectSingleNode("IntegrationWizard/Filters/Filter/Description").InnerText);
		}
	}
}
