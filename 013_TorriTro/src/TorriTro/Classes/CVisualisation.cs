/*
 * Holds one group's previsualisation settings read from an XML node, and also offers a standalone
 * path that checks the licence, lets the user pick a project, group and playlist, and starts an
 * external player with a PREVIEW … 3D command line. The constructor derives a per-group subfolder
 * from the group name, creates it under CConfigs.projectMediaRoot, and fixes the positions file
 * path inside it. CreatePositionsFile relies on that folder already existing. RunPrevisStandAlone
 * is static and loads its own groups, overlays and playlists from the chosen project's media root,
 * not from any CVisualisation instance.
 */
using Acquire;
using BraraRia.Configuration;
using System;
using System.IO;
using System.Windows;
using System.Xml;

namespace BraraRia.Classes
{
    public class CVisualisation
    {
        /// <summary>
        /// Relative to CConfigs.projectMediaRoot, and it ends with a backslash so file names can be
        /// appended directly.
        /// </summary>
        public string visualisationFolder = "";

        public bool enableShadows = true;
        public string shadowMapSize = "4096";
        public string model = "";
        public string msaaLevel = "2";
        public string fxaaLevel = "2";
        public string clouds = "";
        public int north = 0;
        public string positions = "";
        public string floorColour = "#001010";
        public string gridColour = "#004040";
        public bool floorGrid = true;
        public bool glow = false;
        public CVisualisationCamera camera;
        public CVisualisationDayNight day;
        public CVisualisationDayNight night;

        /// <summary>
        /// Each XmlHelper.GetValue call passes the same default as the matching field initializer.
        /// The camera, day and night objects are always created: they get null when node is null,
        /// and also when SelectSingleNode finds no child element, so the fields are never left
        /// null.
        /// </summary>
        public CVisualisation( XmlNode node, string groupName)
        {
            // For example, if Utils.SafeFilename returns the group name Stage A unchanged, the
            // folder becomes Never Send\Stage A\ under the media root.
            visualisationFolder = @"Never Send\" + Utils.SafeFilename(groupName) + @"\";
            Directory.CreateDirectory(CConfigs.projectMediaRoot + visualisationFolder);

            enableShadows = XmlHelper.GetValue(node, "enableshadows", true);
            shadowMapSize = XmlHelper.GetValue(node, "shadowmapsize", "4096");
            model = XmlHelper.GetValue(node, "model", "");
            msaaLevel = XmlHelper.GetValue(node, "msaaLevel", "2");
            fxaaLevel = XmlHelper.GetValue(node, "fxaaLevel", "2");
            clouds = XmlHelper.GetValue(node, "clouds", "");
            north = XmlHelper.GetValue(node, "north", 0);
            // Not read from the XML: the views file always sits in the group's own folder, so for
            // the example above it is Never Send\Stage A\views.xml.
            positions = visualisationFolder + "views.xml";
            floorColour = XmlHelper.GetValue(node, "floorcolour", "#001010");
            gridColour = XmlHelper.GetValue(node, "gridcolour", "#004040");
            floorGrid = XmlHelper.GetValue(node, "floorgrid", true);
            glow = XmlHelper.GetValue(node, "glow", false);

            if(node != null)
            {
                var cameraNode = node.SelectSingleNode("camera");
                camera = new CVisualisationCamera(cameraNode);

                var dayNode = node.SelectSingleNode("day");
                // The second argument tells the day settings (true) apart from the night settings
                // (false), which are built from the same class.
                day = new CVisualisationDayNight(dayNode, true);

                var nightNode = node.SelectSingleNode("night");
                night = new CVisualisationDayNight(nightNode, false);
            }
            else
            {
                camera = new CVisualisationCamera(null);
                day = new CVisualisationDayNight(null, true);
                night = new CVisualisationDayNight(null, false);
            }

        }

