/*
 * Carries the HelpTOC root attributes and the output path for CreateCollectionHxT. The default
 * empty strings leave an attribute out. Unlike CollectionProperties, it has no Title.
 */
namespace CollectionFilesLibrary
{
  public class CollectionTOCProperties
  {
    #region private variables
    private string id = "";
    private string dtdVersion = "";
    private string fileVersion = "";
    private string langId = "";
    
    private string font = "";
    private string fontSize = "";
    private string charset = "";

    private string parentNodeIcon = "";
    private string iconFile = "";

    private string fullPath = "";
    #endregion
    
    public CollectionTOCProperties()
		{
		}

    #region public properties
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

    public string ParentNodeIcon
    {
      get { return parentNodeIcon; }
      set { parentNodeIcon = value; }
    }

    public string IconFile
    {
      get { return iconFile; }
      set { iconFile = value; }
    }

    /// <summary>
    /// Used twice: CreateCollectionHxT creates the file here, and CreateCollectionHxC writes just
    /// its file name into TOCDef. Both calls must see the same value.
    /// </summary>
    public string FullPath
    {
      get { return fullPath; }
      set { fullPath = value; }
    }
    #endregion
  }
}
