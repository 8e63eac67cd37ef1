/*
 * Holds the editable model of one player: its connection settings, plus lists of outputs,
 * monitors, 'from' slice sources, 'to' slice groups and network alerts, along with the editing
 * operations a layout view performs on them. A player can be created empty, deep-copied from
 * another player, or loaded from an XML node; the XML path reads only the settings and the
 * outputs. Monitors are identified by a number equal to their list position, and slice groups
 * store a monitor number plus offsets or vertices relative to that monitor's origin, so adding or
 * deleting monitors rewrites the slice groups. The snap methods share one pattern: move the
 * dragged rectangle into a common coordinate space, let GeometryUtils.ShortestSnapRect pick a
 * neighbour within a tolerance scaled by zoom, apply GeometryUtils.SnapRect, then convert back and
 * store integer coordinates. Deletions ask for confirmation through HintBox and report whether
 * anything was removed.
 */
using Acquire;
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using SharedResources;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using static BraraRia.Configuration.CConfigs;

namespace ZenmeLio.Data
{

  /// <summary>
  /// Player model owned by a CGroupData; the lists below are the player's content, and list order
  /// is significant for monitor numbering and for the to-front and reorder operations.
  /// </summary>
  public class CPlayerData
  {
    //settings
    public PlayerSettings settings = new PlayerSettings();
    /// <summary>
    /// Plain settings record for the player's connection and display options; it is copied field by
    /// field rather than shared between players.
    /// </summary>
    public class PlayerSettings
    {
      /// <summary>
      /// Static and mutable, so changing one of these defaults affects every PlayerSettings created
      /// afterwards and the fallback values used when loading XML.
      /// </summary>
      public static int DefaultPort = 1969;
      public static int DefaultPortRS = 1968;
      public static int DefaultPortP2P = 1967;
      /// <summary>
      /// Name, id and server start empty; the CPlayerData constructors fill id and name before the
      /// player is used.
      /// </summary>
      public string name = "";
      public string id = "";
      public string server = "";
      public int port = DefaultPort;
      public int portRS = DefaultPortRS;
      public int portP2P = DefaultPortP2P;
      public string backupId = "";
      public string backupServer = "";
      public int backupPort = DefaultPort;
      public int backupPortRS = DefaultPortRS;
      public int backupPortP2P = DefaultPortP2P;
      /// <summary>
      /// In the XML load path this is not read from the file but derived from whether backupId is
      /// non-empty.
      /// </summary>
      public bool backupEnabled = false;
      public int sync = 0;//0 = Unchanged, 1 = Standard, 2 = Rotate Output and not Slices, 3 = Threshold
      public int mappingsEnabled = 0;//0 = Unchanged, 1 = Do Not Overwrite, 2 = Overwrite, 3 = Disable
      public bool setupAssistance = false;
      public int cmsPlaylistColWidth = 100;
      public bool cmsIsNew = true;
      /// <summary>
      /// Raw "materials" child of the XML node the player was loaded from; it is kept as a node
      /// reference and is not copied by copy().
      /// </summary>
      public XmlNode materialsNode = null;
      //these three are copies of the ID's used when creating the player from dependants. 
      //they are used to find names that this player uses so it can set them when loading in playerData 
      //after all players have been loaded.
      public string originalName = "";
      public string originalId = "";
      public string originalBackupId = "";

      /// <summary>
      /// Concatenates the main settings into one string with no separators, so fields cannot be
      /// split back out: id "1" with name "2" gives the same prefix as id "12" with an empty name.
      /// portRS, portP2P, the backup RS/P2P ports, the original* values and materialsNode are not
      /// included.
      /// </summary>
      public string serialize()
      {
        string rs = "";
        rs += id;
        rs += name;
        rs += server;
        rs += port.ToString();
        rs += backupEnabled.ToString();
        rs += backupId;
        rs += backupServer;
        rs += backupPort.ToString();
        rs += sync.ToString();
        rs += cmsPlaylistColWidth.ToString();
        rs += mappingsEnabled.ToString();
        rs += setupAssistance.ToString();
        rs += cmsIsNew.ToString();
        return rs;
      }

      /// <summary>
      /// Copies every value field from _settings, including the ids and the original* values, but
      /// leaves materialsNode untouched.
      /// </summary>
      public void copy(PlayerSettings _settings)
      {
        id = _settings.id;
        originalId = _settings.originalId;
        name = _settings.name;
        originalName = _settings.originalName;
        server = _settings.server;
        port = _settings.port;
        portRS = _settings.portRS;
        portP2P = _settings.portP2P;
        backupEnabled = _settings.backupEnabled;
        backupId = _settings.backupId;
        originalBackupId = _settings.originalBackupId;
        backupServer = _settings.backupServer;
        backupPort = _settings.backupPort;
        backupPortRS = _settings.backupPortRS;
        backupPortP2P = _settings.backupPortP2P;
        sync = _settings.sync;
        cmsPlaylistColWidth = _settings.cmsPlaylistColWidth;
        mappingsEnabled = _settings.mappingsEnabled;
        setupAssistance = _settings.setupAssistance;
        cmsIsNew = _settings.cmsIsNew;
      }
    }

    //properties
    public CGroupData parentGroup;
    /// <summary>
    /// Each list is created by every constructor, so none is null after construction; copy() clears
    /// and refills them in place.
    /// </summary>
    public List<COutputData> outputs;
    public List<CMonitorData> monitors;
    public List<CSliceSourceData> sliceSources;
    public List<CSliceGroupData> sliceGroups;
    public List<CNetworkAlertData> alerts;
    /// <summary>
    /// Round-robin cursor used by UniqueSliceSourceColourIndex once every entry in sliceColours is
    /// already in use; it is carried across by copy() and the copy constructor.
    /// </summary>
    int sliceSourceColourIndex;

    //constructor
    public CPlayerData(CGroupData group)
    {
      // Fresh player: it gets a new id from the owning data's UniquePlayerId, no backup, and a
      // default name built from that id, e.g. id "4" gives "Player 4".
      parentGroup = group;
      outputs = new List<COutputData>();
      monitors = new List<CMonitorData>();
      sliceSources = new List<CSliceSourceData>();
      sliceGroups = new List<CSliceGroupData>();
      alerts = new List<CNetworkAlertData>();
      settings.id = parentGroup.parentData.UniquePlayerId("", group);
      settings.backupId = "";
      settings.name = "Player " + settings.id;
    }

    /// <summary>
    /// Deep-copies another player into group under a freshly generated id. The name, ports and
    /// options come from player, and original* mirror the new values. A backup id is generated only
    /// when backup is enabled on the source. cmsIsNew is forced to true. Outputs are rebuilt with
    /// this player as their parent. Slice sources are copied before slice groups because each
    /// copied group is then relinked, via GetSliceSource, to the source in this player that has the
    /// same name and rectangle, so the group no longer points at the other player's source object.
    /// </summary>
    public CPlayerData(CGroupData group, CPlayerData player)
    {
      parentGroup = group;
      settings.id = parentGroup.parentData.UniquePlayerId("", group);
      settings.originalId = settings.id;
      settings.name = player.settings.name;
      settings.originalName = settings.name;
      settings.server = player.settings.server;
      settings.port = player.settings.port;
      settings.portRS = player.settings.portRS;
      settings.portP2P = player.settings.portP2P;
      settings.backupEnabled = player.settings.backupEnabled;
      // The backup id is generated with the new primary id passed to UniquePlayerId; with backup
      // disabled it stays empty.
      settings.backupId = settings.backupEnabled ? parentGroup.parentData.UniquePlayerId(settings.id, group) : "";
      settings.originalBackupId = settings.backupId;
      settings.backupServer = player.settings.backupServer;
      settings.backupPort = player.settings.backupPort;
      settings.backupPortRS = player.settings.backupPortRS;
      settings.backupPortP2P = player.settings.backupPortP2P;
      settings.sync = player.settings.sync;
      settings.cmsPlaylistColWidth = player.settings.cmsPlaylistColWidth;
      settings.mappingsEnabled = player.settings.mappingsEnabled;
      settings.setupAssistance = player.settings.setupAssistance;
      settings.cmsIsNew = true;
      sliceSourceColourIndex = player.sliceSourceColourIndex;
      outputs = new List<COutputData>();
      foreach (COutputData outputData in player.outputs)
      {
        COutputData newOutput = new COutputData(this, outputData);
        outputs.Add(newOutput);
      }
      monitors = new List<CMonitorData>();
      foreach (CMonitorData monitorData in player.monitors)
      {
        CMonitorData newMonitor = new CMonitorData(monitorData);
        monitors.Add(newMonitor);
      }
      player.updateMonitorNumbers();
      sliceSources = new List<CSliceSourceData>();
      foreach (CSliceSourceData sliceSourceData in player.sliceSources)
      {
        CSliceSourceData newSliceSource = new CSliceSourceData(sliceSourceData);
        sliceSources.Add(newSliceSource);
      }
      sliceGroups = new List<CSliceGroupData>();
      foreach (CSliceGroupData sliceGroupData in player.sliceGroups)
      {
        CSliceGroupData newSliceGroup = new CSliceGroupData(sliceGroupData);
        // GetSliceSource matches on name plus exact source rectangle and, if nothing matches,
        // appends a new source with a unique name and colour, so a group never ends up without a
        // source here.
        newSliceGroup[0].sliceSource = GetSliceSource(sliceGroupData[0].sliceSource.settings.name, sliceGroupData[0].sliceSource.settings.sourceX, sliceGroupData[0].sliceSource.settings.sourceY, sliceGroupData[0].sliceSource.settings.sourceW, sliceGroupData[0].sliceSource.settings.sourceH);
        sliceGroups.Add(newSliceGroup);
      }
      alerts = new List<CNetworkAlertData>();
      foreach (CNetworkAlertData alertData in player.alerts)
      {
        CNetworkAlertData newAlert = new CNetworkAlertData(alertData);
        alerts.Add(newAlert);
      }
      player.updateMonitorNumbers();
    }

