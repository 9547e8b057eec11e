/*
 * Writes four XML files that describe a help collection: the collection file, its table of
 * contents, one index file per call, and an integration wizard file. Each public static method
 * takes a property holder from this library and creates or overwrites the file at that holder's
 * FullPath. The output is an indented UTF-8 document with a DOCTYPE that names only the root
 * element. Most attributes are written only when their string is not empty. The TOC method walks a
 * TOCBuilder's root nodes through a recursive private iterator, which writes one entry for each
 * run of consecutive nodes that share an HxSName.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;
using System.Windows.Forms;
using TOCBuilderLibrary;

namespace CollectionFilesLibrary
{
  /// <summary>
  /// Has only static writers; an instance made by the empty constructor carries no state.
  /// </summary>
  public class CollectionFiles
  {
    public CollectionFiles()
    {}

    /// <summary>
    /// Writes the HelpCollection root with its non-empty attributes, then a TOCDef that points at
    /// the TOC file, one KeywordIndexDef per entry in colIndexes, and a fixed list of ItemMoniker
    /// entries. Every item in colIndexes must be a CollectionIndexProperties, because the foreach
    /// casts each element.
    /// </summary>
    public static void CreateCollectionHxC(CollectionProperties colProps, CollectionTOCProperties colTOCProps, ArrayList colIndexes)
    {
      // FileMode.Create truncates an existing file at this path or creates a new one.
      Stream colFile = new FileStream(colProps.FullPath, System.IO.FileMode.Create);
      XmlTextWriter xw = new XmlTextWriter(colFile, System.Text.Encoding.UTF8);
      xw.Formatting = Formatting.Indented;
      xw.Indentation = 4;

      xw.WriteStartDocument();
      // With a null public id, system id and subset, the DOCTYPE names only the root element.
      xw.WriteDocType("HelpCollection", null, null, null);
      // HelpCollection element
      xw.WriteStartElement("HelpCollection");
      // All attributes have to be written while the HelpCollection start tag is still open, so
      // these checks come before any child element. An empty string leaves its attribute out.
      if (colProps.DTDVersion != "")
        xw.WriteAttributeString("DTDVersion", colProps.DTDVersion);
      if (colProps.FileVersion != "")
        xw.WriteAttributeString("FileVersion", colProps.FileVersion);
      if (colProps.LangId != "")
        xw.WriteAttributeString("LangId", colProps.LangId);
      if (colProps.Title != "")
        xw.WriteAttributeString("Title", colProps.Title);
      if (colProps.Id != "")
        xw.WriteAttributeString("Id", colProps.Id);
      if (colProps.Font != "")
        xw.WriteAttributeString("Font", colProps.Font);
      if (colProps.FontSize != "")
        xw.WriteAttributeString("FontSize", colProps.FontSize);
      if (colProps.Charset != "")
        xw.WriteAttributeString("Charset", colProps.Charset);
      if (colProps.ParentNodeIcon != "")
        xw.WriteAttributeString("ParentNodeIcon", colProps.ParentNodeIcon);
      if (colProps.IconFile != "")
        xw.WriteAttributeString("IconFile", colProps.IconFile);
      
      // TOC element
      xw.WriteStartElement("TOCDef");
      // Only the file name is written and its directory is dropped, so the TOC file's FullPath
      // must be set before this call.
      xw.WriteAttributeString("File", Path.GetFileName(colTOCProps.FullPath));
      xw.WriteEndElement();

      // KeywordIndex elements
      foreach (CollectionIndexProperties colIndex in colIndexes)
      {
        xw.WriteStartElement("KeywordIndexDef");
        // Each index file is also referenced by name only. An empty colIndexes writes no
        // KeywordIndexDef.
        xw.WriteAttributeString("File", Path.GetFileName(colIndex.FullPath));
        xw.WriteEndElement();
      }

      // ItemMoniker elements
      string[,] imi = new string[7,3] { {"!DefaultToc", "HxDs.HxHierarchy", ""},
                                      {"!DefaultFullTextSearch", "HxDs.HxFullTextSearch", ""},
                                      {"!DefaultAssociativeIndex", "HxDs.HxIndex", "A"},
                                      {"!DefaultKeywordIndex", "HxDs.HxIndex", "K"},
                                      {"!DefaultContextWindowIndex", "HxDs.HxIndex", "F"},
                                      {"!DefaultNamedUrlIndex", "HxDs.HxIndex", "NamedUrl"},
                                      {"!SampleInfo", "HxDs.HxSampleCollection", ""}
                                    };
      // GetUpperBound(0) is 6 here, so seven ItemMoniker elements are written. Unlike the root
      // attributes, InitData is written even when its value is empty, which gives InitData="".
      for (int i = 0; i <= imi.GetUpperBound(0); i++)
      {
        xw.WriteStartElement("ItemMoniker");
        xw.WriteAttributeString("Name", imi[i,0]);
        xw.WriteAttributeString("ProgId", imi[i,1]);
        xw.WriteAttributeString("InitData", imi[i,2]);
        xw.WriteEndElement();
      }
      
      xw.WriteEndElement();

      xw.Flush();
      // Closing the writer also closes colFile, so the explicit close that follows has no further
      // effect.
      xw.Close();
      colFile.Close();
    }

    /// <summary>
    /// Writes the HelpTOC file: the root attributes from colTOCProps and toc, then one HelpTOCNode
    /// tree for each top-level group in toc.RootCollection, built by CreateTOCFileIterator.
    /// </summary>
    public static void CreateCollectionHxT(TOCBuilder toc, CollectionTOCProperties colTOCProps)
    {
      Stream tocFile = new FileStream(colTOCProps.FullPath, FileMode.Create);
      XmlTextWriter xw = new XmlTextWriter(tocFile, Encoding.UTF8);
      xw.Formatting = Formatting.Indented;
      xw.Indentation = 4;

      xw.WriteStartDocument();
      xw.WriteDocType("HelpTOC", null, null, null);

      // HelpTOC element
      xw.WriteStartElement("HelpTOC");

      // As in CreateCollectionHxC, every HelpTOC attribute is written before the first child node,
      // while the start tag is still open.
      if (colTOCProps.DTDVersion != "")
        xw.WriteAttributeString("DTDVersion", colTOCProps.DTDVersion);

      // PluginStyle is always written, as the enum member's name. PluginTitle is added only for
      // AppendAsChild, and it takes the text of the hierarchy root node.
      xw.WriteAttributeString("PluginStyle", toc.PluginStyle.ToString());
      if (toc.PluginStyle == TOCBuilderLibrary.TOCBuilder.PluginStyles.AppendAsChild)
        xw.WriteAttributeString("PluginTitle", toc.HierarchyRootNode.Text);

      if (colTOCProps.Id != "")
        xw.WriteAttributeString("Id", colTOCProps.Id);

      if (colTOCProps.FileVersion != "")
        xw.WriteAttributeString("FileVersion", colTOCProps.FileVersion);
      
      if (colTOCProps.LangId != "")
        xw.WriteAttributeString("LangId", colTOCProps.LangId);
      
      if (colTOCProps.Font != "")
        xw.WriteAttributeString("Font", colTOCProps.Font);
      
      if (colTOCProps.FontSize != "")
        xw.WriteAttributeString("FontSize", colTOCProps.FontSize);
      
      if (colTOCProps.Charset != "")
        xw.WriteAttributeString("Charset", colTOCProps.Charset);
      
      if (colTOCProps.ParentNodeIcon != "")
        xw.WriteAttributeString("ParentNodeIcon", colTOCProps.ParentNodeIcon);
      
      if (colTOCProps.IconFile != "")
        xw.WriteAttributeString("IconFile", colTOCProps.IconFile);

      // i is advanced inside the loop body, not in the header. A RegularNode moves it by one. Any
      // other node is written once, and i then skips every entry that TOCTable lists under its
      // HxSName; those entries must sit in the following consecutive slots. Example: root entries
      // [Regular, X, X, X, Regular], with TOCTable[X.HxSName] holding 3 items. i goes 0→1, then
      // 1→4 with one HelpTOCNode for the three, then 4→5, and the loop ends. That list must not be
      // empty, or i would not move.
      for(int i = 0; i <= toc.RootCollection.Count - 1; ) // create a HelpTOCNode for each top-level (Root) Node
      {
        NodeBase n = (NodeBase)toc.RootCollection[i];
        CreateTOCFileIterator(toc, n, xw);

        if (n is RegularNode)
          i++;
        else
          i += ((ArrayList)toc.TOCTable[n.HxSName]).Count;
      }

      xw.WriteEndElement();   // close HelpTOC element

      xw.Flush();
      xw.Close();
      tocFile.Close();
    }

    /// <summary>
    /// Writes a HelpIndex file that holds only the root element and its non-empty attributes. Name,
    /// AutoInclude, Merge, Sort and Visible are fixed by the CollectionIndexProperties constructor,
    /// so a K index always gets Name="K" and Yes for the other four.
    /// </summary>
    public static void CreateCollectionIndex(CollectionIndexProperties colIndexProps)
    {
      Stream indexFile = new FileStream(colIndexProps.FullPath, FileMode.Create);
      XmlTextWriter xw = new XmlTextWriter(indexFile, Encoding.UTF8);
      xw.Formatting = Formatting.Indented;
      xw.Indentation = 4;

      xw.WriteStartDocument();
      xw.WriteDocType("HelpIndex", null, null, null);

      xw.WriteStartElement("HelpIndex");
      if (colIndexProps.DTDVersion != "")
        xw.WriteAttributeString("DTDVersion", colIndexProps.DTDVersion);
      if (colIndexProps.Name != "")
        xw.WriteAttributeString("Name", colIndexProps.Name);
      if (colIndexProps.Id != "")
        xw.WriteAttributeString("Id", colIndexProps.Id);
      if (colIndexProps.AutoInclude != "")
        xw.WriteAttributeString("AutoInclude", colIndexProps.AutoInclude);
      if (colIndexProps.Merge != "")
        xw.WriteAttributeString("Merge", colIndexProps.Merge);
      if (colIndexProps.Sort != "")
        xw.WriteAttributeString("Sort", colIndexProps.Sort);
      if (colIndexProps.Title != "")
        xw.WriteAttributeString("Title", colIndexProps.Title);
      if (colIndexProps.Visible != "")
        xw.WriteAttributeString("Visible", colIndexProps.Visible);
      if (colIndexProps.LangId != "")
        xw.WriteAttributeString("LangId", colIndexProps.LangId);
      if (colIndexProps.Font != "")
        xw.WriteAttributeString("Font", colIndexProps.Font);
      if (colIndexProps.FontSize != "")
        xw.WriteAttributeString("FontSize", colIndexProps.FontSize);
      if (colIndexProps.Charset != "")
        xw.WriteAttributeString("Charset", colIndexProps.Charset);
      if (colIndexProps.FileVersion != "")
        xw.WriteAttributeString("FileVersion", colIndexProps.FileVersion);
      if (colIndexProps.UnsortedIndexLoc != "")
        xw.WriteAttributeString("UnsortedIndexLoc", colIndexProps.UnsortedIndexLoc);
      if (colIndexProps.PrefixChars != "")
        xw.WriteAttributeString("PrefixChars", colIndexProps.PrefixChars);

      // The element has no content, so WriteEndElement closes it in the short self-closing form.
      xw.WriteEndElement();   // end of Index element

      xw.Flush();
      xw.Close();
      indexFile.Close();
    }

    /// <summary>
    /// Writes the wizard file from wizProps: four text elements, then the ParentNamespaces,
    /// SourceFiles and Filters lists. Every element is closed with WriteFullEndElement, so an empty
    /// value still produces an open and close tag pair rather than a self-closing tag. The three
    /// lists must be assigned first, because WizardFileProperties leaves them null.
    /// </summary>
    public static void CreateWizardFile(WizardFileProperties wizProps)
    {
      Stream wizFile = new FileStream(wizProps.FullPath, FileMode.Create);
      XmlTextWriter xw = new XmlTextWriter(wizFile, Encoding.UTF8);
      xw.Formatting = Formatting.Indented;
      xw.Indentation = 4;
      
      xw.WriteStartDocument();
      xw.WriteDocType("IntegrationWizard", null, null, null);

      // IntegrationWizard element
      xw.WriteStartElement("IntegrationWizard");

      // Project_Type element
      xw.WriteStartElement("ProjectType");
      // WriteString escapes markup characters such as < and & in the value.
      xw.WriteString(wizProps.ProjectType);
      xw.WriteFullEndElement();

      // Target element
      xw.WriteStartElement("Target");
      xw.WriteString(wizProps.Target);
      xw.WriteFullEndElement();

      // Namespace element
      xw.WriteStartElement("Namespace");
      xw.WriteString(wizProps.Namespace);
      xw.WriteFullEndElement();

      // Description element
      xw.WriteStartElement("Description");
      xw.WriteString(wizProps.Description);
      xw.WriteFullEndElement();

      // ParentNamespaces element
      xw.WriteStartElement("ParentNamespaces");

      // ParentNamespace element(s)
      string[,] pn = wizProps.ParentNamespaces;
      // Each row of pn is one parent namespace, with at least three columns: the name, the HxT
      // value and the HxQ value. A zero-row array has GetUpperBound(0) of -1, so the body never
      // runs and ParentNamespaces stays empty.
      for (int i = 0; i <= pn.GetUpperBound(0); i++)
      {
        xw.WriteStartElement("ParentNamespace");
        
        // Name element
        xw.WriteStartElement("Name");
        xw.WriteString(pn[i,0]);
        xw.WriteFullEndElement();

        // HxT element
        xw.WriteStartElement("HxT");
        xw.WriteString(pn[i,1]);
        xw.WriteFullEndElement();

        // HxQ element
        xw.WriteStartElement("HxQ");
        xw.WriteString(pn[i,2]);
        xw.WriteFullEndElement();

        xw.WriteFullEndElement();       // close ParentNamespace element
      }

      xw.WriteFullEndElement();   // close ParentNamespaces element

      // SourceFiles element
      xw.WriteStartElement("SourceFiles");

      // SourceFile element(s)
      foreach (string f in wizProps.SourceFiles)
      {
        // Only the file name reaches the output. For example, C:\work\topics.HxS becomes
        // topics.HxS. Each item must be a string, because foreach casts it.
        string name = Path.GetFileName(f);

        xw.WriteStartElement("SourceFile");
        
        // Name element
        xw.WriteStartElement("Name");
        xw.WriteString(name);
        xw.WriteFullEndElement();

        // ComponentID element
        xw.WriteStartElement("ComponentID");
        // ComponentID is always left empty, but WriteFullEndElement still writes
        // <ComponentID></ComponentID>.
        xw.WriteFullEndElement();

        xw.WriteFullEndElement();       // close SourceFile element
      }

      xw.WriteFullEndElement();       // close SourceFiles element

      // Filters element
      xw.WriteStartElement("Filters");

      // Filter element(s)
      string[,] filters = wizProps.Filters;
      // Each row needs at least two columns: column 0 is the Query text and column 1 is its
      // Description. A zero-row array leaves Filters empty.
      for (int i = 0; i <= filters.GetUpperBound(0); i++)
      {
        xw.WriteStartElement("Filter");

        // Query element
        xw.WriteStartElement("Query");
        xw.WriteString(wizProps.Filters[i,0]);
        xw.WriteFullEndElement();

        // Description element
        xw.WriteStartElement("Description");
        xw.WriteString(wizProps.Filters[i,1]);
        xw.WriteFullEndElement();

        xw.WriteFullEndElement();   // close Filter element
      }
      
      xw.WriteFullEndElement();   // close Filters element

      xw.WriteFullEndElement();   // close IntegrationWizard element

      xw.Flush();
      xw.Close();
      wizFile.Close();
    }
    
    /// <summary>
    /// Writes one HelpTOCNode for node. A TOCNode or FileNode takes Id, NodeType and Url from
    /// TOCPropertiesTable under its HxSName and gets no child nodes here. Any other node writes its
    /// own non-empty attributes and then recurses into node.Nodes, skipping grouped entries the
    /// same way as the root loop in CreateCollectionHxT.
    /// </summary>
    private static void CreateTOCFileIterator(TOCBuilder toc, NodeBase node, XmlTextWriter writer)
    {
        writer.WriteStartElement("HelpTOCNode");
        if (node is TOCNode || node is FileNode)
        {
          // The lookup is by HxSName, so each TOCNode or FileNode needs a TOCProperties stored
          // under that name.
          TOCProperties tp = (TOCProperties)toc.TOCPropertiesTable[node.HxSName];
          if (tp.Id != "")
            writer.WriteAttributeString("Id", tp.Id);
          if (tp.NodeType != "")
            writer.WriteAttributeString("NodeType", tp.NodeType);
          if (tp.Url != "")
            writer.WriteAttributeString("Url", tp.Url);
        }
        else
        {
          if (node.Id != "")
            writer.WriteAttributeString("Id", node.Id);
          if (node.NodeType != "")
            writer.WriteAttributeString("NodeType", node.NodeType);
          if (node.Title != "")
            writer.WriteAttributeString("Title", node.Title);
          if (node.Url != "")
            writer.WriteAttributeString("Url", node.Url);
          if (node.Icon != "")
            writer.WriteAttributeString("Icon", node.Icon);
          if (node.New != "")
            writer.WriteAttributeString("New", node.New);
          if (node.LangId != "")
            writer.WriteAttributeString("LangId", node.LangId);
          if (node.Font != "")
            writer.WriteAttributeString("Font", node.Font);
          if (node.FontSize != "")
            writer.WriteAttributeString("FontSize", node.FontSize);
          if (node.Charset != "")
            writer.WriteAttributeString("Charset", node.Charset);
          if (node.Owner != "")
            writer.WriteAttributeString("Owner", node.Owner);

          // Each recursive call writes a complete nested HelpTOCNode before the next sibling
          // starts, which produces the hierarchy in the file.
          for(int i = 0; i <= node.Nodes.Count - 1; )
          {
            NodeBase n = (NodeBase)node.Nodes[i];
            CreateTOCFileIterator(toc, n, writer);

            if (n is RegularNode)
              i++;
            else
              i += ((ArrayList)toc.TOCTable[n.HxSName]).Count; // determine how many sequential elements there are
          }
        }
        writer.WriteEndElement();     // close HelpTOCNode
    }
  }
}
