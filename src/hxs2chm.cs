/*
 * Converts an HTML Help 2.0 project into an HTML Help 1.x project and compiles it, once for each
 * XML configuration file named on the command line or found by default. Main collects the
 * configuration paths, then runs ProcessHxsProject on each one. ProcessHxsProject loads folder and
 * file settings into static fields, prepares the output folder, and walks the .hxt table of
 * contents recursively. While it walks, it writes the .hhc contents file, copies each topic's HTML
 * with its <xml> block removed, and gathers that block's keyword terms into the shared index. It
 * then writes the .hhk and .hhp files, copies image, style and script files, and runs hhc.exe. All
 * state lives in static fields, so projects run one after another, and each run resets fileIndent,
 * hhcWriter and index before use.
 */
using System;

using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

using ConsLib;

using System.Xml;

namespace hxs2chm {

class Hxs2Chm {

    /// <summary>
    /// Starts as failure and is set to 0 once any configuration file converts successfully, so the
    /// exit code is 0 if at least one project succeeds.
    /// </summary>
    public static int mainReturnValue = 1;

    //  Define important string constants...

    public static string progName = " hxs2chm.exe  (converts HTML-Help 2.0 files to 1.x)";
    public static string verString = "Version 1.30 of June 18, 2008";

    // Configuration file...

    public static string defConfig     = "hxs2chmConfig.xml";
    /// <summary>
    /// Full paths of the configuration files to process, in command-line order; stays null when
    /// arguments were given but none reached configArgHandler.
    /// </summary>
    public static ArrayList cfgSpecs = null;

    // When constructing output file names...

    public static string logNamePrefix   = "hxs2chm_Log_";
    public static string hhcExtension    = ".hhc";
    public static string hhkExtension    = ".hhk";
    public static string hhpExtension    = ".hhp";
    public static string errReptFileNm   = "_errorLog.txt";
    public static string fileTimeFormat  = "'_'yyyy-MM-dd'_at_'HH-mm-ss";

    // Needed to make the html output look pretty ;-)

    public static int    fileIndent;       // Initial indentation for .hhc, .hhk files
    public static string oneIndent       = "\t";
    public static string twoIndents      = "\t\t";
    public static string threeIndents    = "\t\t\t";
    /// <summary>
    /// Substring(0, n) of this string yields n tabs for indentation, so every nesting level used in
    /// the .hhc output must stay within its length or Substring throws.
    /// </summary>
    public static string indentStr       = 
                                           "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t" +
                                           "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";

    // Needed to parse our HxT file...

    public static string tocRootName    = "HelpTOC";
    public static string tocNodeName    = "HelpTOCNode";
    public static string tocUrlAttr     = "Url";
    public static string tocTitleAttr   = "Title";
    public static string tocOwnerAttr   = "Owner";

    // Needed to extract the index info from each HTML file we process...

    public static string RLTitAttrStr   = "RLTitle Title=\"";
    /// <summary>
    /// Each search prefix ends with the opening quote, so the attribute value begins right after
    /// the match.
    /// </summary>
    public static string indexAttrStr   = "Index=\"";
    public static string termAttrStr    = "Term=\"";

    // Useful headers for HtmlHelp 1.x .hhc, .hhk, and .hhp files.
    //   (These were built by using HTML Help Workshop to create
    //   projects with a subset of our topics and then looking at
    //   the resulting files.)

    public static string hhHeaderA      = "<!DOCTYPE HTML PUBLIC \"-//IETF//DTD HTML//EN\">\r\n" +
                                            "<HTML>\r\n" +
                                            "<HEAD>\r\n" +
                                            "<meta name=\"GENERATOR\" content=\"Microsoft&reg; HTML Help Workshop 4.1\">\r\n" +
                                            "<!-- Sitemap 1.0 -->\r\n" +
                                            "</HEAD><BODY>\r\n" +
                                            "<OBJECT type=\"text/site properties\">\r\n" +
                                            "\t<param name=\"";
    /// <summary>
    /// hhHeaderA ends inside a name attribute; the .hhk file completes it with hhHeaderBk
    /// (FrameName) and the .hhc file with hhHeaderBc (Window Styles and ImageType), and hhHeaderC
    /// closes the site-properties object in both cases.
    /// </summary>
    public static string hhHeaderBk     =   "FrameName\" value=\"right";
    public static string hhHeaderBc     = "Window Styles\" value=\"0x800025\">\r\n" +
                                           "\t<param name=\"ImageType\" value=\"Folder";
    public static string hhHeaderC      =   "\">\r\n" +
                                           "</OBJECT>\r\n";

    public static string htmlEnd        = "\r\n</BODY></HTML>\r\n";

    /// <summary>
    /// These pieces are interleaved with projectName, defaultTopic and chmTitle in
    /// WriteProjectFile; each ends right where a value is inserted.
    /// </summary>
    public static string hhpFileA       = "\r\n[OPTIONS]\r\nBinary TOC=Yes\r\nCompatibility=1.1 or later\r\nCompiled file=";
    public static string hhpFileB       = ".chm\r\nContents file=";
    public static string hhpFileC       = ".hhc\r\nDefault Window=Search\r\nDefault topic=";
    public static string hhpFileD       = "\r\nDisplay compile progress=No\r\nError log file=_errorlog.txt\r\nFull-text search=Yes\r\nIndex file=";
    public static string hhpFileE       = ".hhk\r\nLanguage=0x409 English (United States)\r\nTitle=";
    public static string hhpFileF       = "\r\n\r\n[WINDOWS]\r\nSearch=,\"";
    public static string hhpFileG       = ".hhc\",\"";
    public static string hhpFileH       = ".hhk\",\"";
    public static string hhpFileI       = "\",,,,,,0x43520,,0x3806,[0,0,700,500],0xb0000,,,,,,0\r\n\r\n\r\n[INFOTYPES]\r\n\r\n";

