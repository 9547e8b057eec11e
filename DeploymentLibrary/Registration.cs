/*
 * Loads Registration.xml and answers lookups by target id. For each Target element, keyed by its
 * Id text, the constructor stores an ArrayList whose slots follow TargetDataIndexes. The first
 * slot holds a rows-by-3 array of parent namespace Name, HxT and HxQ, and the second holds
 * absolute merge module paths. The Project overloads first read the target id from the project's
 * IntegrationWizard.xml, then call the string overloads.
 */
using System;
using System.Collections;
using System.IO;

using EnvDTE;
using System.Xml;

namespace DeploymentLibrary
{
	public class Registration
	{	
		private enum TargetDataIndexes	
		{
			ParentNamespaces = 0,
			MergeModules = 1
		}
		
		private Hashtable registrationData = new Hashtable();

		public Registration(String regFileDir)
		{
			// Ensures a trailing separator so that file names can be appended by concatenation,
			// e.g. "C:\lib" becomes "C:\lib\".
			if (!regFileDir.EndsWith("\\")) 
				regFileDir += "\\";
			
			XmlDocument regFile = new XmlDocument();
			regFile.Load(regFileDir + "Registration.xml");
			
			foreach (XmlNode target in regFile.SelectNodes("Registration/Target"))
			{
				ArrayList data = new ArrayList();
				
				XmlNodeList namespaces = target.SelectNodes("ParentNamespaces/ParentNamespace");
				
				// One row per ParentNamespace. A missing Name, HxT or HxQ child makes
				// SelectSingleNode return null, and the constructor then throws.
				String[,] parentNamespaces = new String[namespaces.Count, 3];
				
				int i = 0;
				foreach (XmlNode parentNamespace in namespaces)
				{
					parentNamespaces[i,0] = parentNamespace.SelectSingleNode("Name").InnerText;
					parentNamespaces[i,1] = parentNamespace.SelectSingleNode("HxT").InnerText;
					parentNamespaces[i,2] = parentNamespace.SelectSingleNode("HxQ").InnerText;
					i++;
				}

				data.Add(parentNamespaces);
				
				XmlNodeList mergeModules = target.SelectNodes("MergeModules/Module");
				String[] convertedMergeModulePaths = new String[mergeModules.Count];
				i = 0;
				foreach (XmlNode mergeModule in mergeModules)
				{
					// Module paths in the XML are relative to this directory, and GetFullPath
					// resolves them, e.g. "C:\lib\" + "..\m.msm" gives "C:\m.msm".
					convertedMergeModulePaths[i++] = Path.GetFullPath(regFileDir + mergeModule.InnerText);
				}
				
				data.Add(convertedMergeModulePaths);
				// A repeated Id overwrites the earlier entry.
				registrationData[target.SelectSingleNode("Id").InnerText] = data;
			}
		}

		public String[] GetMergeFiles(Project proj)
		{
			return GetMergeFiles(GetTarget(proj));
		}
		
		public String[] GetMergeFiles(String targetId)
		{
			ArrayList target = (ArrayList)registrationData[targetId];
			if (target == null) throw new Exception("Invalid target");
			// Returns the stored array itself, so changes a caller makes show up in later lookups.
			return (String[])target[(int)TargetDataIndexes.MergeModules];
		}
		
		public String[,] GetParentNamespaces(Project proj)
		{
			return GetParentNamespaces(GetTarget(proj));
		}
		
		public String[,] GetParentNamespaces(String targetId)
		{
			ArrayList target = (ArrayList)registrationData[targetId];
			if (target == null) throw new Exception("Invalid target");
			return (String[,])target[(int)TargetDataIndexes.ParentNamespaces];
		}
	
		private String GetTarget(Project proj)
		{
			String result = "";
			XmlDocument projWizFile = new XmlDocument();
		
			try
			{
				// Any failure to load the file or to find the Target node is swallowed, and result
				// keeps its initial value.
				projWizFile.Load(Path.GetDirectoryName(proj.FullName) + "\\CollectionFiles\\IntegrationWizard.xml");
				result = projWizFile.SelectSingleNode("IntegrationWizard/Target").InnerText;
			}
			catch{}
			
			return result;
		}
	}
}
