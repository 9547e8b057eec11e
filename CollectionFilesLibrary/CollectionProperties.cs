/*
 * Carries the HelpCollection root attributes and the output path for CreateCollectionHxC. Every
 * value starts as an empty string, which that method treats as absent and leaves out of the file.
 * FullPath is not written as an attribute; it names the file that is created or overwritten.
 */
namespace CollectionFilesLibrary
{
  public class CollectionProperties
  {
    #region private variables
    private string id = "";
    private string dtdVersion = "";
    private string title = "";
    private string fileVersion = "";
    private string langId = "";
    
    private string font = "";
    private string fontSize = "";
    private string charset = "";

    private string parentNodeIcon = "";
    private string iconFile = "";

    private string fullPath = "";
    #endregion
    
    public CollectionProperties()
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

    public string Title
    {
      get { return title; }
      set { title = value; }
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
    /// Must hold a real path before CreateCollectionHxC runs, because it is passed straight to
    /// FileStream.
    /// </summary>
    public string FullPath
    {
      get { return fullPath; }
      set { fullPath = value; }
    }
    #endregion
  }
}