    public static string ulStr         = "<UL>\r\n";
    public static string endUlStr      = "</UL>\r\n";
    public static string liStr         = "<LI> <OBJECT type=\"text/sitemap\">\r\n";
    public static string nameStr       = "<param name=\"Name\" value=\"";
    public static string localStr      = "<param name=\"Local\" value=\"";
    public static string endValStr     = "\">\r\n";
    public static string endObjStr     = "</OBJECT>\r\n";
    /// <summary>
    /// Marks the embedded XML metadata island that is cut out of each copied topic and scanned for
    /// index terms.
    /// </summary>
    public static string xmlStr        = "<xml>";
    public static string endXmlStr     = "</xml>";

    // Input file paths...

    public static string spoClientPath = null;
    /// <summary>
    /// Folder paths are joined to file names by plain concatenation (chmPath + url, hxsPath + url),
    /// so the configured folders must end with a separator.
    /// </summary>
    public static string hxs2chmPath   = null;
    public static string chmPath       = null;

    public static string hxsPath        = null;
    public static string hxtFile        = null;
    /// <summary>
    /// When null, every top-level TOC node is converted; otherwise only the subtree whose Url
    /// matches this file.
    /// </summary>
    public static string rootNodeFile   = null;

    public static string projectName    = null;
    public static string defaultTopic   = null;
    public static string chmTitle       = null;

    // Index data structures...

    public static SortedList<string, IndexEntry> index = null;
    /// <summary>
    /// Shared by the whole ProcessTocNode recursion, so every level appends to the same .hhc stream
    /// in document order.
    /// </summary>
    public static StreamWriter hhcWriter = null;

    //-------------------------------------------------------
    //  Command line arguments...

    static int Main (string[] args)
    {	Cns.InitializeCns ();
    	// Help text shown for '/?'-style requests.
    	Cns.CmdLnHelp = new System.String[] {
			"  The hxs2chm.exe utility converts an HTML-Help 2.0 project into an\r\n" +
            "  HTML-Help 1.x project.  It transforms the HTML files in the project, and\r\n" +
            "  also generates project, table-of-contents and index files in the form used\r\n" +
            "  by the HTML-Help 1.x compiler.\r\n",
            "    Note:   HTML Help 2.0 creates .hxs files, whereas\r\n" +
            "            HTML Help 1.x creates .chm files.\r\n",
            "  Command-line arguments are limited to '/?' or a similar flag requesting\r\n" +
            "  help, or to one or more arguments each of which specifies the location of\r\n" +
            "  a configuration file in the format documented by 'hxs2chmSample.cfg'.\r\n",
            "  If no command-line argument is present, the utility looks in the current\r\n" +
            "  directory for a default configuration file named \"hxs2chmConfig.xml\".\r\n",
    		Cns.singleLine (),
			Cns.ArgTitleStr,
			Cns.ArgSyntaxHelpTxt,
            "  [config file]     [Optional, more than one is okay]  An XML configuration\r\n" +
			"                     file that specifies an HTML-Help 2.0 project to convert.\r\n" +
            "                     If this argument is absent, \"" + defConfig + "\"\r\n" +
            "                     is used by default, if possible.\r\n"};

        Cns.ShowBanner (progName, verString, true, false);

		// The CommandLine arguments allow zero or one positional argument with syntax-only help;
		// each configuration argument is routed to configArgHandler, which validates it and
		// appends it to cfgSpecs.
		Cns.cmdLn = new CommandLine (0, 1, Cns.CmdLnHelpOption.ReportSyntaxOnly);

        Cns.cmdLn.DefineSimpleArg (false, true, 0, "Configuration File", new CommandLineArg.cmdLineArgFunc (configArgHandler));

		// With no arguments, only hxs2chmConfig.xml in the current directory is tried; a missing
		// default ends the run with the initial failure code.
		if (args.Length == 0)
		{	if (!getDefaultConfigFile ())
				goto CleanUp;
		}
		else
		{	if (!Cns.cmdLn.ParseArgs (ref args))
				goto CleanUp;
		}

        // A config that fails to load is reported and skipped, and the loop moves on to the next
        // one.
        if (cfgSpecs.Count < 1)
            Cns.ReportError ("You must specify at least one configuration file!");
        else
        {   for (int i = 0; i < cfgSpecs.Count; i++)
            {   if (Cns.LoadConfigFile ((string) cfgSpecs[i], false))
                {   Cns.Report ("Processing the configuration file at:\r\n    " + (string) cfgSpecs[i]);

                    // A single successful project is enough to switch the exit code to success;
                    // later failures do not reset it.
                    if (ProcessHxsProject ((string) cfgSpecs[i]))
                        mainReturnValue = 0;
                }
                else
                    Cns.ReportError ("Could not load the configuration file at:\r\n    '" +
                                                                    (string) cfgSpecs[i] + "'");
            }
        }

    CleanUp:
        Cns.CloseCns ();
        return  mainReturnValue;
	}

	//-------------------------
    //  Command-line arg handlers...

