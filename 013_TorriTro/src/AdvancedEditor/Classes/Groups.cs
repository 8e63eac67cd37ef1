/*
 * Loads a groups XML file into a list of CGroup objects along with root-level display, screenshot,
 * connection and debug settings. It answers lookups by group name or player id and writes the
 * editor-owned parts of each group back into the same file. The constructor keeps two hashes of
 * the loaded document. The first covers the whole document, and save compares a rebuilt copy
 * against it to tell whether a rewrite would change anything. The second covers only the group,
 * player and output element names and is returned by PlayersHash. Saving reloads the file from
 * disk and edits it in place, so elements and attributes this class does not manage are kept.
 */
using Acquire;
using BraraRia.Classes;
using BraraRia.Configuration;
using BraraRia.Playlist;
using BraraRia.Shared;
using TorriTro.Controls.Grouplist;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace BraraRia.Classes;

/// <summary>
/// Each element is one group from the file, in file order. Name lookups below return the first
/// match, except SetGroupLivePlaylist, which updates every group with that name.
/// </summary>
public class CGroups : List<CGroup>
{
    /// <summary>
    /// These starting values match the defaults given to XmlHelper.GetValue in the constructor, so
    /// a settings value that is never read keeps the same default as one the file omits.
    /// </summary>
    public string     cmsDateTimeFormat         = "MMM dd, yyyy HH:mm";
    public float      cmsGroupListCellWidth     = CConfigs.GroupListMinCellWidth;
    public float      cmsGroupListCellHeight    = CConfigs.GroupListMinCellHeight;
    public bool       cms_screenshotAllScreens  = false;
    public int        cms_screenshotQuality     = 50;
    public bool       tcpMode                   = false;
    public int        bitDepth                  = 8;
    /// <summary>
    /// Set only by the constructor, and only when at least one group in the file has not yet been
    /// stamped by the editor.
    /// </summary>
    public bool       saveRequired              = false;
    private string    fileName                  = "";
    /// <summary>
    /// Hash of the document as last loaded or saved. save rebuilds the document and compares
    /// against this to report pending changes.
    /// </summary>
    private string    m_hashString              = "";
    /// <summary>
    /// Hash of the element-name structure of the loaded file. It is not refreshed by save, so it
    /// always describes the file as it was at construction.
    /// </summary>
    private string    m_playersHashString       = "";

    /// <summary>
    /// Failures are reported through error instead of being thrown. After a failure the list holds
    /// only the groups read before the exception, and the settings not yet read keep their
    /// defaults.
    /// </summary>
    public CGroups(string _fileName, ref string error)
    {
        error               = "";
        fileName            = _fileName;
        saveRequired        = false;

        XmlDocument doc = new();
        try
        {
            doc.Load(fileName);
            XmlElement nodeRoot     = doc.DocumentElement;
            cmsDateTimeFormat        = XmlHelper.GetValue(nodeRoot, "cms_datetimeformat",        "MMM dd, yyyy HH:mm");
            cmsGroupListCellWidth    = XmlHelper.GetValue(nodeRoot, "cms_grouplistcellwidth",    CConfigs.GroupListMinCellWidth);
            cmsGroupListCellHeight   = XmlHelper.GetValue(nodeRoot, "cms_grouplistcellheight",   CConfigs.GroupListMinCellHeight);
            // Stored sizes below the configured minimum are raised to it. For example, a stored
            // width smaller than GroupListMinCellWidth becomes GroupListMinCellWidth, while larger
            // values pass through unchanged.
            cmsGroupListCellWidth    = Math.Max(cmsGroupListCellWidth,  CConfigs.GroupListMinCellWidth);
            cmsGroupListCellHeight   = Math.Max(cmsGroupListCellHeight, CConfigs.GroupListMinCellHeight);
            cms_screenshotAllScreens = XmlHelper.GetValue(nodeRoot, "cms_screenshotallscreens",  false);
            cms_screenshotQuality    = XmlHelper.GetValue(nodeRoot, "cms_screenshotquality",     50);
            tcpMode                  = XmlHelper.GetValue(nodeRoot, "tcp",                       false);
            bitDepth                 = XmlHelper.GetValue(nodeRoot, "depth",                     8);
            // Side effect outside this object: the shared static debug flag follows the file's
            // debug attribute.
            CShared.DebugMode        = XmlHelper.GetValue(nodeRoot, "debug",                     false);
            foreach (XmlElement xmlGroup in nodeRoot.SelectNodes("group"))
            {
                CGroup group        = new(xmlGroup);
                // One unstamped group is enough to flag the whole file, because save stamps
                // cms_updatedbyeditor on every group it rewrites.
                if (!group.cmsUpdatedByEditor)
                    saveRequired    = true;
                Add(group);
            }
        }
        catch (Exception ex)
        {
            error           = ex.Message;
        }
        // Both hashes are computed even when Load threw, over whatever doc then holds, so later
        // Modified checks compare against that state.
        m_hashString        = Crypto.XmlHash(doc);
        m_playersHashString = makePlayersHash(doc);
    }

