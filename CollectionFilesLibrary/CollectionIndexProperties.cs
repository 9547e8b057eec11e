/*
 * Holds the attribute values and output path for one index file. CreateCollectionIndex writes that
 * file, and CreateCollectionHxC refers to it by file name. The index kind chosen at construction
 * fixes Name, Visible, AutoInclude, Merge and Sort, which have no setters. Every other value
 * starts empty and is left out of the file until it is set.
 */
namespace CollectionFilesLibrary
{
  public class CollectionIndexProperties
  {
    #region private variables
    private string name = "";
    private string id = "";
    private string dtdVersion = "";
    private string fileVersion = "";
    private string autoInclude = "";
    private string merge = "";
    private string sort = "";
    private string unsortedIndexLoc = "";
    private string title = "";
    private string visible = "";
    private string langId = "";
    private string font = "";
    private string fontSize = "";
    private string charset = "";
    private string prefixChars = "";

    private string fullPath = "";
    #endregion

    /// <summary>
    /// Name receives the member's name, so K gives "K" and NamedUrl gives "NamedUrl". The numeric
    /// values are not used in this library.
    /// </summary>
    public enum Indexes
    {
      K = 0,
      A = 1,
      F = 2,
      NamedUrl = 3
    }
    
    public CollectionIndexProperties(Indexes index)
		{
			name = index.ToString();
      // Only K is visible: K gives Visible="Yes", while A, F and NamedUrl give "No".
      if (index == Indexes.K)
        visible = "Yes";
      else
        visible = "No";
      autoInclude = "Yes";
      merge = "Yes";
      sort = "Yes";
		}

    #region public properties
    public string Name
    {
      get { return name; }
    }

    public string Id
    {
      get { return id; }
      set { id = value; }
    }

    public string DTDVersion
    {
      get { return dtdVersion; }
      set { dtdVersion = value; }
    }

    public string FileVersion
    {
      get { return fileVersion; }
      set { fileVersion = value; }
    }

    public string AutoInclude
    {
      get { return autoInclude; }
    }

    public string Merge
    {
      get { return merge; }
    }

    public string Sort
    {
      get { return sort; }
    }

    public string UnsortedIndexLoc
    {
      get { return unsortedIndexLoc; }
      set { unsortedIndexLoc = value; }
    }

    public string Title
    {
      get { return title; }
      set { title = value; }
    }

    public string Visible
    {
      get { return visible; }
    }

    public string LangId
    {
      get { return langId; }
      set { langId = value; }
    }

    public string Font
    {
      get { return font; }
      set { font = value; }
    }

    public string FontSize
    {
      get { return fontSize; }
      set { fontSize = value; }
    }

    public string Charset
    {
      get { return charset; }
      set { charset = value; }
    }

    public string PrefixChars
    {
      get { return prefixChars; }
      set { prefixChars = value; }
    }

    /// <summary>
    /// CreateCollectionIndex creates the file at this path, and CreateCollectionHxC writes only its
    /// file name into KeywordIndexDef.
    /// </summary>
    public string FullPath
    {
      get { return fullPath; }
      set { fullPath = value; }
    }
    #endregion
  }
}