	static bool configArgHandler (CommandLineArg argObj)
	{	string cfgSpec;

        // A bare file name has no directory part and is taken relative to the current directory;
        // any other path is expanded with GetFullPath.
        if (Path.GetDirectoryName (argObj.argContent) == String.Empty)
            cfgSpec = Directory.GetCurrentDirectory() + "\\" + argObj.argContent;
        else
            cfgSpec = Path.GetFullPath (argObj.argContent);

		if (!File.Exists (cfgSpec))
		{	Cns.ReportError ("Could not locate configuration file: " + cfgSpec);
            return  false;
        }
        else
        {   if (cfgSpecs == null)
                cfgSpecs = new ArrayList ();

            // Only existing files are recorded; returning false reports a bad argument to the
            // parser.
            cfgSpecs.Add (cfgSpec);
		    return  true;
        }
	}
	static bool getDefaultConfigFile ()
	{   string cfgSpec;
        
        if (cfgSpecs == null)
            cfgSpecs = new ArrayList ();

        // Creates cfgSpecs first so the Count check in Main works even when the default file is
        // missing.
        cfgSpec = Directory.GetCurrentDirectory() + "\\" + defConfig;

		if (!File.Exists (cfgSpec))
		{	Cns.ReportError ("Could not locate default configuration file: " + cfgSpec);
            return  false;
        }
        else
        {   cfgSpecs.Add (cfgSpec);
		    return  true;
        }
	}

    //-------------------------------------------------------
    //  Process the .hxs project...

    static bool ProcessHxsProject (string cfgSpec)
    {	XmlReader tocFile = null;
        
        // Static state persists between configuration files, so the writer and indentation are
        // reset before each project.
        Hxs2Chm.hhcWriter = null;
        
        fileIndent = 1;
        
        if (!LoadConfigStrings (cfgSpec))
            return  false;

        // An existing output folder is emptied of files only; subfolders are left in place. A
        // missing folder is created instead.
        if (Directory.Exists (chmPath))
        {	int i;
            string[] filesToDelete;

            Cns.Report (Cns.emptyStr);

            Cns.StartWaitingForOperation ("Deleting previous .chm HTML files");

            try
            {   filesToDelete = Directory.GetFiles (chmPath);

                for (i = 0; i < filesToDelete.Length; i++)
                    File.Delete (filesToDelete[i]);
            }
            catch (Exception e)
            {   Cns.stopWaitingOperationFailed ();

                Cns.ReportError ("Could not delete existing files in the .chm folder\r\n    (path is '" +
                                                                            chmPath + "')\r\n    Problem: " + e.Message);
                return  false;
            }

            Cns.StopWaitingOperationSucceeded (null);

            Cns.Report (Cns.emptyStr);
        }
        else
        {   try
            {   Directory.CreateDirectory (chmPath);
            }
            catch (Exception e)
            {   Cns.ReportError ("Could not create the local .chm folder specified in the '" + cfgSpec +
                                    "' configuration file--\r\n    (path is '" + chmPath + "')\r\n    Problem: " + e.Message);
                return  false;
            }
        }

        // The log is written inside the output folder, which is why that folder must be ready
        // first.
        if (!Cns.OpenLogFile (chmPath, Hxs2Chm.logNamePrefix + ".txt"))
            return  false;

        Cns.ShowBanner (progName, verString, false, true);

        Cns.Report ("  Converting the .hxs project at\r\n    " + hxsPath);
        Cns.Report ("  using as TOC:\r\n    " + hxtFile + "\r\n");

        Cns.StartWaitingForOperation ("Generating files for the .chm");

        // Whitespace and comments are skipped so Read and sibling navigation land on elements.
        // DTDs are accepted, and with a null resolver no external entities or DTDs are fetched.
        XmlReaderSettings xmlRdrSettings = new XmlReaderSettings ();

        xmlRdrSettings.ConformanceLevel = ConformanceLevel.Auto;
        xmlRdrSettings.IgnoreComments = true;
        xmlRdrSettings.IgnoreProcessingInstructions = true;
        xmlRdrSettings.IgnoreWhitespace = true;
        xmlRdrSettings.ProhibitDtd = false;
        xmlRdrSettings.XmlResolver = null;
        xmlRdrSettings.ValidationType = ValidationType.None;

        try
        {   tocFile = XmlReader.Create (hxtFile, xmlRdrSettings);
        }
        catch (Exception e)
        {   Cns.ReportError ("Failed to open the TOC file specified by '" + cfgSpec + "'...\r\n    (" + hxtFile + ")\r\n    Reason: " + e.Message);
            goto  CleanUp;
        }

        // Read then MoveToContent skip the XML declaration so LocalName reports the document
        // element.
        tocFile.Read ();
        tocFile.MoveToContent ();
        
        // If the root is not HelpTOC, control falls to CleanUp, which deletes the output folder.
        if (tocFile.LocalName != tocRootName)
        {   Cns.Report ("Failed to find the document root in the TOC file specified by '" +
                                                                cfgSpec + "'...\r\n    (" + hxtFile + ")");
        }
        else
        {   if (!tocFile.ReadToDescendant (tocNodeName))
            {   Cns.ReportError ("Failed to find any node elements in the TOC file specified by '" +
                                                                    cfgSpec + "'...\r\n    (" + hxtFile + ")");
            }
            else
            {   if (rootNodeFile != null  &&  !FindRootTocNode (cfgSpec, tocFile))
                    goto  CleanUp;

                // The .hhc is named after projectName, which defaults to the .hxt file name
                // without its extension.
                try
                {   hhcWriter = new StreamWriter (chmPath + projectName + hhcExtension);
                }
                catch (Exception e)
                {   Cns.ReportError ("Failed to open output HHC file...\r\n    Reason: " + e.Message);
                    goto  CleanUp;
                }

                // The index is reused across configuration files and cleared so terms from one
                // project do not leak into the next.
                if (index == null)
                    index = new SortedList<string, IndexEntry> (1000);
                else
                    index.Clear ();

                // Header A + Bc + C produces the site-properties object for a contents file,
                // followed by the outer <UL>.
                hhcWriter.Write (hhHeaderA);
                hhcWriter.Write (hhHeaderBc);
                hhcWriter.Write (hhHeaderC);

                hhcWriter.Write (ulStr);

                hhcWriter.Flush ();

                // Level 1 is the outer list: top-level <LI> entries get one tab, and nested lists
                // add one per level.
                fileIndent = 1;

                // ReadSubtree gives ProcessTocNode a reader bounded to one node, and
                // ReadToNextSibling advances the outer reader past that subtree to the next
                // top-level node.
                if (rootNodeFile == null)
                {   do
                    {   if (!ProcessTocNode (tocFile.ReadSubtree ()))
                            goto  CleanUp;

                    }  while (tocFile.ReadToNextSibling (tocNodeName));
                }
                else    // We only want the one root node tree...
                {   if (!ProcessTocNode (tocFile.ReadSubtree ()))
                        goto  CleanUp;
                }

                // Closes every open list. After balanced recursion fileIndent is back to 1, so one
                // pass writes an unindented </UL> for the outer list; the loop also closes any
                // deeper lists left open.
                while (fileIndent > 0)
                {   fileIndent--;
                    if (fileIndent > 0)
                        hhcWriter.Write (indentStr.Substring (0, fileIndent));
                    hhcWriter.Write (endUlStr);
                }

                hhcWriter.Write (htmlEnd);

                hhcWriter.Flush ();

                hhcWriter.Close ();
                hhcWriter.Dispose ();
                hhcWriter = null;

                tocFile.Close ();

                Cns.StopWaitingOperationSucceeded (null);

                Cns.StartWaitingForOperation ("Writing the .hhk and .hhp files");

                // The .hhk file needs the index filled during the TOC walk, so it can only be
                // written after the .hhc pass is done.
                if (!WriteIndexFile () || !WriteProjectFile ())
                    goto  CleanUp;

                Cns.StopWaitingOperationSucceeded (null);

                // Copy and compile failures are only reported; they do not change this project's
                // result.
                CopySupportFiles ();

                CompileChm ();

                Cns.CloseCns ();

                return  true;
            }
        }

// Reached on any failure after the output folder exists. It releases the reader and writer, ends
// any pending progress display, and deletes the whole output folder with its contents.
CleanUp:

        if (tocFile != null)
            tocFile.Close ();

        if (hhcWriter != null)
        {   hhcWriter.Close ();
            hhcWriter.Dispose ();
            hhcWriter = null;
        }

        if (Cns.waiting)
            Cns.stopWaitingOperationFailed ();

        Cns.CloseCns ();

        Directory.Delete (chmPath, true);

        return  false;
    }

