/*
 * Holds the content of the integration wizard file and fixes where that file is written. The
 * constructor resolves the given directory and sets FullPath. SourceFiles, ParentNamespaces and
 * Filters are null until assigned, and CreateWizardFile reads all three.
 */
using System;
using System.Collections;
using System.IO;

namespace CollectionFilesLibrary
{
  public class WizardFileProperties
  {
    #region private variables
    private string projType = "";
    private string target = "";
    private string nameSpace = "";
    private string desc = "";

    private ArrayList sourceFiles;
    private string[,] parentNamespaces;
    private string[,] filters;

    private string fullPath = "";
    #endregion

    /// <summary>
    /// A relative directory resolves against the current directory and gets a trailing backslash.
    /// For example, out with current directory C:\proj gives C:\proj\out\IntegrationWizard.xml. A
    /// missing directory throws before any file is written.
    /// </summary>
    public WizardFileProperties(string collectionFilesDir)
		{
      collectionFilesDir = Path.GetFullPath(collectionFilesDir);

      if (!collectionFilesDir.EndsWith(@"\"))
        collectionFilesDir += @"\";

      if (!Directory.Exists(collectionFilesDir))
        throw new Exception("CollectionFiles directory doesn't exist.");

      fullPath = collectionFilesDir + "IntegrationWizard.xml";
		}

    #region public properties
    public ArrayList SourceFiles
    {
      get { return sourceFiles; }
      set { sourceFiles = value; }
    }

    public string ProjectType
    {
      get { return projType; }
      set { projType = value; }
    }

    public string Target
    {
      get { return target; }
      set { target = value; }
    }

    public string Namespace
    {
      get { return nameSpace; }
      set { nameSpace = value; }
    }

    public string Description
    {
      get { return desc; }
      set { desc = value; }
    }

    public string FullPath
    {
      get { return fullPath; }
    }

    /// <summary>
    /// Each row holds a name, an HxT value and an HxQ value in columns 0 to 2, in the order
    /// CreateWizardFile reads them.
    /// </summary>
    public string[,] ParentNamespaces
    {
      get { return parentNamespaces; }
      set { parentNamespaces = value; }
    }

    /// <summary>
    /// Each row holds the query in column 0 and its description in column 1.
    /// </summary>
    public string[,] Filters
    {
      get { return filters; }
      set { filters = value; }
    }
    #endregion
  }
}