    //constructor - load
    public CPlayerData(CGroupData group, XmlNode node)
    {
      // Load constructor. A null node produces a default player, the same as the fresh constructor
      // except that UniquePlayerId is given a null group. Otherwise values come from the node's
      // child elements, with the listed defaults used when a value is missing. Only outputs are
      // loaded here; monitors, slices and alerts stay empty.
      parentGroup = group;
      outputs = new List<COutputData>();
      monitors = new List<CMonitorData>();
      sliceSources = new List<CSliceSourceData>();
      sliceGroups = new List<CSliceGroupData>();
      alerts = new List<CNetworkAlertData>();
      if (node == null)
      {
        settings.id = parentGroup.parentData.UniquePlayerId("", null);
        settings.backupId = "";
        settings.name = "Player " + settings.id;
      }
      else
      {
        settings.name = XmlHelper.GetValue(node, "name", "");
        settings.originalName = settings.name;
        // The id defaults to "0" when the element is absent; original* copies are taken here so
        // the pre-load names and ids can be looked up after all players are loaded.
        settings.id = XmlHelper.GetValue(node, "id", "0");
        settings.originalId = settings.id;
        settings.server = XmlHelper.GetValue(node, "server", "");
        settings.port = XmlHelper.GetValue(node, "port", PlayerSettings.DefaultPort);
        settings.portRS = XmlHelper.GetValue(node, "portrs", PlayerSettings.DefaultPortRS);
        settings.portP2P = XmlHelper.GetValue(node, "portp2p", PlayerSettings.DefaultPortP2P);
        settings.backupId = XmlHelper.GetValue(node, "backupplayerid", "");
        settings.originalBackupId = settings.backupId;
        settings.backupServer = XmlHelper.GetValue(node, "backupserver", "");
        settings.backupPort = XmlHelper.GetValue(node, "backupport", PlayerSettings.DefaultPort);
        settings.backupPortRS = XmlHelper.GetValue(node, "backupportrs", PlayerSettings.DefaultPortRS);
        settings.backupPortP2P = XmlHelper.GetValue(node, "backupportp2p", PlayerSettings.DefaultPortP2P);
        settings.backupEnabled = !string.IsNullOrEmpty(settings.backupId);
        // sync is read only when the owning data reports isPro; otherwise it stays 0 even if the
        // file holds another value.
        settings.sync = group.parentData.isPro ? XmlHelper.GetValue(node, "sync", 0) : 0;
        settings.cmsPlaylistColWidth = XmlHelper.GetValue(node, "cms_playlistcolwidth", 100);
        settings.cmsIsNew = XmlHelper.GetValue(node, "cms_isnew", true);
        settings.materialsNode = node.SelectSingleNode("materials");
        // Outputs whose name already exists are skipped (case-insensitive, via GetOutput), so the
        // first output with a given name wins, e.g. "Left" then "LEFT" keeps only "Left".
        foreach (XmlNode outputNode in node.SelectNodes("output"))
        {
          COutputData outputData = new COutputData(this, outputNode);
          if (GetOutput(outputData.settings.name) == null)
          {
            outputs.Add(outputData);
          }
        }
      }
    }

    /// <summary>
    /// Overwrites this player with a deep copy of player, keeping this object, its parentGroup and
    /// its list instances. Unlike the copy constructor, the ids are copied as they are, because
    /// settings.copy includes id and backupId. Monitors are renumbered after copying, and slice
    /// groups are relinked to this player's sources in the same way as in the copy constructor, so
    /// sliceSources must be refilled before sliceGroups.
    /// </summary>
    public void copy(CPlayerData player)
    {
      settings.copy(player.settings);
      settings.cmsIsNew = true;
      sliceSourceColourIndex = player.sliceSourceColourIndex;
      outputs.Clear();
      foreach (COutputData outputData in player.outputs)
      {
        COutputData newOutput = new COutputData(this, outputData);
        outputs.Add(newOutput);
      }
      monitors.Clear();
      foreach (CMonitorData monitorData in player.monitors)
      {
        CMonitorData newMonitor = new CMonitorData(monitorData);
        monitors.Add(newMonitor);
      }
      updateMonitorNumbers();
      sliceSources.Clear();
      foreach (CSliceSourceData sliceSourceData in player.sliceSources)
      {
        CSliceSourceData newSliceSource = new CSliceSourceData(sliceSourceData);
        sliceSources.Add(newSliceSource);
      }
      sliceGroups.Clear();
      foreach (CSliceGroupData sliceGroupData in player.sliceGroups)
      {
        CSliceGroupData newSliceGroup = new CSliceGroupData(sliceGroupData);
        newSliceGroup[0].sliceSource = GetSliceSource(sliceGroupData[0].sliceSource.settings.name, sliceGroupData[0].sliceSource.settings.sourceX, sliceGroupData[0].sliceSource.settings.sourceY, sliceGroupData[0].sliceSource.settings.sourceW, sliceGroupData[0].sliceSource.settings.sourceH);
        sliceGroups.Add(newSliceGroup);
      }
      alerts.Clear();
      foreach (CNetworkAlertData alertData in player.alerts)
      {
        CNetworkAlertData newAlert = new CNetworkAlertData(alertData);
        alerts.Add(newAlert);
      }
    }

    /// <summary>
    /// Builds one concatenated string from the player settings followed by the settings of every
    /// output, monitor, slice source, slice group and alert, in list order. Reordering a list
    /// therefore changes the result even if no values change. For each slice group, both the group
    /// settings and its first element's settings are appended.
    /// </summary>
    public string serialize()
    {
      string rs = "";
      rs += this.settings.serialize();
      foreach (COutputData outputData in this.outputs)
      {
        rs += outputData.settings.serialize();
      }
      foreach (CMonitorData monitorData in this.monitors)
      {
        rs += monitorData.settings.serialize();
      }
      foreach (CSliceSourceData sliceSourceData in this.sliceSources)
      {
        rs += sliceSourceData.settings.serialize();
      }
      foreach (CSliceGroupData sliceGroupData in this.sliceGroups)
      {
        rs += sliceGroupData.settings.serialize();
        rs += sliceGroupData[0].settings.serialize();
      }
      foreach (CNetworkAlertData alertData in this.alerts)
      {
        rs += alertData.settings.serialize();
      }
      return rs;
    }

