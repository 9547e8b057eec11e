/*
 * Checks HxSManager on compound-file .HxS files written by TestFiles.MakeHxS. It reads the
 * embedded HxT, lists the stored files and reads a page's title. It also checks that a plain text
 * file and an HxS without an HxT are refused, each with an exact exception message.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using HelpLibrary;
using Xunit;

namespace HelpIntegrationWizard.Tests
{
	public class HelpLibraryTests
	{
		/// <summary>
		/// The non-ASCII title checks that HxT text written as UTF-8 is read back unchanged.
		/// </summary>
		const string Hxt = "<HelpTOC DTDVersion=\"1.0\"><HelpTOCNode Title=\"Intro\" Url=\"html/page0.htm\"><HelpTOCNode Title=\"Details\" Url=\"html/page1.htm\"/></HelpTOCNode><HelpTOCNode Title=\"Référence — Übersicht\"/></HelpTOC>";

		[Fact]
		public void ReadsTheTocFilesAndTitlesOfAnHxS()
		{
			HxSManager hxs = new HxSManager(TestFiles.MakeHxS(TestFiles.NewDir(), "Docs", Hxt, "First page", "Second page"));

			XmlDocument toc = hxs.GetHxTDoc();
			Assert.Equal(2, toc.SelectNodes("HelpTOC/HelpTOCNode").Count);
			Assert.Equal("Details", toc.SelectSingleNode("HelpTOC/HelpTOCNode/HelpTOCNode/@Title").Value);
			Assert.Equal("Référence — Übersicht", toc.SelectSingleNode("HelpTOC/HelpTOCNode[2]/@Title").Value);
			ArrayList files = hxs.GetHelpFilesList();
			// Sorted first because the order of the list is not asserted.
			files.Sort();
			// Listed paths start with a slash, and the $OBJINST stream written by MakeHxS is not
			// among them.
			Assert.Equal("/Docs.HxT /html/page0.htm /html/page1.htm", string.Join(" ", (string[])files.ToArray(typeof(string))));
			Assert.Equal("Second page", hxs.GetHtmlTitle("/html/page1.htm"));
		}

		[Fact]
		public void AFileThatIsNoStorageOrHasNoHxTIsRefused()
		{
			string dir = TestFiles.NewDir();
			string text = Path.Combine(dir, "Plain.HxS");
			File.WriteAllText(text, "not a compound file");
			Assert.Equal("Unable to open HxS storage.", Assert.Throws<Exception>(() => new HxSManager(text)).Message);

			HxSManager hxs = new HxSManager(TestFiles.MakeHxS(dir, "Pages", null, "Only page"));
			// The Pages file opens without error; the missing HxT only shows up when GetHxTDoc is
			// called.
			Assert.Equal("Pages.HxS doesn't contain an HxT file.", Assert.Throws<Exception>(() => hxs.GetHxTDoc()).Message);
		}
	}
}