    public string PlayersHash()
    {
        return m_playersHashString;
    }

    /// <summary>
    /// Only element names joined with "|" are hashed, in document order. For example, one group
    /// with two players gives "group|player|player|". The hash therefore changes when groups,
    /// players or outputs are added, removed or reordered, but not when their attributes change.
    /// </summary>
    private string makePlayersHash(XmlDocument doc)
    {
        XmlNodeList nodeList = doc.SelectNodes("//group | //player | //output");
        var hashBuilder      = new StringBuilder();
        foreach (XmlNode node in nodeList)
        {
            hashBuilder.Append(node.Name);

            hashBuilder.Append("|");
        }

        return Crypto.Base64(Crypto.SHA256Bytes(hashBuilder.ToString()));
    }

    /// <summary>
    /// Routes a status line from a player to the live cell it belongs to and returns the owning
    /// CGroupPlayer. statusChanged reports whether the style or text actually differs from what the
    /// cell showed before.
    /// </summary>
    public CGroupPlayer SetStatus(string statusMessage, ref bool statusChanged)
    {
        // id,OK / ERROR / INFO,status message :   abc123,OK,Something went wrong
        string[] mes = statusMessage.Split(',');
        // Only messages that split into exactly three parts are used, so a status text containing
        // a comma is ignored. INFO messages are skipped entirely.
        if (mes.Length == 3 && mes[1] != "INFO")
        {
            foreach (CGroup group in this)
                foreach (CGroupPlayer player in group)
                {
                    if (player.id == mes[0])
                    {
                        // Any second field other than "OK" is shown as an error. For example,
                        // "abc123,OK,Ready" gives sOK with the text "Ready" on the player whose id
                        // is abc123.
                        GrouplistCellControl.CellStyle newStyle = mes[1] == "OK" ? GrouplistCellControl.CellStyle.sOK : GrouplistCellControl.CellStyle.sError;
                        string newStatus = mes[2];
                        // The comparison runs before SetStatus so that it sees the cell's previous
                        // style and text.
                        statusChanged = newStyle != player.liveMain.Status.style || mes[2] != player.liveMain.Status.text;
                        player.liveMain.SetStatus(newStyle, newStatus);
                        return player;
                    }
                    // Within each player the main id is checked first, so the backup cell is
                    // updated only when the id matches backupId and not id.
                    if (player.backupId == mes[0])
                    {
                        GrouplistCellControl.CellStyle newStyle = mes[1] == "OK" ? GrouplistCellControl.CellStyle.sOK : GrouplistCellControl.CellStyle.sError;
                        string newStatus = mes[2];
                        statusChanged = newStyle != player.liveBackup.Status.style || mes[2] != player.liveBackup.Status.text;
                        player.liveBackup.SetStatus(newStyle, newStatus);
                        return player;
                    }
                }
        }
        // When no player matches, null is returned and statusChanged is left as the caller set it.
        return null;
    }

    /// <summary>
    /// Returns "" for an unknown group and leaves livePlaylistIsPlayOnce unchanged in that case.
    /// </summary>
    public string GetGroupLivePlaylist(string groupName, ref bool livePlaylistIsPlayOnce)
    {
        foreach (CGroup group in this)
            if (group.name == groupName)
            {
                livePlaylistIsPlayOnce = group.livePlaylistIsPlayOnce;
                return group.LivePlaylist;
            }
        return "";
    }

