using System;

using System.IO;
using System.Collections.Generic;
using System.Xml;

namespace ConsLib {

// The settings of an XML configuration file (see hxs2chmSample.cfg): <folder id= path=/>,
// <file id= path=/> and <string name= value=/> elements under the root element.

public class Config {

    public Dictionary<string, ConfigPath> folderList = new Dictionary<string, ConfigPath> ();
    public Dictionary<string, ConfigPath> fileList   = new Dictionary<string, ConfigPath> ();

    Dictionary<string, string> stringList = new Dictionary<string, string> ();

    public void Load (Stream stream)
    {   XmlDocument doc = new XmlDocument ();

        doc.Load (stream);

        foreach (XmlNode node in doc.DocumentElement.ChildNodes)
        {   XmlElement elem = node as XmlElement;

            if (elem == null)
                continue;

            if (elem.Name == "folder")
                folderList[elem.GetAttribute ("id")] = new ConfigPath (elem.GetAttribute ("path"), true);
            else if (elem.Name == "file")
                fileList[elem.GetAttribute ("id")] = new ConfigPath (elem.GetAttribute ("path"), false);
            else if (elem.Name == "string")
                stringList[elem.GetAttribute ("name")] = elem.GetAttribute ("value");
        }
    }

    public string getStringByName (string name, string defaultValue)
    {   string value;

        return  stringList.TryGetValue (name, out value) ? value : defaultValue;
    }
}

// A folder or file path from the configuration. A rooted path has fullPath and exists read from the
// disk; a relative one has only path set, for the caller to join to its base folder. Folder paths
// end with a directory separator.

public class ConfigPath {

    public string path;
    public string fullPath = null;
    public bool exists = false;

    public ConfigPath (string cfgPath, bool isFolder)
    {   path = cfgPath;

        if (isFolder  &&  path.Length > 0  &&  !path.EndsWith ("/")  &&  !path.EndsWith ("\\"))
            path += Path.DirectorySeparatorChar;

        if (Path.IsPathRooted (path))
        {   fullPath = Path.GetFullPath (path);
            exists = isFolder ? Directory.Exists (fullPath) : File.Exists (fullPath);
        }
    }
}
}
