/*
 * Applies renames of group names, player ids and output names to two XML data files held in
 * memory. The constructor loads both documents and leaves a document null if loading fails.
 * ChangeNamesAndIds walks each document, replaces values found in dictionaries keyed by the
 * current names or ids, and records per document whether anything changed. Save writes and backs
 * up only the documents marked changed, so ChangeNamesAndIds must run before Save for anything to
 * be written.
 */
using System.Windows.Input;
using System.Xml;
using Acquire;
using BraraRia.Shared;
using ZenmeLio.Data;

namespace BraraRia
{
    public class DataFilePatcher
    {
        private string playlistFileName = "";
        private string overlaysFileName = "";

        /// <summary>
        /// Null when loading failed. The rename pass then throws at once and is caught, leaving
        /// that document unmodified.
        /// </summary>
        private XmlDocument playlistDoc;
        private XmlDocument overlaysDoc;

        private bool playlistModified = false;
        private bool overlaysModified = false;

        private string backupDir = "";


        public DataFilePatcher(string _playlistFileName, string _overlaysFileName, string _backupDir)
        {
            playlistFileName = _playlistFileName;
            overlaysFileName = _overlaysFileName;

            backupDir = _backupDir;

            playlistDoc = new XmlDocument();
            try
            {
                playlistDoc.Load(playlistFileName);
            }
            catch
            {
                playlistDoc = null;
            }

            overlaysDoc = new XmlDocument();
            try
            {
                overlaysDoc.Load(overlaysFileName);
            }
            catch
            {
                overlaysDoc = null;
            }
        }


        /// <summary>
        /// Each document is saved and then backed up only if it is loaded and flagged modified, and
        /// a failure in one does not stop the other. Returns true when neither raised, including
        /// when nothing needed saving. The flags are not cleared, so calling Save again writes
        /// again.
        /// </summary>
        public bool Save()
        {
            bool saveError = false;
            if (playlistModified)
            {
                try
                {
                    if (playlistDoc != null)
                    {
                        playlistDoc.Save(playlistFileName);
                        Acquire.Utils.BackupFile(playlistFileName, backupDir, 50, ".xml");
                    }
                }
                catch
                {
                    saveError = true;
                }
            }

            bool overlaySaveError = false;
            if (overlaysModified)
            {
                try
                {
                    if (overlaysDoc != null)
                    {
                        overlaysDoc.Save(overlaysFileName);
                        Acquire.Utils.BackupFile(overlaysFileName, backupDir, 50, ".xml");
                    }
                }
                catch
                {
                    overlaySaveError = true;
                }
            }

            return (!saveError && !overlaySaveError);
        }



        /// <summary>
        /// Shows the wait cursor while it runs and returns whether either document received at
        /// least one change. Each dictionary maps an old name or id to an object holding the new
        /// value; an empty new value leaves the attribute as it was.
        /// </summary>
        public bool ChangeNamesAndIds(Dictionary<string, CGroupData> groupNameList, Dictionary<string, CPlayerData> playerIdList, Dictionary<string, COutputData> outputNameList)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            // data.xml
            playlistModified = false;
            // Any exception here, including a null document, clears the playlist flag, so Save
            // skips the file, while edits already made remain in memory.
            try
            {
                foreach (XmlElement elementGroup in playlistDoc.DocumentElement.SelectNodes("group"))
                {
                    string name = XmlHelper.GetValue(elementGroup, "name", "");
                    if (groupNameList.ContainsKey(name))
                    {
                        string newName = groupNameList[name].name;
                        if (!string.IsNullOrEmpty(newName))
                        {
                            elementGroup.SetAttribute("name", newName);
                            playlistModified = true;
                        }
                    }

                    foreach (XmlNode elementPlaylist in elementGroup.SelectNodes("playlist"))
                    {
                        foreach (XmlNode elementRow in elementPlaylist.SelectNodes("row"))
                        {
                            foreach (XmlElement elementPlayer in elementRow.SelectNodes("player"))
                            {
                                string id = XmlHelper.GetValue(elementPlayer, "id", "");

                                if (playerIdList.ContainsKey(id))
                                {
                                    string newId = playerIdList[id].settings.id;
                                    if (!string.IsNullOrEmpty(newId))
                                    {
                                        elementPlayer.SetAttribute("id", newId);
                                        // Output keys are built from the player id plus the output
                                        // name, so the id is switched to the new one first.
                                        // outputNameList is therefore keyed by the new id plus the
                                        // old output name: player p1 renamed to p2 with output
                                        // main is looked up as p2main.
                                        id = newId;
                                        playlistModified = true;
                                    }
                                }

                                foreach (XmlElement elementOutput in elementPlayer.SelectNodes("output"))
                                {
                                    string outputName = id + XmlHelper.GetValue(elementOutput, "name", "");

                                    if (outputNameList.ContainsKey(outputName))
                                    {
                                        string newOutputName = outputNameList[outputName].settings.name;

                                        if (!string.IsNullOrEmpty(newOutputName))
                                        {
                                            // rename
                                            elementOutput.SetAttribute("name", newOutputName);

                                            // if test card, rename the file
                                            if (XmlHelper.GetValue(elementPlaylist, "type", 0) == 2)
                                            {
                                                // Only rows with one of the two test row names get
                                                // their filename attribute rebuilt, under the
                                                // test-cards folder, from the renamed output's data.
                                                string rowName = XmlHelper.GetValue(elementRow, "name", "");
                                                if (rowName == CShared.TestPlaylistCardsRowName || rowName == CShared.TestPlaylistSwatchesRowName)
                                                {
                                                    elementOutput.SetAttribute("filename", CShared.testCardsFolder + outputNameList[outputName].MakeTestCardFileName(rowName));
                                                }
                                            }

                                            playlistModified = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                playlistModified = false;
            }

            // overlays.xml
            overlaysModified = false;
            // Same pass for the second document. Here players sit directly under groups and carry
            // no outputs, so only group names and player ids change. It runs even if the playlist
            // pass failed.
            try
            {
                foreach (XmlElement elementGroup in overlaysDoc.DocumentElement.SelectNodes("group"))
                {
                    string name = XmlHelper.GetValue(elementGroup, "name", "");
                    if (groupNameList.ContainsKey(name))
                    {
                        string newName = groupNameList[name].name;
                        if (!string.IsNullOrEmpty(newName))
                        {
                            elementGroup.SetAttribute("name", newName);
                            overlaysModified = true;
                        }
                    }

                    foreach (XmlElement elementPlayer in elementGroup.SelectNodes("player"))
                    {
                        string id = XmlHelper.GetValue(elementPlayer, "id", "");

                        if (playerIdList.ContainsKey(id))
                        {
                            string newId = playerIdList[id].settings.id;
                            if (!string.IsNullOrEmpty(newId))
                            {
                                elementPlayer.SetAttribute("id", newId);
                                overlaysModified = true;
                            }
                        }
                    }
                }
            }
            catch
            {
                overlaysModified = false;
            }

            // Both passes catch their own exceptions, so the cursor is always reset.
            Mouse.OverrideCursor = null;
            return (playlistModified || overlaysModified);
        }
    }

}