    //--------------
    static bool FindRootTocNode (string cfgSpec, XmlReader tocFile)
    {   do
        {   string attrVal = tocFile.GetAttribute (tocUrlAttr);

            // The Url match ignores case. ReadToFollowing continues through the rest of the
            // document in order, so a nested node can be chosen as the root. The first node
            // checked is the one the reader already sits on.
            if (attrVal != null  &&  String.Compare (attrVal, rootNodeFile, true) == 0)
                return  true;           //     Bingo!

        }  while (tocFile.ReadToFollowing (tocNodeName));

        // Reaching the end of the document without a match fails the project.
        Cns.ReportError ("Could not find the specified root node (HTML file attribute Url=\"" + rootNodeFile +
                                                "\") for the config file: \r\n    " + cfgSpec);
        return  false;
    }

	//----------------
    // Recursively process each node of the xml project file we're converting--

    static bool ProcessTocNode (XmlReader node)
    {	string url, title;

        // A fresh subtree reader starts before its element; this Read moves it onto the
        // HelpTOCNode so GetAttribute works.
        node.Read ();

        url = node.GetAttribute (tocUrlAttr);
        title = node.GetAttribute (tocTitleAttr);

        // A Url shorter than three characters is treated as missing, so the conversion stops at
        // the first bad node.
        if (url == null  ||  url.Length < 3)
        {   Cns.ReportError ("Failed to find a 'Url' attribute in a TOC node!");
            return  false;
        }

        if (title == null  ||  title.Length < 1)
        {   Cns.ReportError ("Failed to find a 'Title' attribute in a TOC node!");
            return false;
        }

        // The topic file is copied and its index terms gathered before its TOC entry is written,
        // so a failing file leaves no .hhc entry for it.
        if (!ProcessHxsHtmlFile (url))
            return  false;

        // At fileIndent 1 the <LI> gets one tab and its params two; each nesting level adds one
        // tab to both.
        hhcWriter.Write (indentStr.Substring (0, fileIndent) + liStr);
        hhcWriter.Write (indentStr.Substring (0, fileIndent + 1) + nameStr + title + endValStr);
        hhcWriter.Write (indentStr.Substring (0, fileIndent + 1) + localStr + url + endValStr);
        hhcWriter.Write (indentStr.Substring (0, fileIndent + 1) + endObjStr);

        // A leaf node ends here without opening a nested <UL>.
        if (node.IsEmptyElement || !node.ReadToDescendant (tocNodeName))
            return  true;

        // The nested <UL> is written at the parent's indent, and then the level is raised for the
        // children; the matching decrement comes before the </UL> below.
        hhcWriter.Write (indentStr.Substring (0, fileIndent++) + ulStr);

        do
        {   if (!ProcessTocNode (node.ReadSubtree ()))
                return  false;

        }  while (node.ReadToNextSibling (tocNodeName));

        // Pre-decrement restores the parent level, so </UL> lines up with its <UL>.
        hhcWriter.Write (indentStr.Substring (0, --fileIndent) + endUlStr);

        return  true;
    }
    