    public List<string> getGroupNames()
    {
        var names = new List<string>();
        foreach (CGroup group in this)
            names.Add(group.name);
        return names;
    }

    /// <summary>
    /// There is no break, so every group sharing this name gets the playlist.
    /// </summary>
    public void SetGroupLivePlaylist(string groupName, string playlist, bool playOnce)
    {
        foreach (CGroup group in this)
            if (group.name == groupName)
            {
                // Clearing the playing flag lets getLivePlaylists report the new playlist even
                // when it is asked to skip groups that are already playing.
                group.livePlaylistIsPlaying = false;
                group.livePlaylistIsPlayOnce = playOnce;
                group.LivePlaylist = playlist;
            }
    }

    /// <summary>
    /// Builds one "name=playlist" line per group whose live playlist is set and whose play-once
    /// flag equals playOnce. For example, group A with playlist P1 gives "A=P1\n". With
    /// ignoreIfAlreadyPlaying set, groups already playing are left out. The result is "" when
    /// nothing qualifies.
    /// </summary>
    public string getLivePlaylists(bool playOnce, bool ignoreIfAlreadyPlaying)
    {
        string playlists = "";
        foreach (CGroup group in this)
            if (!string.IsNullOrEmpty(group.LivePlaylist) && playOnce == group.livePlaylistIsPlayOnce)
                if (!ignoreIfAlreadyPlaying || !group.livePlaylistIsPlaying)
                    playlists += group.name + "=" + group.LivePlaylist + "\n";
        return playlists;
    }

    /// <summary>
    /// Only the selected, pending and pending-error styles map to a stored cell id. Any other
    /// style, or an unknown group, gives "".
    /// </summary>
    public string GetGroupCellIdByStyle(string groupName, GrouplistCellControl.CellStyle style)
    {
        foreach (CGroup group in this)
            if (group.name == groupName)
            {
                if (style == GrouplistCellControl.CellStyle.sSelected)
                    return group.selectedCellId;
                if (style == GrouplistCellControl.CellStyle.sPending)
                    return group.pendingCellId;
                if (style == GrouplistCellControl.CellStyle.sPendingError)
                    return group.pendingErrorCellId;
            }
        return "";
    }

    public CGroup FindGroup(string groupName)
    {
        foreach (CGroup group in this)
            if (group.name == groupName)
                return group;
        return null;
    }

    /// <summary>
    /// Returns 0 both for an unknown group and for a group with no players.
    /// </summary>
    public int playersInGroup(string groupName)
    {
        foreach (CGroup group in this)
            if (group.name == groupName)
                return group.Count;
        return 0;
    }

    /// <summary>
    /// Matches either the main or the backup id. isMain is set only on a match and is true when the
    /// main id matched.
    /// </summary>
    public CGroupPlayer FindGroupPlayer(string playerId, ref bool isMain)
    {
        foreach (CGroup group in this)
            foreach (CGroupPlayer player in group)
                if (player.id == playerId || player.backupId == playerId)
                {
                    isMain = player.id == playerId;
                    return player;
                }
        return null;
    }
    public string getSyncPlayerId(string groupName)
    {
        foreach (CGroup group in this)
            if (group.name == groupName)
                return group.getSyncPlayerId();
        return "";
    }

    /// <summary>
    /// Checks all parts (position, visualisation and materials) across all groups without writing.
    /// It returns true when a save would change the file.
    /// </summary>
    public bool Modified()
    {
        return save(true, true, true, true);
    }

    /// <summary>
    /// When checking, the result starts false and is ORed, and it stops at the first group that
    /// reports a change. When saving, the result starts true and each group is saved before ANDing,
    /// so every group is written even after one fails. An empty array gives false when checking and
    /// true when saving.
    /// </summary>
    public bool save(bool latlon, bool visualisation, bool playerMaterials, bool justChecking, string[] onlyGroups)
    {
        bool result = !justChecking;
        foreach (string onlyGroup in onlyGroups)
            result = justChecking ? result || save(latlon, visualisation, playerMaterials, true, onlyGroup) : save(latlon, visualisation, playerMaterials, false, onlyGroup) && result;
        return result;
    }