    #region Output
    /// <summary>
    /// Returns the first name of the form Strings.Output + " " + n, for n = 1, 2, …, that no output
    /// uses. For example, with "Output 1" and "Output 3" present, it returns "Output 2". The loop
    /// flag ends up true when the candidate is free. The comparison here is exact and
    /// case-sensitive, unlike GetOutput.
    /// </summary>
    public string UniqueOutputName()
    {
      int i = 0;
      string result = "";
      bool NotUnique = false;
      while (!NotUnique)
      {
        NotUnique = true;
        result = Strings.Output + " " + ++i;
        foreach (COutputData outputData in outputs)
        {
          if (outputData.settings.name == result)
          {
            NotUnique = false;
            break;
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Case-insensitive lookup by name that skips ignoreThisOutput, so a rename can check for
    /// clashes without matching the output being renamed. It returns the first match, or null if
    /// there is none. name must not be null, since ToLower is called on it.
    /// </summary>
    public COutputData GetOutput(string name, COutputData ignoreThisOutput = null)
    {
      foreach (COutputData data in outputs)
      {
        if (name.ToLower() == data.settings.name.ToLower() && data != ignoreThisOutput)
        {
          return data;
        }
      }
      return null;
    }

    /// <summary>
    /// Union of all output rectangles, each first passed through Bounds.rotate with the output's
    /// rotation. It returns null when there are no outputs, which is why callers below fall back to
    /// an empty Bounds. Right and bottom are extended using left + width and top + height of each
    /// rectangle.
    /// </summary>
    public Bounds GetOutputsBounds()
    {
      Bounds result = null;
      bool first = true;
      foreach(COutputData data in outputs)
      {
        Bounds bounds = new Bounds(data.settings.x, data.settings.y, data.settings.x + data.settings.w, data.settings.y + data.settings.h);
        bounds = bounds.rotate(data.settings.rotate);
        if (first)
        {
          result = bounds;
          first = false;
        }
        else
        {
          result.left = Math.Min(result.left, bounds.left);
          result.right = Math.Max(result.right, bounds.left + bounds.width());
          result.top = Math.Min(result.top, bounds.top);
          result.bottom = Math.Max(result.bottom, bounds.top + bounds.height());
        }
      }
      return result;
    }
    #endregion Output

    #region Monitor
    /// <summary>
    /// Union of the monitor rectangles without any rotation. It returns null when the player has no
    /// monitors.
    /// </summary>
    public Bounds GetMonitorBounds()
    {
      Bounds result = null;
      bool first = true;
      foreach (CMonitorData data in monitors)
      {
        Bounds bounds = new Bounds(data.settings.x, data.settings.y, data.settings.x + data.settings.w, data.settings.y + data.settings.h);
        if (first)
        {
          result = bounds;
          first = false;
        }
        else
        {
          result.left = Math.Min(result.left, bounds.left);
          result.right = Math.Max(result.right, bounds.left + bounds.width());
          result.top = Math.Min(result.top, bounds.top);
          result.bottom = Math.Max(result.bottom, bounds.top + bounds.height());
        }
      }
      return result;
    }
    #endregion

    #region Output
    /// <summary>
    /// Adds an output with the next unique name at point with size; the coordinates are truncated
    /// to int, e.g. 10.9 becomes 10.
    /// </summary>
    public void addOutput(System.Windows.Point point, Size size)
    {
      COutputData outputData = new COutputData(this, UniqueOutputName(), (int)point.X, (int)point.Y, (int)size.Width, (int)size.Height);
      outputs.Add(outputData);
    }
    /// <summary>
    /// Duplicates output at point. The copy gets a new unique name, its originalName is cleared so
    /// it is not treated as a renamed load-time output, and it is unlocked so it can be edited
    /// straight away.
    /// </summary>
    public void copyOutput(COutputData output, System.Windows.Point point)
    {
      COutputData newOutput = new COutputData(this, output);
      newOutput.settings.name = UniqueOutputName();
      newOutput.settings.originalName = "";
      newOutput.settings.x = (int)point.X;
      newOutput.settings.y = (int)point.Y;
      newOutput.settings.cmsLocked = false;
      outputs.Add(newOutput);
    }
    /// <summary>
    /// Removes the output only if the user answers Yes; the return value tells the caller whether
    /// the list changed.
    /// </summary>
    public Boolean deleteOutput(COutputData output)
    {
      MessageBoxResult result = HintBox.Show("Are you sure you want to delete this "+Strings.OutputL+"?\n\n" + output.settings.name, "Delete "+Strings.Output, MessageBoxButton.YesNo, MessageBoxImage.Question);
      if (result == MessageBoxResult.Yes)
      {
        outputs.Remove(output);
        return true;
      }
      return false;
    }
    /// <summary>
    /// Moves the output to the end of the list. RemoveAt throws if the output is not in the list,
    /// because IndexOf then returns -1.
    /// </summary>
    public void bringOutputToFront(COutputData output)
    {

      int index1 = outputs.IndexOf(output);
      outputs.RemoveAt(index1);
      outputs.Add(output);
    }
    /// <summary>
    /// Reorders src next to dst. src is removed first, so dst's index is read after the removal.
    /// Example: [A,B,C] with src A, dst C and below set gives remove → [B,C], C at 1, below → 2,
    /// insert → [B,C,A]. Without below, src lands just above dst.
    /// </summary>
    public void moveOutput(COutputData src, COutputData dst, Boolean below)
    {

      int oldIndex = outputs.IndexOf(src);
      outputs.RemoveAt(oldIndex);
      int newIndex = outputs.IndexOf(dst);
      if (below)
      {
        newIndex++;
      }
      outputs.Insert(newIndex, src);
    }

    /// <summary>
    /// Snaps a dragged output to the nearest edge of another output. Both the moved output and its
    /// candidates must pass GeometryUtils.IsBenchmarkAngle, otherwise nothing snaps and false is
    /// returned. The tolerance is SnapPixels divided by the view scale, so at scale 0.5 it covers
    /// twice as many model units as at scale 1. On success, x and y are updated and true is
    /// returned.
    /// </summary>
    public Boolean snapOutput(COutputData moved, double scale)
    {
      if (GeometryUtils.IsBenchmarkAngle(moved.settings.rotate))
      {
        Side primary = Side.left;
        double distPrimary = 0;
        COutputData primaryData = null;
        double tolerance = SnapPixels / scale;
        // The rotated bounding rectangle is used, so the snap happens on the shape as it appears,
        // not on the stored unrotated x,y,w,h.
        Rect movedRect = GeometryUtils.RotateRectBounds(moved.settings.rect(), moved.settings.rect().TopLeft, moved.settings.rotate);
        foreach (COutputData data in outputs)
        {
          if (moved != data && GeometryUtils.IsBenchmarkAngle(data.settings.rotate))
          {
            Rect dataRect = GeometryUtils.RotateRectBounds(data.settings.rect(), data.settings.rect().TopLeft, data.settings.rotate);
            // distPrimary and primary are passed by ref and persist across iterations; whenever
            // the call returns true, that output becomes the snap target, so the last output for
            // which it returns true is the one used.
            if (GeometryUtils.ShortestSnapRect(ref distPrimary, ref primary, movedRect, dataRect, true, tolerance))
            {
              primaryData = data;
            }
          }
        }
        if (primaryData != null)
        {
          Rect dataRect = GeometryUtils.RotateRectBounds(primaryData.settings.rect(), primaryData.settings.rect().TopLeft, primaryData.settings.rotate);
          GeometryUtils.SnapRect(ref movedRect, dataRect, primary, tolerance, true, true);
          // The snapped rectangle is in rotated space; rotating it back by -rotate about the
          // corner that corresponds to the stored top-left gives the unrotated position to store.
          // At 0 degrees no conversion is needed.
          switch (moved.settings.rotate)
          {
            case 90:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.TopRight, -moved.settings.rotate);
              break;
            case 180:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.BottomRight, -moved.settings.rotate);
              break;
            case 270:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.BottomLeft, -moved.settings.rotate);
              break;
          }
          moved.settings.x = (int)movedRect.X;
          moved.settings.y = (int)movedRect.Y;
          return true;
        }
      }
      return false;
    }
    #endregion

    #region Monitor
    /// <summary>
    /// Adds a monitor and renumbers so its number equals its list position. When it is the first
    /// monitor and slice groups already exist, every group is assigned to it and its offsets are
    /// made relative to the monitor origin. Example: monitor at (100,50) and group offset (300,200)
    /// gives offset (200,150).
    /// </summary>
    public void addMonitor(System.Windows.Point point, Size size)
    {
      CMonitorData monitorData = new CMonitorData((int)point.X, (int)point.Y, (int)size.Width, (int)size.Height);
      monitors.Add(monitorData);
      updateMonitorNumbers();
      if (monitors.Count == 1 && sliceGroups.Count > 0)
      {
        HintBox.Show("All floating slices have been made relative to this monitor.", "New Monitor", MessageBoxButton.OK, MessageBoxImage.Information);
        foreach(CSliceGroupData data in sliceGroups)
        {
          // With a single monitor, monitors[0] is the new monitor and its number is 0 after the
          // renumber above.
          int monitor = monitors[0].settings.number;
          data.settings.monitor = monitor;
          Point monitorOrigin = getMonitorOrigin(monitor);
          data.settings.offsetX -= (int)monitorOrigin.X;
          data.settings.offsetY -= (int)monitorOrigin.Y;
        }
      }
    }
    /// <summary>
    /// Same remove-then-insert reordering as moveOutput, applied to the monitor list.
    /// </summary>
    public void moveMonitor(CMonitorData src, CMonitorData dst, Boolean below)
    {

      int oldIndex = monitors.IndexOf(src);
      monitors.RemoveAt(oldIndex);
      int newIndex = monitors.IndexOf(dst);
      if (below)
      {
        newIndex++;
      }
      monitors.Insert(newIndex, src);
    }

    /// <summary>
    /// Duplicates monitor at point, unlocked, and renumbers so the copy's number equals its new
    /// last position.
    /// </summary>
    public void copyMonitor(CMonitorData monitor, System.Windows.Point point)
    {
      CMonitorData newMonitor = new CMonitorData(monitor);
      newMonitor.settings.x = (int)point.X;
      newMonitor.settings.y = (int)point.Y;
      newMonitor.settings.cmsLocked = false;
      monitors.Add(newMonitor);
      updateMonitorNumbers();
    }

    /// <summary>
    /// After a Yes, this detaches the slice groups from the deleted monitor and reattaches them.
    /// Groups on that monitor are turned into absolute coordinates by adding its origin and marked
    /// -1. Groups on higher numbers are decremented to match the renumbering that follows; e.g.
    /// deleting monitor 1 of 0..2 moves groups on 2 to 1. After removal, each -1 group goes to the
    /// monitor nearest its rotated centre and gets offsets relative to that monitor's origin.
    /// </summary>
    public Boolean deleteMonitor(CMonitorData monitorData)
    {
      // The number is shown one-based, so internal monitor 0 appears as "monitor 1".
      MessageBoxResult result = HintBox.Show("Are you sure you want to delete monitor " + (monitorData.settings.number +1).ToString() + "?", "Delete Monitor", MessageBoxButton.YesNo, MessageBoxImage.Question);
      if (result == MessageBoxResult.Yes)
      {
        foreach (CSliceGroupData sliceGroup in sliceGroups)
        {
          if (sliceGroup.settings.monitor == monitorData.settings.number)
          {
            sliceGroup.settings.offsetX += monitorData.settings.x;
            sliceGroup.settings.offsetY += monitorData.settings.y;
            sliceGroup.settings.monitor = -1;
          }
          else if (sliceGroup.settings.monitor > monitorData.settings.number)
          {
            sliceGroup.settings.monitor--;
          }
        }
        monitors.Remove(monitorData);
        updateMonitorNumbers();
        foreach (CSliceGroupData sliceGroup in sliceGroups)
        {
          if (sliceGroup.settings.monitor == -1)
          {
            Point slicePoint = GeometryUtils.GetCenterOfRotatedRect(sliceGroup.rect(), sliceGroup.settings.rotate);
            // With no monitors left, this returns the default 0 and getMonitorOrigin(0) gives
            // (0,0), so the absolute offsets stay as they are.
            int monitor = monitorNumberNearestToPoint(slicePoint);
            sliceGroup.settings.monitor = monitor;
            Point monitorOrigin = getMonitorOrigin(monitor);
            sliceGroup.settings.offsetX -= (int)monitorOrigin.X;
            sliceGroup.settings.offsetY -= (int)monitorOrigin.Y;
          }
        }
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Sets each monitor's number to its list index (0, 1, 2, …); lookups by number in this class
    /// rely on this.
    /// </summary>
    public void updateMonitorNumbers()
    {
      int number = 0;
      foreach (CMonitorData monitorData in monitors)
      {
        monitorData.settings.number = number++;
      }
    }

    /// <summary>
    /// Moves the monitor to the end of the list and renumbers, so its number becomes Count - 1 and
    /// every monitor after its old position drops by one.
    /// </summary>
    public void bringMonitorToFront(CMonitorData monitorData)
    {
      int index = monitors.IndexOf(monitorData);
      monitors.RemoveAt(index);
      monitors.Add(monitorData);
      updateMonitorNumbers();
    }

    /// <summary>
    /// Returns the top-left of the monitor with that number, or (0,0) when no monitor has it, e.g.
    /// for -1 or an empty list. Slice offsets therefore stay absolute in that case.
    /// </summary>
    public Point getMonitorOrigin(int number)
    {
      Point point = new Point(0, 0);
      foreach (CMonitorData data in monitors)
      {
        if (data.settings.number == number)
        {
          point.X = data.settings.x;
          point.Y = data.settings.y;
          return point;
        }
      }
      return point;
    }

    /// <summary>
    /// Returns the monitor with the given number, or null when there is none.
    /// </summary>
    public CMonitorData getMonitor(int number)
    {
      foreach (CMonitorData data in monitors)
      {
        if (data.settings.number == number)
        {
          return data;
        }
      }
      return null;
    }

    /// <summary>
    /// Returns the number of the monitor whose CMonitorData.distance to point is smallest; on ties
    /// the earlier monitor is kept. With no monitors, the default is returned unchanged. -1 marks
    /// that no distance has been recorded yet.
    /// </summary>
    public int monitorNumberNearestToPoint(Point point, int defualtMonitor = 0)
    {
      int result = defualtMonitor;
      double shortestDistance = -1;
      foreach (CMonitorData data in monitors)
      {
        double distance = data.distance(point);
        if (shortestDistance == -1 || distance < shortestDistance)
        {
          shortestDistance = distance;
          result = data.settings.number;
        }
      }
      return result;
    }

    /// <summary>
    /// Returns the number of the monitor that overlaps the polygon by the largest area. It returns
    /// -1 when no monitor overlaps with positive area, and on equal areas the first monitor keeps
    /// the result.
    /// </summary>
    public int monitorNumberAtPolygon(PointCollection polygon)
    {
      int result = -1;
      double largestArea = 0;
      foreach (CMonitorData data in monitors)
      {
        double area = GeometryUtils.IntersectionArea(polygon, data.settings.polygon());
        if (area > largestArea)
        {
          largestArea = area;
          result = data.settings.number;
        }
      }
      return result;
    }

    /// <summary>
    /// Monitor-to-monitor snapping with the same steps as snapOutput. Monitors carry no rotation
    /// here: every angle is fixed at 0, so the rectangles are used as stored.
    /// </summary>
    public Boolean snapMonitor(CMonitorData moved, double scale)
    {
      double angle = 0;
      if (GeometryUtils.IsBenchmarkAngle(angle))
      {
        Side primary = Side.left;
        double distPrimary = 0;
        CMonitorData primaryData = null;
        double tolerance = SnapPixels / scale;
        Rect movedRect = GeometryUtils.RotateRectBounds(moved.settings.rect(), moved.settings.rect().TopLeft, angle);
        foreach (CMonitorData data in monitors)
        {
          double dataAngle = 0;
          if (moved != data && GeometryUtils.IsBenchmarkAngle(dataAngle))
          {
            Rect dataRect = GeometryUtils.RotateRectBounds(data.settings.rect(), data.settings.rect().TopLeft, dataAngle);
            if (GeometryUtils.ShortestSnapRect(ref distPrimary, ref primary, movedRect, dataRect, true, tolerance))
            {
              primaryData = data;
            }
          }
        }
        if (primaryData != null)
        {
          double primaryAngle = 0;
          Rect primaryRect = GeometryUtils.RotateRectBounds(primaryData.settings.rect(), primaryData.settings.rect().TopLeft, primaryAngle);
          GeometryUtils.SnapRect(ref movedRect, primaryRect, primary, tolerance, true, true);
          switch (angle)
          {
            case 90:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.TopRight, -angle);
              break;
            case 180:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.BottomRight, -angle);
              break;
            case 270:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.BottomLeft, -angle);
              break;
          }
          moved.settings.x = (int)movedRect.X;
          moved.settings.y = (int)movedRect.Y;
          return true;
        }
      }
      return false;
    }
    #endregion Monitor