        /// <summary>
        /// Writes a file that holds only an XML declaration and an empty viewpoints root, and only
        /// when no file exists, so existing views are never overwritten. Any exception, such as a
        /// missing folder or a refused write, is swallowed and leaves no file behind.
        /// </summary>
        public void CreatePositionsFile()
        {
            // Create default views.xml if missing.
            string fullPath = CConfigs.projectMediaRoot + positions;
            if(!File.Exists(fullPath))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    var declaration = doc.CreateXmlDeclaration("1.0", null, null);
                    doc.AppendChild(declaration);
                    var root = doc.CreateElement("viewpoints");
                    doc.AppendChild(root);
                    doc.Save(fullPath);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true only when the external player was started. A failed licence check shows its
        /// own message and returns false, and a missing model returns early with a dedicated
        /// message. Every other failure falls through to the generic warning at the end: a non-Pro
        /// licence, a cancelled project or group choice, a missing executable or a failed launch.
        /// </summary>
        public static bool RunPrevisStandAlone()
        {
            CThemes.load();

            // Ensure we can start
            Licence licence = new Licence(Licence.ApplicationType.Editor);
            string strRet = "";
            if(licence.CheckLicence(ref strRet))
            {
                if(licence.IsPro())
                {
                    // A trial licence only produces a warning showing the remaining days; the run
                    // then continues.
                    if(licence.IsTrial())
                    {
                        Dialogues.HintBox.Show("You have a trial licence.\n\n" +
                            "This is due to expire in " + licence.DaysRemaining().ToString() + " days.\n\n" +
                            "Please contact your reseller to purchase a full version.",
                            "Trial Licence", MessageBoxButton.OK, MessageBoxImage.Warning, null, "Continue");
                    }

                    ProjectManagement.ProjectSelector dlg = new ProjectManagement.ProjectSelector();
                    dlg.Title = "Previsualisation";

                    string errString = "";
                    GalmeVex.ProjectData projectData = dlg.ShowGetProject(
                        null, "Select a project", "", false, "",
                        licence.IsPro(), ref errString, null);

                    if(projectData != null)
                    {
                        // Read file containing project groups
                        string errOut = "";
                        // All three files are read from the selected project's mediaRoot, not from
                        // CConfigs.projectMediaRoot.
                        CGroups groups = new CGroups(projectData.mediaRoot + CConfigs.xmlFolder + "groups.xml", ref errOut);

                        // Read file containing project overlays
                        COverlays overlays = new COverlays(projectData.mediaRoot + CConfigs.xmlFolder + "overlays.xml");

                        // Read file containing project playlists
                        errOut = "";
                        bool modulesInLicence = false;
                        Playlist.CPlaylistGroups playlistGroups = new Playlist.CPlaylistGroups(
                            projectData.mediaRoot + CConfigs.xmlFolder,
                            groups, overlays, licence.IsPro(), ref errOut, ref modulesInLicence);

                        CGroup? group = null;
                        Playlist.CPlaylist? playlist = null;

                        // Allow user to select group & playlist to run
                        TorriTro.Dialogues.DialogGroupAndPlaylistSelector dialogSelectGroup = new TorriTro.Dialogues.DialogGroupAndPlaylistSelector(
                            "Previsualisation", "Select a group and playlist to previsualise.", "Run", "\uE18B", "Cancel");
                        // Parent the selector to the main window only while that window is
                        // visible; otherwise centre the selector on screen.
                        if(System.Windows.Application.Current.MainWindow != null && System.Windows.Application.Current.MainWindow.IsVisible)
                            dialogSelectGroup.Owner = System.Windows.Application.Current.MainWindow;
                        else
                            dialogSelectGroup.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                        dialogSelectGroup.PopulateGroupsCombo(playlistGroups);
                        if(dialogSelectGroup.ShowDialog() == true)
                        {
                            Playlist.CPlaylistGroup? pg = dialogSelectGroup.GetSelectedGroup();
                            if(pg != null)
                            {
                                // The group is looked up by the playlist group's name. If no
                                // CGroup has that name, group stays null and the run ends with the
                                // generic warning.
                                group = groups.FindGroup(pg.Name);
                                playlist = dialogSelectGroup.GetSelectedPlaylist();
                            }
                        }

                        // Both values are set only when the dialog returned true and a group was
                        // selected. The model path is relative to the project's media root, and an
                        // empty or missing file stops the run here.
                        if(group != null && playlist != null)
                        {
                            // Check for a model
                            if(string.IsNullOrEmpty(group.visualisation.model) || !File.Exists(projectData.mediaRoot + group.visualisation.model))
                            {
                                Dialogues.HintBox.Show("Previs model not found. Please run " +
                                    Acquire.Utils.GetAppName(Acquire.Utils.AppType.TorriTro) + " to import one.", "Previsualisation",
                                    MessageBoxButton.OK, MessageBoxImage.Warning, null, "Close");
                                return false;
                            }

                            // If the executable is not found, nothing is launched and the run
                            // falls through to the generic warning.
                            string strapp = ExternalEvents.findAcquireFolder() + "advancedplayer.exe";
                            if(File.Exists(strapp))
                            {
                                string projectId = projectData.ID;
                                // Embedded double quotes are escaped with a backslash so each name
                                // stays a single quoted argument: a group named Hall "A" becomes
                                // Hall \"A\".
                                string grp = group.name.Replace("\"", "\\\"");
                                string playlistName = dialogSelectGroup.GetSelectedPlaylist().name.Replace("\"", "\\\"");
                                // The arguments are PREVIEW, the project ID, 3D, then the quoted
                                // group and playlist names, e.g. PREVIEW <id> 3D "Hall" "Main".
                                // Only a true result from Utils.execute returns success.
                                if(Utils.execute(strapp, "PREVIEW " + projectId + " 3D \"" + grp + "\" \"" + playlistName + "\"", false))
                                    return true;
                            }
                        }
                    }
                }
            }
            else
            {
                Dialogues.HintBox.Show(strRet + "\n\nPlease contact your reseller or visit vendor.example/contact",
                    "Previsualisation", MessageBoxButton.OK, MessageBoxImage.Warning, null, "Close");

                return false;
            }

            Dialogues.HintBox.Show("Could dnot to run previsualisation at this time.",
                "Previsualisation", MessageBoxButton.OK, MessageBoxImage.Warning, null, "Close");

            return false;
        }
    }
}
