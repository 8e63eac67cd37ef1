/*
 * Rewrites the media section of a transition config XML file. load reads the file and replaces any
 * settings/config/media element with a new empty one. addPlayer and addOutput then build player
 * elements, with their output children, under that element. save writes the document back to the
 * same path. Calls need that order: load first, a player added before any outputs for its id, and
 * save last.
 */
using System;
using System.Xml;

namespace BraraRia.Playlist
{
    public class TransitionConfigsUpdater
    {
        string fileName = "";
        XmlDocument doc;
        XmlElement nodeMedia;

        /// <summary>
        /// A failed load sets doc to null, so the add methods and save do nothing, and fileName is
        /// set only on success. A missing config element is created, but without a settings root
        /// the document loads with no media element created.
        /// </summary>
        public void load(string _fileName)
        {
            doc = new XmlDocument();
            try
            {
                doc.Load(_fileName);
                XmlNode nodeSettings = doc.SelectSingleNode("settings");
                if (nodeSettings != null)
                {
                    XmlNode nodeConfig = nodeSettings.SelectSingleNode("config");
                    if (nodeConfig == null)
                    {
                        nodeConfig = doc.CreateElement("config");
                        nodeSettings.AppendChild(nodeConfig);
                    }
                    XmlNode nodeOldMedia = nodeConfig.SelectSingleNode("media");
                    if (nodeOldMedia != null)
                    {
                        nodeConfig.RemoveChild(nodeOldMedia);
                    }
                    nodeMedia = doc.CreateElement("media");
                    nodeConfig.AppendChild(nodeMedia);
                }
                fileName = _fileName;
            }
            catch (Exception)
            {
                doc = null;
            }
        }

        /// <summary>
        /// Does nothing before a successful load; write errors are swallowed.
        /// </summary>
        public void save()
        {
            if (!string.IsNullOrEmpty(fileName) && doc != null)
            {
                try
                {
                    doc.Save(fileName);
                }
                catch (Exception)
                {
                }
            }
        }

        public void addPlayer(string playerId)
        {
            if (doc != null && nodeMedia != null)
            {
                XmlElement nodePlayer = doc.CreateElement("player");
                nodePlayer.SetAttribute("id", playerId);
                nodeMedia.AppendChild(nodePlayer);
            }
        }

        public void addOutput(string playerId, string outputName, string transitionFilename)
        {
            if (doc != null && nodeMedia != null)
            {
                // Finds the player element through XmlHelper.GetNode by its id value; with no
                // match the output is dropped.
                XmlNode nodePlayer = Acquire.XmlHelper.GetNode(nodeMedia.SelectNodes("player"),"id", playerId);
                if (nodePlayer != null)
                {
                    XmlElement nodeOutput = doc.CreateElement("output");
                    nodeOutput.SetAttribute("name", outputName);
                    nodeOutput.SetAttribute("filename", transitionFilename);
                    nodePlayer.AppendChild(nodeOutput);
                }
            }
        }
    }
}