    #region SliceSource
    /// <summary>
    /// Creates a new source of the default size from CConfigs.DefSliceSourceSize at sourcePoint,
    /// with a unique name and colour. It also creates a slice group on monitorIndex at destPoint
    /// that references it, so every source made here starts with one user.
    /// </summary>
    public void addSliceSourceAndDest(System.Windows.Point sourcePoint, System.Windows.Point destPoint, int monitorIndex = 0)
    {
      CSliceSourceData sliceSource = new CSliceSourceData(UniqueSliceSourceName(), UniqueSliceSourceColourIndex(), (int)sourcePoint.X, (int)sourcePoint.Y, (int)CConfigs.DefSliceSourceSize.Width, (int)CConfigs.DefSliceSourceSize.Height);
      sliceSources.Add(sliceSource);
      CSliceGroupData sliceGroupData = new CSliceGroupData(monitorIndex, (int)destPoint.X, (int)destPoint.Y, 0, sliceSource);
      sliceGroups.Add(sliceGroupData);
    }

    /// <summary>
    /// Duplicates a source at point with a new unique name and colour, unlocked, and creates a
    /// slice group that uses it, so the copy is not left without a user.
    /// </summary>
    public void copySliceSource(CSliceSourceData sliceSourceData, System.Windows.Point point)
    {
      CSliceSourceData newSlice = new CSliceSourceData(sliceSourceData);
      newSlice.settings.name = UniqueSliceSourceName();
      newSlice.settings.colourIndex = UniqueSliceSourceColourIndex();
      newSlice.settings.sourceX = (int)point.X;
      newSlice.settings.sourceY = (int)point.Y;
      newSlice.settings.cmsLocked = false;
      sliceSources.Add(newSlice);
      CSliceGroupData sliceGroupData = new CSliceGroupData(0, 0, 0, 0, newSlice);
      sliceGroups.Add(sliceGroupData);
    }

