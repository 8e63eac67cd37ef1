/*
 * Holds sender settings read from an XML file named after the executable, with a .xml extension.
 * The list itself is the allow-list of group names. The constructor runs Load, which keeps the
 * field defaults when the file or the settings root is missing and ignores parse errors.
 * GroupAllowed treats an empty list as allowing every group.
 */
using Acquire;
using System;
using System.Collections.Generic;
using System.Xml;

namespace P2P
{
    public class CSettings : List<String>
    {
        public bool sendPlayer = false;
        /// <summary>
        /// The field default is false, but Load uses true when the element is missing from an
        /// existing file.
        /// </summary>
        public bool onlyNewerPlayer = false;
        public bool backgroundStaging = false;

        public int concurrentPlayers = 5;
        public int connectionsPerPlayer = 4;
        public int deleteAfterDays = 30;

        private String fileName = "";

        public CSettings()
        {
            fileName = Environment.ProcessPath;
            fileName = System.IO.Path.ChangeExtension(fileName, ".xml");
            Load();
        }

        public void Load() 
        {
            if (System.IO.File.Exists(fileName))
            {
                XmlDocument settingsDoc = new XmlDocument();

                try 
                {
                    settingsDoc.Load(fileName);

                    XmlElement root = settingsDoc["settings"];
                    if (root != null) 
                    {
                        concurrentPlayers = XmlHelper.GetValue(root, "concurrentPlayers", 5);
                        connectionsPerPlayer = XmlHelper.GetValue(root, "connectionsPerPlayer", 4);

                        sendPlayer = XmlHelper.GetValue(root, "sendPlayer", false);
                        onlyNewerPlayer = XmlHelper.GetValue(root, "onlyNewerPlayer", true);
                        deleteAfterDays = XmlHelper.GetValue(root, "deleteAfterDays", 30);
                        backgroundStaging = XmlHelper.GetValue(root, "backgroundStaging", false);
                        // Clearing before re-adding lets Load run again without duplicating names.
                        Clear();

                        XmlElement allowedGroups = root["allowedGroups"];
                        if (allowedGroups != null) 
                        {
                            XmlNodeList groups = allowedGroups.SelectNodes("group");

                            foreach (XmlElement group in groups) 
                            {
                                Add(XmlHelper.GetValue(group, "name", ""));
                            }
                        }
                    }
                }
                catch 
                { 
                }
            }
        }

        public bool GroupAllowed(string groupName) 
        {
            // With no allowedGroups entries every group passes; with one entry, only that exact,
            // case-sensitive name passes.
            return (Count == 0 || Contains(groupName));
        }
    }
}