    //------------------------------------
    // Process the requested HTML file, possibly extracting index info from it...
    
    public static bool ProcessHxsHtmlFile (string url)
    {   string hfStr;
        // The whole file is held in hfStr so the XML island can be cut out and parsed from the
        // same text.
        StreamWriter htmlWriter;

        // endXMLStrIdx is the index just past "</xml>", so the substring between the two indexes
        // includes both tags.
        int xmlStrIdx, endXMLStrIdx;

        // Read and cache this HTML file...
        
        try
        {   using (StreamReader htmlReader = new StreamReader (hxsPath + url))
            {   hfStr = htmlReader.ReadToEnd ();
            }
        }
        catch (Exception e)
        {   Cns.ReportError ("Failed to read an HTML input file: " + url + "\r\n    Reason: " + e.Message);
            return  false;
        }
        
        // Only the first <xml> in the file is considered.
        xmlStrIdx = hfStr.IndexOf (xmlStr);
        
        // The closing tag is searched from the opening tag onward. For example, "<xml>" at 100 and
        // "</xml>" at 400 give an end index of 406.
        if (xmlStrIdx > -1)
        {   endXMLStrIdx = hfStr.IndexOf (endXmlStr, xmlStrIdx) + endXmlStr.Length;
        }
        else
            endXMLStrIdx = - 1;

        // Write the possibly-edited HTML file to the .chm folder...
        
        try
        {   using (htmlWriter = new StreamWriter (chmPath + url))
            {   if (xmlStrIdx > 0  &&  endXMLStrIdx > xmlStrIdx)
                {   htmlWriter.Write (hfStr.Substring (0, xmlStrIdx));
                    // The copy keeps everything before <xml> and after </xml>, and drops the
                    // island itself. A file whose <xml> starts at position 0 is copied unchanged
                    // and gives no index terms.
                    htmlWriter.Write (hfStr.Substring (endXMLStrIdx));
                    // The topic's terms are taken from the removed island; a missing Index
                    // attribute is reported but does not fail the file.
                    ParseIndexEntries (url, hfStr.Substring (xmlStrIdx, endXMLStrIdx - xmlStrIdx));
                }
                else
                    htmlWriter.Write (hfStr);
            }
        }
        catch (Exception e)
        {   Cns.ReportError ("Failed to write HTML output file: " + url + "\r\n    Reason: " + e.Message);
            return  false;
        }

        return  true;
    }

    //-----------------
    // Adds the keyword ('K') index entries in an HTML file to the global index...

    public static bool ParseIndexEntries (string url, string xmlBlock)
    {
        int startIdx;
        string rlTitle;
        int rlTitEndIdx;

		// The RLTitle value becomes the context that tells pages sharing one index term apart;
		// without it the page is listed under its url.
		startIdx = xmlBlock.IndexOf (RLTitAttrStr);
		if (startIdx == -1)
			rlTitle = null;
        else
        {   startIdx += RLTitAttrStr.Length;

            // The value ends at the next double quote; an empty value leaves the context null.
            rlTitEndIdx = xmlBlock.IndexOf ('"', startIdx);

            // For example, "Tool 1.23 beta" has its last dot at 6 and becomes "Tool 1", while
            // "Guide for .Net" is kept because "Net" follows the dot.
            if (rlTitEndIdx > startIdx)
            {   rlTitle = xmlBlock.Substring (startIdx, rlTitEndIdx - startIdx);

                // Some files have titles like "Tool 1.23 beta" that upset our file system and parsing...

                rlTitEndIdx = rlTitle.LastIndexOf ('.');
                // The title is cut at its last dot unless "Net" follows the dot.
                if (rlTitEndIdx > 0  &&  !rlTitle.Substring (rlTitEndIdx + 1).StartsWith ("Net"))
                    rlTitle = rlTitle.Substring (0, rlTitEndIdx);
            }
            else
                rlTitle = null;
        }

		// Each "Index=\"" occurrence is checked in turn. Only keyword indexes, whose value starts
		// with 'K', add terms.
		startIdx = xmlBlock.IndexOf (indexAttrStr);
		if (startIdx == -1)
		{	Cns.ReportError ("No index entries in HTML file: " + url);
			return  false;
		}

        do
        {   int termIdx;

            // startIdx now points at the first character of the Index value.
            startIdx += indexAttrStr.Length;
            
            if (xmlBlock[startIdx] == 'K')
            {   termIdx = xmlBlock.IndexOf (termAttrStr, startIdx);

                // The Term attribute must start within 13 characters of the Index value, so it
                // belongs to the same element. For Index="K" Term="x" the gap is 3.
                if (termIdx > -1  &&  (termIdx - startIdx) < 13)
                {   termIdx += termAttrStr.Length;

                    // The term runs to the next quote and is trimmed. If no closing quote is
                    // found, scanning resumes from the term start.
                    startIdx = xmlBlock.IndexOf ('"', termIdx);
                    if (startIdx > -1)
                        AddIndexEntry (url, rlTitle, xmlBlock.Substring (termIdx, startIdx - termIdx).Trim ());
                    else
                        startIdx = termIdx;
                }
            }

            // The next search starts after the current match, so the loop ends once no further
            // Index attribute remains.
            startIdx = xmlBlock.IndexOf (indexAttrStr, startIdx);
        }
        while (startIdx > -1);

        return  true;
    }
    
