/*
 * Reads an overlays XML file into a four-level tree: the root holds groups, groups hold players,
 * and players hold overlays. Every node keeps a reference to its parent. While overlays are built,
 * each media file recognised as a widget configuration is recorded in the root's requiredWidgets
 * set, together with the widget file it names. The root then returns one player's overlays or an
 * overlay by id, and fills a combo box with the overlay choices for a player in a playlist.
 */
using Acquire;
using BraraRia.Configuration;
using BraraRia.Playlist;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Xml;

namespace BraraRia.Classes;

/// <summary>
/// ToString returns name, so a combo box holding these objects displays the overlay name.
/// </summary>
public class COverlay
{
    public string id { get; set; }
    public string name { get; set; }
    public enum OverlayMode { omCurrent, omNone, omSingle, omReplace, omDefault };
    public COverlayPlayer parent;
    public override string ToString()
    {
        return name;
    }
    public COverlay(COverlayPlayer _parent, XmlNode node)
    {
        parent      = _parent;
        if (node != null)
        {
            id      = XmlHelper.GetValue(node, "id", "");
            name    = XmlHelper.GetValue(node, "name", "");
            foreach (XmlNode xmlOverlay in node.SelectNodes("media"))
            {
                string iName    = XmlHelper.GetValue(xmlOverlay, "file", "");
                if (!String.IsNullOrEmpty(iName) && Utils.IsWidgetConfig(iName))
                {
                    // parent.parent.parent is the root COverlays. This works only because each
                    // constructor stores its parent before building its children. The set also
                    // removes duplicates when several overlays use the same widget.
                    parent.parent.parent.requiredWidgets.Add(iName);
                    // If the configuration names a widget, that widget file, with the widget
                    // extension added, is required as well.
                    string alfName = Utils.widgetFromConfig(CConfigs.projectWidgetsDir + iName, false);
                    if (!String.IsNullOrEmpty(alfName))
                    {
                        parent.parent.parent.requiredWidgets.Add(alfName + Utils.widgetExt);
                    }
                }
            }
        }
    }
}
public class COverlayPlayer : List<COverlay>
{
    public COverlayGroup parent;
    public string id = "";
    /// <summary>
    /// parent is assigned before the overlays are created, because COverlay walks up this link
    /// during its own construction.
    /// </summary>
    public COverlayPlayer(COverlayGroup _parent, XmlNode node)
    {
        parent          = _parent;
        if (node != null)
        {
            id          = XmlHelper.GetValue(node, "id", "");
            foreach (XmlNode xmlOverlay in node.SelectNodes("overlay"))
            {
                COverlay newOverlays    = new(this, xmlOverlay);
                Add(newOverlays);
            }
        }
    }
}

public class COverlayGroup : List<COverlayPlayer>
{
    public COverlays parent;
    public string name = "";

    public COverlayGroup(COverlays _parent, XmlNode node)
    {
        parent          = _parent;
        if (node != null)
        {
            name        = XmlHelper.GetValue(node, "name", "");
            foreach (XmlNode xmlPlayer in node.SelectNodes("player"))
            {
                COverlayPlayer player   = new(this, xmlPlayer);
                Add(player);
            }
        }
    }
}

public class COverlays : List<COverlayGroup>
{
    private string fileName = "";
    public HashSet<string> requiredWidgets = new();

    public COverlays(string _fileName)
    {
        fileName    = _fileName;
        Load();
    }

    /// <summary>
    /// Rebuilds the tree from scratch each time. Errors are swallowed, so a bad file leaves only
    /// the groups read before the failure, or none at all.
    /// </summary>
    public void Load()
    {
        Clear();
        requiredWidgets.Clear();
        XmlDocument doc = new();
        try
        {
            doc.Load(fileName);
            foreach (XmlNode nodeGroup in doc.DocumentElement.SelectNodes("group"))
            {
                COverlayGroup group = new(this, nodeGroup);
                Add(group);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Collects the overlays of every player entry that matches both the group name and the player
    /// id, in file order. The result is an empty list when nothing matches.
    /// </summary>
    public List<COverlay> GetOverlays(string groupName, string playerID)
    {
        List<COverlay> results = new();
        foreach (COverlayGroup group in this)
        {
            if (groupName == group.name)
            {
                foreach (COverlayPlayer player in group)
                {
                    if (playerID == player.id)
                    {
                        foreach (COverlay iOverlay in player)
                        {
                            results.Add(iOverlay);
                        }
                    }
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Returns the first overlay with this id across all groups and players, or null.
    /// </summary>
    public COverlay GetOverlay(string overlayID)
    {
        foreach (COverlayGroup group in this)
        {
            foreach (COverlayPlayer player in group)
            {
                foreach (COverlay iOverlay in player)
                {
                    if (overlayID == iOverlay.id)
                    {
                        return iOverlay;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Items are appended in a fixed layout: index 0 is "Continue", index 1 is "No Overlay", and
    /// the player's overlays follow.
    /// </summary>
    public void PopulateCombo(ComboBox combo, string groupName, string playerId, CPlaylist playlist)
    {
        combo.Items.Add("Continue");
        combo.Items.Add("No Overlay");
        foreach (COverlay iOverlay in GetOverlays(groupName, playerId))
        {
            combo.Items.Add(iOverlay);
        }
        if (playlist != null)
        {
            CPlaylistPlayerOverlay playerOverlay = playlist.getPlayerOverlay(playerId);
            // A player with no overlay entry in the playlist is treated like a default entry,
            // which then drives the selection below.
            if (playerOverlay == null)
                playerOverlay       = new CPlaylistPlayerOverlay();
            if (playerOverlay.ignoreOverlay)
                combo.SelectedIndex = 0;
            else
            {
                // An empty id clears the selection. If no item is selected by the id, the
                // selection falls back to "No Overlay".
                combo.SelectedValue = String.IsNullOrEmpty(playerOverlay.id) ? null : playerOverlay.id;
                if (combo.SelectedValue == null)
                    combo.SelectedIndex = 1;
            }
        }
    }
}