    /// <summary>
    /// After a Yes, every slice group whose source has the same name is removed first, then the
    /// source itself. Groups are matched by name, not by object reference.
    /// </summary>
    public Boolean deleteSliceSource(CSliceSourceData sliceSourceData)
    {
      MessageBoxResult result = HintBox.Show("Deleting this ‘from’ slice will also delete all ‘to’ slices that use it.\n\nAre you sure you want to delete slice " + sliceSourceData.settings.name + "?", "Delete Slice", MessageBoxButton.YesNo, MessageBoxImage.Question);
      if (result == MessageBoxResult.Yes)
      {
        sliceGroups.RemoveAll(sliceGroup => sliceGroup[0].sliceSource.settings.name == sliceSourceData.settings.name);
        sliceSources.Remove(sliceSourceData);
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Finds a source with this name and exactly this rectangle. A null or empty name matches any
    /// source with the rectangle. If nothing matches, a new source is created with a unique name
    /// and colour, added to sliceSources and returned. For example, looking up "Slice 2" at a
    /// rectangle it does not have adds a new "Slice n" source rather than returning null.
    /// </summary>
    public CSliceSourceData GetSliceSource(string name, int x, int y, int w, int h)
    {
      foreach (CSliceSourceData sliceSource in sliceSources)
      {
        if (sliceSource.settings.name == name || string.IsNullOrEmpty(name))// If name is empty, ignore name and just check source rect
        {
          if (sliceSource.settings.sourceX == x && sliceSource.settings.sourceY == y && sliceSource.settings.sourceW == w && sliceSource.settings.sourceH == h)
          {
            return sliceSource;
          }
        }
      }
      CSliceSourceData newSliceSource = new CSliceSourceData();
      newSliceSource.settings.name = UniqueSliceSourceName();
      newSliceSource.settings.colourIndex = UniqueSliceSourceColourIndex();
      newSliceSource.settings.sourceX = x;
      newSliceSource.settings.sourceY = y;
      newSliceSource.settings.sourceW = w;
      newSliceSource.settings.sourceH = h;
      sliceSources.Add(newSliceSource);
      return newSliceSource;
    }

    /// <summary>
    /// Case-insensitive name lookup that skips ignoreThisSliceSource, used to check for name
    /// clashes without matching the item being renamed. It returns null when there is no match and
    /// needs a non-null name.
    /// </summary>
    public CSliceSourceData GetSliceSource(string name, CSliceSourceData ignoreThisSliceSource = null)
    {
      foreach (CSliceSourceData data in sliceSources)
      {
        if (name.ToLower() == data.settings.name.ToLower() && data != ignoreThisSliceSource)
        {
          return data;
        }
      }
      return null;
    }

    /// <summary>
    /// Returns true as soon as a source is found that no slice group references (compared by object
    /// reference). It returns false when every source is used or the list is empty.
    /// </summary>
    public Boolean UnusedSliceSource()
    {
      foreach (CSliceSourceData sliceSource in sliceSources)
      {
        Boolean used = false;
        foreach (CSliceGroupData sliceGroup in sliceGroups)
        {
          if (sliceGroup[0].sliceSource == sliceSource)
          {
            used = true;
          }
        }
        if (!used)
        {
          return true;
        }
      }
      return false;
    }
    #endregion

    #region SliceSource
    /// <summary>
    /// Returns the first "Slice n" (n from 1) that no source uses; the comparison is exact and
    /// case-sensitive.
    /// </summary>
    public string UniqueSliceSourceName()
    {
      int i = 0;
      string result = "";
      bool NotUnique = false;
      while (!NotUnique)
      {
        NotUnique = true;
        result = "Slice " + ++i;
        foreach (CSliceSourceData data in sliceSources)
        {
          if (data.settings.name == result)
          {
            NotUnique = false;
            break;
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Returns the lowest index into sliceColours that no source uses. Once every index is taken,
    /// colourIndex passes the end and the round-robin cursor is used instead: it returns the cursor
    /// value and advances it, wrapping to 0 past the last entry. Example with 4 colours all used
    /// and the cursor at 3: the call returns 3 and resets the cursor to 0.
    /// </summary>
    public int UniqueSliceSourceColourIndex()
    {
      int colourIndex = -1;
      bool NotUnique = false;
      while (!NotUnique)
      {
        NotUnique = true;
        colourIndex++;
        if (colourIndex > sliceColours.Length - 1)
        {
          colourIndex = sliceSourceColourIndex++;
          if (sliceSourceColourIndex > sliceColours.Length - 1)
          {
            sliceSourceColourIndex = 0;
          }
        }
        else
        {
          foreach (CSliceSourceData data in sliceSources)
          {
            if (data.settings.colourIndex == colourIndex)
            {
              NotUnique = false;
              break;
            }
          }
        }
      }
      return colourIndex;
    }

    /// <summary>
    /// Snaps a slice source to the edges of outputs. Source coordinates are stored relative to the
    /// top-left of the outputs' union, so the outputs' left and top are added to reach output space
    /// and subtracted again before storing. Example: bounds left 100, sourceX 20 → 120; snapped to
    /// 118 → stored 18. With no outputs, the offset is zero.
    /// </summary>
    public Boolean snapSliceSourceToOutput(CSliceSourceData moved, double scale)
    {
      double angle = 0;
      if (GeometryUtils.IsBenchmarkAngle(angle))
      {
        Side primary = Side.left;
        double distPrimary = 0;
        COutputData primaryData = null;
        double tolerance = SnapPixels / scale;
        // GetOutputsBounds returns null with no outputs, so an empty Bounds stands in and the
        // offset becomes 0,0.
        Bounds outputsBounds = GetOutputsBounds() ?? new Bounds(0, 0, 0, 0);
        Rect movedRect = moved.settings.rect();
        movedRect.X += outputsBounds.left;
        movedRect.Y += outputsBounds.top;
        movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.TopLeft, angle);
        foreach (COutputData data in outputs)
        {         
          if (GeometryUtils.IsBenchmarkAngle(data.settings.rotate))
          {
            Rect dataRect = GeometryUtils.RotateRectBounds(data.settings.rect(), data.settings.rect().TopLeft, data.settings.rotate);
            if (GeometryUtils.ShortestSnapRect(ref distPrimary, ref primary, movedRect, dataRect, false, tolerance))
            {
              primaryData = data;
            }
          }
        }
        if (primaryData != null)
        {
          Rect dataRect = GeometryUtils.RotateRectBounds(primaryData.settings.rect(), primaryData.settings.rect().TopLeft, primaryData.settings.rotate);
          GeometryUtils.SnapRect(ref movedRect, dataRect, primary, tolerance, false, true);
          switch (angle)
          {
            case 90:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.TopRight, -angle);
              break;
            case 180:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.BottomRight, -angle);
              break;
            case 270:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.BottomLeft, -angle);
              break;
          }
          movedRect.X -= outputsBounds.left;
          movedRect.Y -= outputsBounds.top;
          moved.settings.sourceX = (int)movedRect.X;
          moved.settings.sourceY = (int)movedRect.Y;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Snaps a dragged slice source to another source, using the same conversion into output space
    /// and back as snapSliceSourceToOutput. Sources are treated as unrotated.
    /// </summary>
    public Boolean snapSliceSource(CSliceSourceData moved, double scale)
    {
      double angle = 0;
      if (GeometryUtils.IsBenchmarkAngle(angle))
      {
        Side primary = Side.left;
        double distPrimary = 0;
        CSliceSourceData primaryData = null;
        double tolerance = SnapPixels / scale;
        Bounds outputsBounds = GetOutputsBounds() ?? new Bounds(0, 0, 0, 0);
        Rect movedRect = moved.settings.rect();
        movedRect.X += outputsBounds.left;
        movedRect.Y += outputsBounds.top;
        movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.TopLeft, angle);
        foreach (CSliceSourceData data in sliceSources)
        {
          if (moved != data)
          {
            Rect dataRect = GeometryUtils.RotateRectBounds(data.settings.rect(), data.settings.rect().TopLeft, 0);
            if (GeometryUtils.ShortestSnapRect(ref distPrimary, ref primary, movedRect, dataRect, true, tolerance))
            {
              primaryData = data;
            }
          }
        }
        if (primaryData != null)
        {
          double primaryAngle = 0;
          Rect primaryRect = GeometryUtils.RotateRectBounds(primaryData.settings.rect(), primaryData.settings.rect().TopLeft, primaryAngle);
          GeometryUtils.SnapRect(ref movedRect, primaryRect, primary, tolerance, true, true);
          switch (angle)
          {
            case 90:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.TopRight, -angle);
              break;
            case 180:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.BottomRight, -angle);
              break;
            case 270:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.BottomLeft, -angle);
              break;
          }
          movedRect.X -= outputsBounds.left;
          movedRect.Y -= outputsBounds.top;
          moved.settings.sourceX = (int)movedRect.X;
          moved.settings.sourceY = (int)movedRect.Y;
          return true;
        }
      }
      return false;
    }
    #endregion

    #region SliceGroup
    /// <summary>
    /// Duplicates a slice group onto monitor. In geometric mode the offset becomes point. In
    /// freeform mode the four vertices are passed through GeometryUtils.NormalizeToOrigin and each
    /// is then offset by point. The copy is unlocked and added to the end of the list.
    /// </summary>
    public void copySliceGroup(CSliceGroupData sliceGroupData, int monitor, System.Windows.Point point)
    {
      CSliceGroupData newSlice = new CSliceGroupData(sliceGroupData);
      newSlice.settings.monitor = monitor;
      if (newSlice[0].settings.coordsMode == CConfigs.CoordsMode.cmGeometric)
      {
        newSlice.settings.offsetX = (int)point.X;
        newSlice.settings.offsetY = (int)point.Y;
      }
      if (newSlice[0].settings.coordsMode == CConfigs.CoordsMode.cmFreeform)
      {
        PointCollection vertices = newSlice[0].settings.getVertices();
        vertices = GeometryUtils.NormalizeToOrigin(vertices);
        newSlice[0].settings.V0 = new System.Drawing.Point((int)point.X + (int)vertices[0].X, (int)point.Y + (int)vertices[0].Y);
        newSlice[0].settings.V1 = new System.Drawing.Point((int)point.X + (int)vertices[1].X, (int)point.Y + (int)vertices[1].Y);
        newSlice[0].settings.V2 = new System.Drawing.Point((int)point.X + (int)vertices[2].X, (int)point.Y + (int)vertices[2].Y);
        newSlice[0].settings.V3 = new System.Drawing.Point((int)point.X + (int)vertices[3].X, (int)point.Y + (int)vertices[3].Y);
      }
      newSlice.settings.cmsLocked = false;
      sliceGroups.Add(newSlice);
    }
    /// <summary>
    /// Same remove-then-insert reordering as moveOutput, applied to slice groups.
    /// </summary>
    public void moveSliceGroup(CSliceGroupData src, CSliceGroupData dst, Boolean below)
    {

      int oldIndex = sliceGroups.IndexOf(src);
      sliceGroups.RemoveAt(oldIndex);
      int newIndex = sliceGroups.IndexOf(dst);
      if (below)
      {
        newIndex++;
      }
      sliceGroups.Insert(newIndex, src);
    }

    /// <summary>
    /// Moves the group to the end of the list; it must already be in the list, otherwise RemoveAt
    /// receives -1 and throws.
    /// </summary>
    public void bringSliceGroupToFront(CSliceGroupData sliceGroupData)
    {

      int index1 = sliceGroups.IndexOf(sliceGroupData);
      sliceGroups.RemoveAt(index1);
      sliceGroups.Add(sliceGroupData);
    }

    /// <summary>
    /// Counts the groups whose source has the same name and exactly the same source rectangle; the
    /// match is on values, not on object reference.
    /// </summary>
    public int numberOfSliceGroupsUsingSource(CSliceSourceData sliceSource)
    {
      int result = 0;
      foreach (CSliceGroupData sliceGroup in sliceGroups)
      {
        if (sliceGroup[0].sliceSource.settings.name == sliceSource.settings.name &&
            sliceGroup[0].sliceSource.settings.sourceX == sliceSource.settings.sourceX &&
            sliceGroup[0].sliceSource.settings.sourceY == sliceSource.settings.sourceY &&
            sliceGroup[0].sliceSource.settings.sourceW == sliceSource.settings.sourceW &&
            sliceGroup[0].sliceSource.settings.sourceH == sliceSource.settings.sourceH)
        {
          result++;
        }
      }
      return result;
    }

    /// <summary>
    /// The count includes this group itself, so a result of 1 means it is the only user. In that
    /// case the user is warned that its source will be deleted as well, and on Yes both are
    /// removed. Otherwise only the group is removed after a plain confirmation. It returns false
    /// when the user declines.
    /// </summary>
    public Boolean deleteSliceGroup(CSliceGroupData sliceGroupData)
    {
      if (numberOfSliceGroupsUsingSource(sliceGroupData[0].sliceSource) <= 1)
      {
        MessageBoxResult result = HintBox.Show("Deleting this slice will also delete its ‘from’ slice.\n\nAre you sure you want to delete both slices?", "Delete Slice", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
          sliceSources.Remove(sliceGroupData[0].sliceSource);
          sliceGroups.Remove(sliceGroupData);
          return true;
        }
      }
      else
      {
        MessageBoxResult result = HintBox.Show("Are you sure you want to delete this slice?", "Delete Slice", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
          sliceGroups.Remove(sliceGroupData);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Union of getBounds() over the groups on monitorNumber; it returns (0,0,0,0) when no group is
    /// on that monitor.
    /// </summary>
    public Bounds getGroupSliceBounds(int monitorNumber)
    {
      Bounds sliceGroup = new Bounds(0, 0, 0, 0);
      bool first = true;
      foreach (CSliceGroupData slice in sliceGroups)
      {
        if (slice.settings.monitor == monitorNumber)
        {
          Bounds bounds = slice.getBounds();
          if (first)
          {
            sliceGroup = bounds;
            first = false;
          }
          else
          {
            sliceGroup.left = Math.Min(sliceGroup.left, bounds.left);
            sliceGroup.right = Math.Max(sliceGroup.right, bounds.right);
            sliceGroup.top = Math.Min(sliceGroup.top, bounds.top);
            sliceGroup.bottom = Math.Max(sliceGroup.bottom, bounds.bottom);
          }
        }
      }
      return sliceGroup;
    }

    /// <summary>
    /// Snaps a slice group to monitor edges and moves it onto the monitor it snapped to. Offsets
    /// are relative to the group's current monitor, so the origin is added first. After snapping,
    /// settings.monitor is changed before the origin is looked up again, so the stored offset is
    /// relative to the new monitor. Example: absolute X 1920 on a monitor at origin 1920 gives
    /// offsetX 0.
    /// </summary>
    public Boolean snapSliceGroupToMonitor(CSliceGroupData moved, double scale)
    {
      if (GeometryUtils.IsBenchmarkAngle(moved.settings.rotate))
      {
        Side primary = Side.left;
        double distPrimary = 0;
        CMonitorData primaryData = null;
        double tolerance = SnapPixels / scale;
        Point monitorOrigin = getMonitorOrigin(moved.settings.monitor);
        Rect movedRect = moved.rect();
        movedRect.X += monitorOrigin.X;
        movedRect.Y += monitorOrigin.Y;
        movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.TopLeft, moved.settings.rotate);
        foreach (CMonitorData data in monitors)
        {
          double angle = 0;
          if (GeometryUtils.IsBenchmarkAngle(angle))
          {
            Rect dataRect = GeometryUtils.RotateRectBounds(data.settings.rect(), data.settings.rect().TopLeft, angle);
            if (GeometryUtils.ShortestSnapRect(ref distPrimary, ref primary, movedRect, dataRect, false, tolerance))
            {
              primaryData = data;
            }
          }
        }
        if (primaryData != null)
        {
          moved.settings.monitor = primaryData.settings.number;
          double primaryAngle = 0;
          Rect primaryRect = GeometryUtils.RotateRectBounds(primaryData.settings.rect(), primaryData.settings.rect().TopLeft, primaryAngle);
          GeometryUtils.SnapRect(ref movedRect, primaryRect, primary, tolerance, false, true);
          switch (moved.settings.rotate)
          {
            case 90:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.TopRight, -moved.settings.rotate);
              break;
            case 180:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.BottomRight, -moved.settings.rotate);
              break;
            case 270:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.BottomLeft, -moved.settings.rotate);
              break;
          }
          monitorOrigin = getMonitorOrigin(moved.settings.monitor);
          movedRect.X -= monitorOrigin.X;
          movedRect.Y -= monitorOrigin.Y;
          moved.settings.offsetX = (int)movedRect.X;
          moved.settings.offsetY = (int)movedRect.Y;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Group-to-group snapping for geometric slices only; freeform groups, whether moved or as
    /// candidates, are skipped. It uses the same convert, snap and convert-back steps as
    /// snapSliceGroupToMonitor but keeps the group's monitor.
    /// </summary>
    public Boolean snapSliceGroup(CSliceGroupData moved, double scale)
    {
      if (moved[0].settings.coordsMode == CoordsMode.cmGeometric && GeometryUtils.IsBenchmarkAngle(moved.settings.rotate))
      {
        Side primary = Side.left;
        double distPrimary = 0;
        CSliceGroupData primaryData = null;
        double tolerance = SnapPixels / scale;
        Point monitorOrigin = getMonitorOrigin(moved.settings.monitor);
        Rect movedRect = moved.rect();
        movedRect.X += monitorOrigin.X;
        movedRect.Y += monitorOrigin.Y;
        movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.TopLeft, moved.settings.rotate);
        foreach (CSliceGroupData data in sliceGroups)
        {
          if (moved != data && data[0].settings.coordsMode == CoordsMode.cmGeometric)
          {
            Rect dataRect = GeometryUtils.RotateRectBounds(data.rect(), data.rect().TopLeft, 0);
            if (GeometryUtils.ShortestSnapRect(ref distPrimary, ref primary, movedRect, dataRect, true, tolerance))
            {
              primaryData = data;
            }
          }
        }
        if (primaryData != null)
        {
          double primaryAngle = 0;
          Rect primaryRect = GeometryUtils.RotateRectBounds(primaryData.rect(), primaryData.rect().TopLeft, primaryAngle);
          GeometryUtils.SnapRect(ref movedRect, primaryRect, primary, tolerance, true, true);
          switch (moved.settings.rotate)
          {
            case 90:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.TopRight, -moved.settings.rotate);
              break;
            case 180:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.BottomRight, -moved.settings.rotate);
              break;
            case 270:
              movedRect = GeometryUtils.RotateRectBounds(movedRect, movedRect.BottomLeft, -moved.settings.rotate);
              break;
          }
          monitorOrigin = getMonitorOrigin(moved.settings.monitor);
          movedRect.X -= monitorOrigin.X;
          movedRect.Y -= monitorOrigin.Y;
          moved.settings.offsetX = (int)movedRect.X;
          moved.settings.offsetY = (int)movedRect.Y;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Snaps freeform vertices to other freeform groups' vertices. For gripAll it tries V0, V1, V2
    /// and V3 in turn: the first one that snaps is moved by the recursive call, and the same
    /// distMoved is applied to the other three, so the whole quad shifts rigidly. Other grip types
    /// return false. distMoved is written only when a snap happens.
    /// </summary>
    public Boolean snapSliceGroupVertex(CSliceGroupData moved, double scale, GripType gripType, ref Point distMoved)
    {
      if (gripType == GripType.gripAll)
      {
        if (snapSliceGroupVertex(moved, scale, GripType.gripV0, ref distMoved))
        {
          moved[0].settings.V1 = moved[0].settings.V1.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          moved[0].settings.V2 = moved[0].settings.V2.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          moved[0].settings.V3 = moved[0].settings.V3.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          return true;
        }
        if (snapSliceGroupVertex(moved, scale, GripType.gripV1, ref distMoved))
        {
          moved[0].settings.V0 = moved[0].settings.V0.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          moved[0].settings.V2 = moved[0].settings.V2.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          moved[0].settings.V3 = moved[0].settings.V3.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          return true;
        }
        if (snapSliceGroupVertex(moved, scale, GripType.gripV2, ref distMoved))
        {
          moved[0].settings.V0 = moved[0].settings.V0.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          moved[0].settings.V1 = moved[0].settings.V1.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          moved[0].settings.V3 = moved[0].settings.V3.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          return true;
        }
        if (snapSliceGroupVertex(moved, scale, GripType.gripV3, ref distMoved))
        {
          moved[0].settings.V0 = moved[0].settings.V0.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          moved[0].settings.V1 = moved[0].settings.V1.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          moved[0].settings.V2 = moved[0].settings.V2.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          return true;
        }
      }
      else if (gripType == GripType.gripV0 || gripType == GripType.gripV1 || gripType == GripType.gripV2 || gripType == GripType.gripV3)
      {
        Point originalPos = new Point(0, 0);
        Point movedPos = new Point(0, 0);
        double tolerance = SnapPixels / scale;
        // Vertices are stored relative to their group's monitor, so every comparison below is done
        // in absolute coordinates.
        Point monitorOrigin = getMonitorOrigin(moved.settings.monitor);
        switch (gripType)
        {
          case GripType.gripV0:
            originalPos = monitorOrigin.AddToOrigin(moved[0].settings.V0.ToWindowsPoint());
            break;
          case GripType.gripV1:
            originalPos = monitorOrigin.AddToOrigin(moved[0].settings.V1.ToWindowsPoint());
            break;
          case GripType.gripV2:
            originalPos = monitorOrigin.AddToOrigin(moved[0].settings.V2.ToWindowsPoint());
            break;
          case GripType.gripV3:
            originalPos = monitorOrigin.AddToOrigin(moved[0].settings.V3.ToWindowsPoint());
            break;
        }
        movedPos = originalPos;
        // Each vertex within tolerance overwrites movedPos, so the last matching vertex in list
        // order is used, not necessarily the nearest one.
        foreach (CSliceGroupData data in sliceGroups)
        {
          if (moved != data && data[0].settings.coordsMode == CoordsMode.cmFreeform)
          {
            Point otherMonitorOrigin = getMonitorOrigin(data.settings.monitor);
            Point otherV0 = otherMonitorOrigin.AddToOrigin(data[0].settings.V0.ToWindowsPoint());
            if (GeometryUtils.GetDistance(otherV0, originalPos) <= tolerance)
            {
              movedPos = otherV0;
            }
            otherV0 = otherMonitorOrigin.AddToOrigin(data[0].settings.V1.ToWindowsPoint());
            if (GeometryUtils.GetDistance(otherV0, originalPos) <= tolerance)
            {
              movedPos = otherV0;
            }
            otherV0 = otherMonitorOrigin.AddToOrigin(data[0].settings.V2.ToWindowsPoint());
            if (GeometryUtils.GetDistance(otherV0, originalPos) <= tolerance)
            {
              movedPos = otherV0;
            }
            otherV0 = otherMonitorOrigin.AddToOrigin(data[0].settings.V3.ToWindowsPoint());
            if (GeometryUtils.GetDistance(otherV0, originalPos) <= tolerance)
            {
              movedPos = otherV0;
            }
          }
        }
        // When nothing was within tolerance, movedPos still equals originalPos and false is
        // returned. Otherwise the snapped absolute position is stored back relative to the moved
        // group's own monitor.
        if (originalPos != movedPos)
        {
          distMoved = new Point(movedPos.X - originalPos.X, movedPos.Y - originalPos.Y);
          switch (gripType)
          {
            case GripType.gripV0:
              moved[0].settings.V0 = monitorOrigin.NormalizeToOrigin(movedPos).ToDrawingPoint();
              break;
            case GripType.gripV1:
              moved[0].settings.V1 = monitorOrigin.NormalizeToOrigin(movedPos).ToDrawingPoint();
              break;
            case GripType.gripV2:
              moved[0].settings.V2 = monitorOrigin.NormalizeToOrigin(movedPos).ToDrawingPoint();
              break;
            case GripType.gripV3:
              moved[0].settings.V3 = monitorOrigin.NormalizeToOrigin(movedPos).ToDrawingPoint();
              break;
          }
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Keeps joined freeform quads together after a drag. For every other unlocked group, any
    /// vertex that exactly equalled one of moved's old vertices (in absolute coordinates) is moved
    /// to the matching new vertex of moved, converted into that group's monitor space. bowTied is
    /// set when an updated quad, or moved itself, forms a bow tie according to
    /// GeometryUtils.IsBowTie. It returns true when any group changed.
    /// </summary>
    public Boolean moveLockSliceGroupVertices(CSliceGroupData moved, GripType gripType, PointCollection oldVertices, Point? monitorOriginOveride, ref Boolean bowTied)
    {
      Boolean updated = false;
      if (gripType == GripType.gripAll)
      {
        // The || short-circuits, so processing stops at the first vertex grip that reports a
        // change.
        return (moveLockSliceGroupVertices(moved, GripType.gripV0, oldVertices, monitorOriginOveride, ref bowTied) ||
               moveLockSliceGroupVertices(moved, GripType.gripV1, oldVertices, monitorOriginOveride, ref bowTied) ||
               moveLockSliceGroupVertices(moved, GripType.gripV2, oldVertices, monitorOriginOveride, ref bowTied) ||
               moveLockSliceGroupVertices(moved, GripType.gripV3, oldVertices, monitorOriginOveride, ref bowTied));
      }
      PointCollection movedVertices = moved[0].settings.getVertices();
      Point monitorOrigin = getMonitorOrigin(moved.settings.monitor);
      foreach (CSliceGroupData slice in sliceGroups)
      {
        if (moved != slice && !slice.settings.cmsLocked)
        {
          PointCollection sliceVertices = slice[0].settings.getVertices();
          Point sliceMonitorOrigin = getMonitorOrigin(slice.settings.monitor);
          Boolean needsUpdate = false;
          for (int i = 0; i < 4; i++)
          {
            for (int j = 0; j < 4; j++)
            {
              // When monitorOriginOveride is given, the old vertices are resolved against it
              // instead of the moved group's current monitor origin; the new vertices always use
              // the current origin.
              if (monitorOriginOveride.HasValue ? monitorOriginOveride.Value.AddToOrigin(oldVertices[i]) == sliceMonitorOrigin.AddToOrigin(sliceVertices[j]) : monitorOrigin.AddToOrigin(oldVertices[i]) == sliceMonitorOrigin.AddToOrigin(sliceVertices[j]))
              {
                sliceVertices[j] = sliceMonitorOrigin.NormalizeToOrigin(monitorOrigin.AddToOrigin(movedVertices[i]));
                needsUpdate = true;
              }
            }
          }
          if (needsUpdate)
          {
            slice[0].settings.V0 = sliceVertices[0].ToDrawingPoint();
            slice[0].settings.V1 = sliceVertices[1].ToDrawingPoint();
            slice[0].settings.V2 = sliceVertices[2].ToDrawingPoint();
            slice[0].settings.V3 = sliceVertices[3].ToDrawingPoint();
            if (GeometryUtils.IsBowTie(sliceVertices[0], sliceVertices[1], sliceVertices[2], sliceVertices[3]))
            {
              bowTied = true;
            }
            updated = true;
          }
        }
        else if (GeometryUtils.IsBowTie(movedVertices[0], movedVertices[1], movedVertices[2], movedVertices[3]))
        {
          bowTied = true;
          return true;
        }
      }
      return updated;
    }
    #endregion

    #region SliceGroup
    /// <summary>
    /// Translates all four vertices of every group in sliceGroup by distMoved, except ignoredData,
    /// which the caller has already moved.
    /// </summary>
    public void moveSliceGroups(CSliceGroupData ignoredData, List<CSliceGroupData> sliceGroup, Point distMoved)
    {
      foreach (CSliceGroupData data in sliceGroup)
      {
        if (data != ignoredData)
        {
          data[0].settings.V0 = data[0].settings.V0.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          data[0].settings.V1 = data[0].settings.V1.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          data[0].settings.V2 = data[0].settings.V2.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
          data[0].settings.V3 = data[0].settings.V3.ToWindowsPoint().AddToOrigin(distMoved).ToDrawingPoint();
        }
      }
    }

    /// <summary>
    /// Depth-first collection of groups joined by shared vertices: any group with a vertex at
    /// exactly the same absolute position as one of srcSlice's vertices is added and searched in
    /// turn. Because a group shares its own vertices, srcSlice is also added if it is not already
    /// in the list. The IndexOf check stops revisits and endless recursion.
    /// </summary>
    public void getConnectedSliceGroups(CSliceGroupData srcSlice, ref List<CSliceGroupData> sliceGroup)
    {
      PointCollection srcVertices = srcSlice[0].settings.getVertices();
      Point srcMonitorOrigin = getMonitorOrigin(srcSlice.settings.monitor);
      foreach (CSliceGroupData slice in sliceGroups)
      {
        PointCollection sliceVertices = slice[0].settings.getVertices();
        Point sliceMonitorOrigin = getMonitorOrigin(slice.settings.monitor);
        for (int i = 0; i < 4; i++)
        {
          for (int j = 0; j < 4; j++)
          {
            if (srcMonitorOrigin.AddToOrigin(srcVertices[i]) == sliceMonitorOrigin.AddToOrigin(sliceVertices[j]) && sliceGroup.IndexOf(slice) == -1)
            {
              sliceGroup.Add(slice);
              getConnectedSliceGroups(slice, ref sliceGroup);
            }
          }
        }
      }
    }

    /// <summary>
    /// Snapshots every group's vertices so a drag can be rolled back with restoreSliceVertices.
    /// </summary>
    public void storeSliceVertices()
    {
      foreach (CSliceGroupData slice in sliceGroups)
      {
        slice[0].storeVertices();
      }
    }

    /// <summary>
    /// Restores the snapshot for every group except the one being dragged, which keeps its current
    /// position.
    /// </summary>
    public void restoreSliceVertices(CSliceGroupData except)
    {
      foreach (CSliceGroupData slice in sliceGroups)
      {
        if (slice != except)
        {
          slice[0].restoreVertices();
        }
      }
    }

    /// <summary>
    /// Names each slice group after its source. When a source has more than one group, the groups
    /// are numbered in list order; e.g. three groups on "Slice 3" become "Slice 3 (1)", "Slice 3
    /// (2)", "Slice 3 (3)", while a lone group is just "Slice 3". Groups are matched by object
    /// reference, so a group whose source is not in sliceSources keeps its old name.
    /// </summary>
    public void makeSliceGroupNames()
    {
      foreach (CSliceSourceData data in sliceSources)
      {
        int count = 0;
        CSliceGroupData p = null;
        foreach (CSliceGroupData sliceGroup in sliceGroups)
        {
          if (data == sliceGroup[0].sliceSource)
          {
            String name = sliceGroup[0].sliceSource.settings.name;
            if (p == null)
            {
              p = sliceGroup;
              sliceGroup.name = name;
            }
            else
            {
              sliceGroup.name = name + " (" + (count + 1 )+ ")";
            }
            count++;
          }
        }
        if (count > 1)
        {
          // The first group is named before it is known whether others exist, so its " (1)" suffix
          // is added only after counting.
          p.name += " (1)";
        }
      }
    }
    #endregion
  }
}