	//----------------
	// Retrieve configuration parameters...
	
	static bool LoadConfigStrings (string cfgSpec)
	{	bool specified;
        string toolFolder;
        int i;

        // spoClient is looked up with no base path. The out flag reports whether the folder
        // exists, so a configured but absent folder takes the derived path below.
        if (!GetConfigFolder (cfgSpec, "spoClient", null, out spoClientPath, false, out specified))
            return  false;

        if (!specified)         // Was not specified...
        {   // Determine path to our .exe (in our SPO Client folder) and use that as the SPO Client path...

            // tool_bin names a folder fragment of the executable's own path.
            toolFolder = Cns.config.getStringByName ("tool_bin", null);
            if (toolFolder == null  ||  toolFolder.Length == 0)
            {   Cns.ReportError ("No 'tool_bin' string was specified, and one was needed...");
                return  false;
            }

            hxs2chmPath = Path.GetDirectoryName (Application.ExecutablePath);

            // The client path is everything before that fragment. For example, an exe folder of
            // "C:\Work\bin" with tool_bin "\bin" gives i = 7 and "C:\Work\".
            i = hxs2chmPath.IndexOf (toolFolder);

            if (i > -1)
                spoClientPath = hxs2chmPath.Substring (0, i) + "\\";
            else
            {   Cns.ReportError ("Could not locate an SPO Client path");
                return  false;
            }
        }

        // The hxs_HTML and chm_HTML folders are resolved relative to spoClientPath. The input
        // folder must exist; the output folder may be missing because ProcessHxsProject creates
        // it.
        if (!GetConfigFolder (cfgSpec, "hxs_HTML", spoClientPath, out hxsPath, true, out specified) ||
                !GetConfigFolder (cfgSpec, "chm_HTML", spoClientPath, out chmPath, false, out specified))
        {   return  false;
        }

        // The .hxt TOC file is resolved relative to the input folder, and it must be both
        // specified and present.
        if (!GetConfigFile (cfgSpec, "HxtFile", hxsPath, true, true, out hxtFile))
            return  false;

        // We can also get a project name, root node HTML file, default topic file,
        // and compiled help title from our configuration document...

        projectName = Cns.config.getStringByName ("projectName", Path.GetFileNameWithoutExtension (hxtFile));
        // A root node file is optional; defaultTopic and chmTitle fall back to "start.htm" and
        // "Help File".
        rootNodeFile = Cns.config.getStringByName ("rootNodeFile", null);
        defaultTopic = Cns.config.getStringByName ("defaultTopic", "start.htm");
        chmTitle = Cns.config.getStringByName ("chmTitle", "Help File");

        return  true;
    }

    /// <summary>
    /// Resolves a named folder from the loaded configuration. It uses the configured full path when
    /// present, and otherwise base path + relative path. It returns true when the folder exists or
    /// mustExist is false.
    /// </summary>
    static bool GetConfigFolder (string cfgSpec, string idName, string defaultBasePath,
												out string folderPath, bool mustExist, out bool exists)
	{	ConfigPath cfgPath;

        // The out values are set first so every early return leaves them defined.
        folderPath = null;
        exists = false;
        
        // A folder missing from the configuration is always an error, whatever mustExist says.
        if (!Cns.config.folderList.TryGetValue (idName, out cfgPath))
		{	Cns.ReportError ("No '" + idName + "' folder is specified in the '" + cfgSpec + "' configuration file!");
			return  false;
		}

        // When a full path is present, the existence flag the configuration recorded is used as
        // is.
        folderPath = cfgPath.fullPath;

        if (folderPath == null)
        {   if (cfgPath.path == null || cfgPath.path.Length < 1)
            {   Cns.ReportError ("Could not locate the '" + idName + "' path in the\r\n   '" +
														cfgSpec + "' configuration file!");
                return  false;
            }

            // A relative path with no base to join returns false without a message.
            if (defaultBasePath == null)
                return  false;

            // The base must end with a separator, since the relative path is appended directly.
            folderPath = defaultBasePath + cfgPath.path;
            exists = Directory.Exists (folderPath);
        }
        else
            exists = cfgPath.exists;

        // With mustExist false, a non-existent folder still succeeds; exists tells the caller
        // which case applied.
        if (exists || !mustExist)
            return  true;

        Cns.ReportError ("The '" + idName + "' folder in the '" + cfgSpec +
									"' configuration file does not exist--\r\n    (path specified='" +
													folderPath + "')");
        return  false;
    }
    