    /// <summary>
    /// Rewrites the chosen parts of each group found in both the file and this list, limited to
    /// onlyGroup when that is not empty. Groups in the file but not in memory are left untouched.
    /// </summary>
    public bool save(bool latlon, bool visualisation, bool playerMaterials, bool justChecking = false, string onlyGroup = "")
    {
        XmlDocument doc = new();
        // If the file is missing, nothing is written. The method reports success when saving and
        // "no change" when checking.
        if (File.Exists(fileName))
        {
            try
            {
                doc.Load(fileName);
                XmlElement nodeRoot = doc.DocumentElement;
                foreach (XmlElement xmlGroup in nodeRoot.SelectNodes("group"))
                {
                    var groupName = xmlGroup.GetAttribute("name");
                    CGroup group = FindGroup(groupName);
                    if (group is not null && (string.IsNullOrEmpty(onlyGroup) || onlyGroup == groupName))
                    {
                        // The stamp is written every time, so a file loaded without it shows as
                        // modified until it is saved once.
                        xmlGroup.SetAttribute("cms_updatedbyeditor", XmlConvert.ToString(true));
                        if (latlon)
                        {
                            xmlGroup.SetAttribute("lat", XmlConvert.ToString(group.latitude));
                            xmlGroup.SetAttribute("lng", XmlConvert.ToString(group.longtitude));
                        }

                        if (visualisation)
                        {
                            // remove the old one
                            XmlNode oldNode = xmlGroup.SelectSingleNode("visualisation");
                            if (oldNode is not null)
                                xmlGroup.RemoveChild(oldNode);
                            // now add the new one...
                            XmlElement xmlVisualisation = doc.CreateElement("visualisation");
                            xmlGroup.AppendChild(xmlVisualisation);
                            xmlVisualisation.SetAttribute("enableshadows",      XmlConvert.ToString(group.visualisation.enableShadows));
                            xmlVisualisation.SetAttribute("shadowmapsize",      group.visualisation.shadowMapSize);
                            xmlVisualisation.SetAttribute("model",              group.visualisation.model);
                            xmlVisualisation.SetAttribute("msaaLevel",          group.visualisation.msaaLevel);
                            xmlVisualisation.SetAttribute("fxaaLevel",          group.visualisation.fxaaLevel);
                            xmlVisualisation.SetAttribute("clouds",             group.visualisation.clouds);
                            xmlVisualisation.SetAttribute("north",              group.visualisation.north.ToString());
                            xmlVisualisation.SetAttribute("positions",          group.visualisation.positions);
                            xmlVisualisation.SetAttribute("floorcolour",        group.visualisation.floorColour);
                            xmlVisualisation.SetAttribute("gridcolour",         group.visualisation.gridColour);
                            xmlVisualisation.SetAttribute("floorgrid",          XmlConvert.ToString(group.visualisation.floorGrid));
                            xmlVisualisation.SetAttribute("glow",               XmlConvert.ToString(group.visualisation.glow));
                            // Camera, day and night become child elements of the new visualisation
                            // node. Their attribute names match those read by CVisualisationCamera
                            // and CVisualisationDayNight.
                            XmlElement xmlCamera = doc.CreateElement("camera");
                            xmlVisualisation.AppendChild(xmlCamera);
                            xmlCamera.SetAttribute("start", group.visualisation.camera.start);
                            xmlCamera.SetAttribute("angle", group.visualisation.camera.angle);
                            xmlCamera.SetAttribute("elevation", group.visualisation.camera.elevation);
                            XmlElement xmlDay = doc.CreateElement("day");
                            xmlVisualisation.AppendChild(xmlDay);
                            xmlDay.SetAttribute("backgroundcolour",     group.visualisation.day.backgroundColour);
                            xmlDay.SetAttribute("ambientlightcolour",   group.visualisation.day.ambientLightColour);
                            xmlDay.SetAttribute("hemispheregroundcolour", group.visualisation.day.hemisphereGroundColour);
                            xmlDay.SetAttribute("hemisphereskycolour",  group.visualisation.day.hemisphereSkyColour);
                            xmlDay.SetAttribute("hemispherestrength",   group.visualisation.day.hemisphereStrength);
                            xmlDay.SetAttribute("dome",                 group.visualisation.day.dome);
                            // One light element is written per light in the day set, in list
                            // order.
                            foreach (CVisualisationLight light in group.visualisation.day)
                            {
                                XmlElement xmlLight = doc.CreateElement("light");
                                xmlDay.AppendChild(xmlLight);
                                xmlLight.SetAttribute("position",       light.position);
                                xmlLight.SetAttribute("lookingat",      light.lookingAt);
                                xmlLight.SetAttribute("diffusecolour",  light.diffuseColour);
                                xmlLight.SetAttribute("specularcolour", light.specularColour);
                                xmlLight.SetAttribute("strength",       light.strength);
                                xmlLight.SetAttribute("shadowambient",  light.shadowAmbient);
                                xmlLight.SetAttribute("shadowstrength", light.shadowStrength);
                            }
                            XmlElement xmlNight = doc.CreateElement("night");
                            xmlVisualisation.AppendChild(xmlNight);
                            xmlNight.SetAttribute("backgroundcolour",   group.visualisation.night.backgroundColour);
                            xmlNight.SetAttribute("ambientlightcolour", group.visualisation.night.ambientLightColour);
                            xmlNight.SetAttribute("hemispheregroundcolour", group.visualisation.night.hemisphereGroundColour);
                            xmlNight.SetAttribute("hemisphereskycolour",group.visualisation.night.hemisphereSkyColour);
                            xmlNight.SetAttribute("hemispherestrength", group.visualisation.night.hemisphereStrength);
                            xmlNight.SetAttribute("dome",               group.visualisation.night.dome);
                            foreach (CVisualisationLight light in group.visualisation.night)
                            {
                                XmlElement xmlLight = doc.CreateElement("light");
                                xmlNight.AppendChild(xmlLight);
                                xmlLight.SetAttribute("position",       light.position);
                                xmlLight.SetAttribute("lookingat",      light.lookingAt);
                                xmlLight.SetAttribute("diffusecolour",  light.diffuseColour);
                                xmlLight.SetAttribute("specularcolour", light.specularColour);
                                xmlLight.SetAttribute("strength",       light.strength);
                                xmlLight.SetAttribute("shadowambient",  light.shadowAmbient);
                                xmlLight.SetAttribute("shadowstrength", light.shadowStrength);
                            }
                        }

                        // Every player element in the group gets its materials replaced by one
                        // "name" entry that carries the player's own name attribute.
                        if (playerMaterials)
                        {
                            foreach (XmlElement xmlPlayer in xmlGroup.SelectNodes("player"))
                            {
                                XmlNode oldNode = xmlPlayer.SelectSingleNode("materials");
                                if (oldNode is not null)
                                    xmlPlayer.RemoveChild(oldNode);
                                XmlElement xmlMaterials = doc.CreateElement("materials");
                                xmlPlayer.AppendChild(xmlMaterials);
                                XmlElement xmlAll = doc.CreateElement("name");
                                xmlAll.SetAttribute("value",   xmlPlayer.GetAttribute("name"));
                                // Emissive follows the group's glow setting: "2" when glow is on
                                // and "0" when it is off.
                                xmlAll.SetAttribute("emissive", group.visualisation.glow ? "2" : "0");
                                xmlMaterials.AppendChild(xmlAll);
                            }
                        }
                    }
                }
                // When only checking, the edited document is compared with the stored hash and is
                // never written.
                var hashString          = Crypto.XmlHash(doc);
                if (justChecking)
                    return hashString != m_hashString;
                doc.Save(fileName);
                // The hash is refreshed after writing, so Modified reports false until the group
                // data changes again.
                m_hashString            = Crypto.XmlHash(doc);
                return true;
            }
            catch
            {
                // Load or save failures show a hint and the method returns false. When checking,
                // this means "no change".
                Dialogues.HintBox.Show("An error occurred while saving groups.");
            }
        }
        else return !justChecking;
        return false;
    }
}