    /// <summary>
    /// Works like GetConfigFolder for files. mustBeSpecified only decides whether a missing entry
    /// is reported; a missing entry returns false either way.
    /// </summary>
    static bool GetConfigFile (string cfgSpec, string idName, string defaultBasePath,
												bool mustExist, bool mustBeSpecified, out string fSpec)
    {   ConfigPath cfgPath;

        fSpec = null;
        if (!Cns.config.fileList.TryGetValue (idName, out cfgPath))
		{	if (mustBeSpecified)
                Cns.ReportError ("No '" + idName + "' file is specified in the '" + cfgSpec + "' configuration file!");
            
            return  false;
		}

        // fSpec is assigned before any early return, so callers receive the resolved path even
        // when the file does not exist.
        fSpec = cfgPath.fullPath;
        if (fSpec == null)
        {   if (cfgPath.path == null || cfgPath.path.Length < 1)
            {   Cns.ReportError ("Could not locate the '" + idName + "' file in the\r\n   '" +
														cfgSpec + "' configuration file!");
                return  false;
            }

            if (defaultBasePath == null)
                return  false;

            fSpec = defaultBasePath + cfgPath.path;
            // The computed existence is stored on the configuration entry, and the check below
            // reads it from there.
            cfgPath.exists = File.Exists (fSpec);
        }

        if (cfgPath.exists || !mustExist)
            return  true;

        Cns.ReportError ("The '" + idName + "' file in the '" + cfgSpec +
									"' configuration file does not exist--\r\n    (path specified='" +
													fSpec + "')");
        return  false;
    }

	// Change fSpec path and/or extension...

	static string ChangeFSpec (string fSpec, string newPath, string newExtension)
	{	return  newPath + (newPath.EndsWith ("\\") ? "" : "\\") + Path.GetFileNameWithoutExtension (fSpec) +
									"." + newExtension;
	}

    //------------------------
    // Process the index entries we've extracted from an HTML file...

    static bool AddIndexEntry (string url, string context, string term)
    {   int idx;
        IndexEntry item;
        int i;

        // Empty terms, such as Term="  " after trimming, are ignored.
        if (term.Length < 1)
            return  false;

        // Keys are held in the sorted order of the default string comparer, which is the order the
        // .hhk lists them.
        idx = index.IndexOfKey (term);

        // The first occurrence of a term stores its page directly.
        if (idx == -1)
        {   index.Add (term, new IndexEntry (url, context));
        }
        else
        {   item = index.Values[idx];

            // A repeat becomes a parent only when both the url (ignoring case) and the context
            // differ; a repeat matching either one is dropped.
            if (item.children == null)
            {   if (String.Compare (url, item.file, true) != 0  &&  context != item.context)
                {   item.children = new SortedList<string, string> (4);
                    // The first entry moves into the child list, and file and context are cleared;
                    // a non-null children list then marks the entry as a parent. A page without an
                    // RLTitle is listed under its url.
                    item.children.Add (item.context ?? item.file, item.file);
                    // A child's key is its RLTitle context, or its url when there is none; the
                    // value is the target file.
                    item.children.Add (context ?? url, url);
                    item.file = null;
                    item.context = null;
                }
            }
            else
            {   i = item.children.IndexOfKey (context ?? url);
                // A child already listed under the same key is not added again.
                if (i == -1)
                    item.children.Add (context ?? url, url);
            }
        }

        return  true;
    }


    //------------------------
    // Write the index out to the HTML Help index (.hhk) file...

    static bool WriteIndexFile ()
    {   int i;
        IndexEntry item;
        int j;

        // The .hhk is written beside the .hhc with header A + Bk + C.
        try
        {   using (StreamWriter indxFile = new StreamWriter (chmPath + projectName + hhkExtension))
            {   indxFile.Write (hhHeaderA);
                indxFile.Write (hhHeaderBk);
                indxFile.Write (hhHeaderC);

                indxFile.Write (ulStr);

                indxFile.Flush ();

                // Terms are written in sorted order, each at one tab with its params at two.
                for (i = 0; i < index.Count; i++)
                {   item = index.Values[i];

                    indxFile.Write (oneIndent + liStr);
                    indxFile.Write (twoIndents + nameStr + index.Keys[i] + endValStr);

                    // A single-page term gets one Local param. A parent term gets a Local param
                    // for every child inside its own object, then a nested list naming each child
                    // by its context.
                    if (item.children == null)
                    {   indxFile.Write (twoIndents + localStr + item.file + endValStr);
                        indxFile.Write (twoIndents + endObjStr);
                    }
                    else
                    {   for (j = 0; j < item.children.Count; j++)
                        {   indxFile.Write (twoIndents + localStr + item.children.Values[j] + endValStr);
                        }

                        indxFile.Write (twoIndents + endObjStr);

                        indxFile.Write (oneIndent + ulStr);

                        for (j = 0; j < item.children.Count; j++)
                        {   indxFile.Write (twoIndents + liStr);
                            indxFile.Write (threeIndents + nameStr + item.children.Keys[j] + endValStr);
                            indxFile.Write (threeIndents + localStr + item.children.Values[j] + endValStr);
                            indxFile.Write (threeIndents + endObjStr);
                        }

                        indxFile.Write (oneIndent + endUlStr);
                    }
                }

                // Closes the outer list and the HTML document.
                indxFile.Write (endUlStr + htmlEnd);
            }
        }
        catch (Exception e)
        {   Cns.ReportException ("Problem opening or writing the .hhk index file", e.Message);
            return  false;
        }

        return  true;
     }

    //-------------
    // Write the project file needed to compile our files into a .chm...

    static bool WriteProjectFile ()
    {
        // The .hhp file lists the compiled, contents and index file names, all built from
        // projectName.
        try
        {   using (StreamWriter prjFile = new StreamWriter (chmPath + projectName + hhpExtension))
            {
                // For projectName "MyHelp", these lines produce "Compiled file=MyHelp.chm",
                // "Contents file=MyHelp.hhc" and "Index file=MyHelp.hhk".
                prjFile.Write (hhpFileA + projectName);
                prjFile.Write (hhpFileB + projectName);
                prjFile.Write (hhpFileC + defaultTopic);
                prjFile.Write (hhpFileD + projectName);

			    prjFile.Write (hhpFileE + chmTitle);

				// The Search window entry repeats the contents file, index file and default topic
				// inside quotes.
				prjFile.Write (hhpFileF + projectName + hhpFileG + projectName + hhpFileH + defaultTopic);

                prjFile.Write (hhpFileI);
            }
        }
        catch (Exception e)
        {   Cns.ReportException ("Problem opening or writing the .hhp project file", e.Message);
            return  false;
        }

        return  true;
    }

    //-------------
    // Copy support files...

    public static void CopySupportFiles ()
    {	string[] copyFileList;
    	string fSpec;
    	int i;

        Cns.StartWaitingForOperation ("Copying support files to .chm folder");
        Cns.Report ("          (.css, .js, .bmp, .gif, .jpg, and .png files)");

        // Copies only top-level files with these extensions. File.Copy does not overwrite, which
        // the earlier emptying of the output folder allows for; the first failure stops the
        // remaining copies.
        try
        {   copyFileList = Directory.GetFiles (hxsPath, "*.css");
            for (i = 0; i < copyFileList.Length; i++)
            {   fSpec = copyFileList[i];
                // The target keeps the source file name inside the output folder.
                File.Copy (fSpec, chmPath + Path.GetFileName (fSpec));
            }

            copyFileList = Directory.GetFiles (hxsPath, "*.js");
            for (i = 0; i < copyFileList.Length; i++)
            {   fSpec = copyFileList[i];
                File.Copy (fSpec, chmPath + Path.GetFileName (fSpec));
            }

            copyFileList = Directory.GetFiles (hxsPath, "*.bmp");
            for (i = 0; i < copyFileList.Length; i++)
            {   fSpec = copyFileList[i];
                File.Copy (fSpec, chmPath + Path.GetFileName (fSpec));
            }

            copyFileList = Directory.GetFiles (hxsPath, "*.gif");
            for (i = 0; i < copyFileList.Length; i++)
            {   fSpec = copyFileList[i];
                File.Copy (fSpec, chmPath + Path.GetFileName (fSpec));
            }

            copyFileList = Directory.GetFiles (hxsPath, "*.jpg");
            for (i = 0; i < copyFileList.Length; i++)
            {   fSpec = copyFileList[i];
                File.Copy (fSpec, chmPath + Path.GetFileName (fSpec));
            }

            copyFileList = Directory.GetFiles (hxsPath, "*.png");
            for (i = 0; i < copyFileList.Length; i++)
            {   fSpec = copyFileList[i];
                File.Copy (fSpec, chmPath + Path.GetFileName (fSpec));
            }
        }
        catch (Exception e)
        {   Cns.ReportException ("Problem copying support files", e.Message);

            if (Cns.waiting)
                Cns.stopWaitingOperationFailed ();

            return;
        }

        Cns.StopWaitingOperationSucceeded (null);
    }


    //-------------------------------
    // Compile the .chm (Microsoft Compiled Help Module) file from the .hhp project file...

    static void CompileChm ()
    {	// It will also generate _errorLog.txt in the output folder...

        // Runs only after the .hhp file and every file it refers to are in place.
        Cns.StartWaitingForOperation ("Compiling the Help File (.chm):");

        try
        {   ProcessStartInfo hcProcess;
            Process process;

            // The .hhp path is quoted so paths with spaces reach hhc.exe as one argument.
            hcProcess = new ProcessStartInfo ("hhc.exe", "\"" + chmPath + projectName + hhpExtension + "\"");
            // With shell execute, hhc.exe is located and started by the shell in its own window.
            hcProcess.UseShellExecute = true;
            hcProcess.CreateNoWindow = false;

            process = Process.Start (hcProcess);

            // Blocks until compilation ends so the error log it writes can be read below.
            process.WaitForExit ();
        }
        catch (Exception e)
        {   Cns.ReportException ("Problem compiling .chm", e.Message);

            if (Cns.waiting)
                Cns.stopWaitingOperationFailed ();

            return;
        }

        Cns.StopWaitingOperationSucceeded (null);

        Cns.Report (Cns.emptyStr);

        // The error log file named in the .hhp is read after the compiler exits; Windows file
        // names ignore case, so "_errorlog.txt" and "_errorLog.txt" are the same file.
        try
        {   using (StreamReader errRep = new StreamReader (chmPath + errReptFileNm))
            {   string s;

                // Each log line is echoed with a four-space indent, and empty lines are echoed as
                // empty lines.
                s = errRep.ReadLine ();

                while (s != null)
                {   Cns.Report (s.Length > 0  ?  ("    " + s) : Cns.emptyStr);

                    s = errRep.ReadLine ();
                }
            }
        }
        catch (Exception e)
        {   Cns.ReportException ("Problem displaying compilation log", e.Message);
        }

        Cns.Report (Cns.emptyStr);
        Cns.ReportSelectively (Cns.singleLine (), false, true);
    }
}
}
