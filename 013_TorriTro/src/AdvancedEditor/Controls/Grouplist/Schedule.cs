/*
 * Holds scheduled events and reads and writes them as the playlist.sched XML file. Each CEvent has
 * a type, a start date, a time, seven weekday flags and a list of group-to-playlist actions, and
 * it can describe itself as two display strings. CSchedule loads the file and hashes it. Later it
 * rebuilds the XML from the in-memory events, so Modified can compare hashes without writing,
 * while Save writes the file and records the new hash. NewOrEdit runs the event dialog and, when
 * the user accepts, adds a new event or logs the edit.
 */
using Acquire;
using BraraRia.Configuration;
using BraraRia.Playlist;
using BraraRia.Shared;
using TorriTro;
using TorriTro.Dialogues;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Xml;

namespace BraraRia.Classes;

public class CEvent
{
    public string name = "";
    public CConfigs.EventType type;
    public DateTime fromDate = DateTime.Now;
    public DateTime time;
    public List<bool> days = new();
    public List<KeyValuePair<string, string>> actions = new();
    public bool playOnce;
    /// <summary>
    /// A new event starts with all seven day flags off, so a weekly event selects no days until
    /// they are set.
    /// </summary>
    public CEvent()
    {
        name = "Scheduled Event";
        fromDate = DateTime.Now;
        for (int day = 0; day < 7; day++)
        {
            days.Add(false);
        }
    }
    /// <summary>
    /// Missing numeric attributes default to 0 before conversion, and missing day flags default to
    /// false. The days list always ends up with seven entries, day0 to day6.
    /// </summary>
    public CEvent(XmlNode nodeEvent)
    {
        name = XmlHelper.GetValue(nodeEvent, "name", "");
        type = (CConfigs.EventType)XmlHelper.GetValue(nodeEvent, "type", 0);
        fromDate = Utils.UnixToDateTime(XmlHelper.GetValue(nodeEvent, "fromDate", 0));
        time = Utils.UnixToDateTime(XmlHelper.GetValue(nodeEvent, "time", 0));
        playOnce = XmlHelper.GetValue(nodeEvent, "playOnce", false);
        for (int day = 0; day < 7; day++)
            days.Add(XmlHelper.GetValue(nodeEvent, "day" + day.ToString(), false));
        XmlNode nodeActions = nodeEvent.SelectSingleNode("actions");
        if (nodeActions != null)
            foreach (XmlNode nodeAction in nodeActions.SelectNodes("action"))
            {
                // Each action pairs a group name (Key) with a playlist (Value). Pairs are kept in
                // file order, and duplicates are not merged.
                actions.Add(new KeyValuePair<string, string>(
                    XmlHelper.GetValue(nodeAction, "group", ""),
                    XmlHelper.GetValue(nodeAction, "playlist", "")));
            }
    }

    /// <summary>
    /// Returns the playlist of the first action for this group, or "" when the event does not
    /// change that group.
    /// </summary>
    public string getActionPlaylist(string groupName)
    {
        foreach (var kvp in actions)
            if (kvp.Key == groupName)
                return kvp.Value;
        return "";
    }

    /// <summary>
    /// Builds two display strings. Types other than one-time, daily and weekly leave dateAndTime
    /// empty.
    /// </summary>
    public void GetText(ref string dateAndTime, ref string actionsList)
    {
        dateAndTime = "";
        switch (type)
        {
            case CConfigs.EventType.etOneTime:
                dateAndTime = "On " + fromDate.ToString("D") + " at " + time.ToString("hh:mm tt");
                break;
            case CConfigs.EventType.etDaily:
                dateAndTime = "From " + fromDate.ToString("D") + " every day at " + time.ToString("hh:mm tt");
                break;
            case CConfigs.EventType.etWeekly:
                dateAndTime = "From " + fromDate.ToString("D") + " every ";
                var listDays = new List<string>();
                int i = 0;
                foreach (bool day in days)
                {
                    // Flag i maps to CConfigs.Days[i]. For example, flags 1 and 3 set give those
                    // two names joined by StringListToCommaString.
                    if (day) listDays.Add(CConfigs.Days[i]);
                    ++i;
                }
                dateAndTime += Utils.StringListToCommaString(listDays) + " at " + time.ToString("hh:mm tt");
                break;
        }

        if (actions.Count > 0)
        {
            var list = new List<string>();
            foreach (var kvp in actions)
            {
                // Each action reads "group to playlist". For example, one action (Lobby, Morning)
                // gives "Change Lobby to Morning".
                list.Add(kvp.Key + " to " + kvp.Value);
            }
            actionsList = "Change " + Utils.StringListToCommaString(list);
            return;
        }

        actionsList = "No Actions Set";
    }
}
public class CSchedule : List<CEvent>
{
    private readonly string _fileName = "";
    private CGroups _groups;
    private BraraRia.Playlist.CPlaylistGroups _playlistGroups;
    private string _hashString = "";
    private CUser _user;

    public CSchedule(CGroups groups, CUser user, BraraRia.Playlist.CPlaylistGroups playlistGroups, ref string error)
    {
        _groups = groups;
        _playlistGroups = playlistGroups;
        _user = user;
        _fileName = "playlist.sched";
        Load(ref error);
    }

    /// <summary>
    /// Looks in the project XML folder first and then in the folder from findAcquireFolder. If
    /// neither has the file, the schedule stays empty and no error is set.
    /// </summary>
    public void Load(ref string error)
    {
        // find file
        Clear();
        XmlDocument doc = new();
        try
        {
            if (File.Exists(CConfigs.projectXMLDir + _fileName)) doc.Load(CConfigs.projectXMLDir + _fileName);
            else
            {
                string projectDir = ExternalEvents.findAcquireFolder();
                if (File.Exists(projectDir + _fileName))
                {
                    doc.Load(projectDir + _fileName);
                }
            }

            XmlElement nodeRoot = doc.DocumentElement;
            if (nodeRoot != null)
                foreach (XmlNode nodeEvent in nodeRoot.SelectNodes("event"))
                    Add(nodeEvent);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        // Hashed even when nothing was loaded, so Modified compares a rebuilt document against
        // this state.
        _hashString = Crypto.XmlHash(doc);
    }

    /// <summary>
    /// The document is rebuilt from the events each time. With justChecking, it only reports
    /// whether the rebuilt XML hashes differently from the last load or save.
    /// </summary>
    public bool Save(bool justChecking)
    {
        XmlDocument doc = new();
        XmlDeclaration xmlDec = doc.CreateXmlDeclaration("1.0", null, null);
        doc.AppendChild(xmlDec);
        XmlElement xmlEvents = doc.CreateElement("events");
        doc.AppendChild(xmlEvents);
        try
        {
            foreach (CEvent scheduledEvent in this)
            {
                var xmlEvent = doc.CreateElement("event");
                xmlEvents.AppendChild(xmlEvent);
                xmlEvent.SetAttribute("name", scheduledEvent.name);
                xmlEvent.SetAttribute("type", XmlConvert.ToString((int)scheduledEvent.type));
                xmlEvent.SetAttribute("fromDate", XmlConvert.ToString(Utils.DateTimeToUnix(scheduledEvent.fromDate)));
                xmlEvent.SetAttribute("time", XmlConvert.ToString(Utils.DateTimeToUnix(scheduledEvent.time)));
                xmlEvent.SetAttribute("playOnce", XmlConvert.ToString(scheduledEvent.playOnce));
                if (scheduledEvent.days != null)
                {
                    int i = 0;
                    foreach (bool day in scheduledEvent.days)
                    {
                        // Writes one dayN attribute per entry in days, using the same names the
                        // XML constructor reads.
                        xmlEvent.SetAttribute("day" + i.ToString(), XmlConvert.ToString(day));
                        ++i;
                    }
                }
                if (scheduledEvent.actions != null)
                {
                    XmlElement xmlActions = doc.CreateElement("actions");
                    xmlEvent.AppendChild(xmlActions);
                    foreach (var kvp in scheduledEvent.actions)
                    {
                        XmlElement xmlAction = doc.CreateElement("action");
                        xmlActions.AppendChild(xmlAction);
                        xmlAction.SetAttribute("group", kvp.Key);
                        xmlAction.SetAttribute("playlist", kvp.Value);
                    }
                }
            }
            string hashString = Crypto.XmlHash(doc);
            if (justChecking)
                return hashString != _hashString;
            // The file is always written to the project XML folder, even when it was loaded from
            // the fallback folder.
            doc.Save(CConfigs.projectXMLDir + _fileName);
            _hashString = hashString;
            return true;
        }
        catch
        {
            // Errors show a hint and return false. When checking, this means "no change".
            Dialogues.HintBox.Show("An error occurred when saving the schedule.");
        }
        return false;
    }

    /// <summary>
    /// Overload for XML input. Calls with a CEvent resolve to the inherited List Add.
    /// </summary>
    public void Add(XmlNode nodeEvent)
    {
        CEvent scheduledEvent = new(nodeEvent);
        base.Add(scheduledEvent);
    }

    public void Delete(CEvent scheduledEvent)
    {
        Remove(scheduledEvent);
    }

    /// <summary>
    /// A null scheduledEvent means "add". The event object is passed to the dialog. A new event is
    /// added to the list only when the dialog is accepted, so cancelling an add discards it.
    /// </summary>
    public bool NewOrEdit(AdvancedEditorMainWindow mainWindow, CEvent scheduledEvent)
    {
        bool adding = scheduledEvent == null;
        if (adding) scheduledEvent = new CEvent();
        var diag = new DialogueEventAdd(adding ? "Add Scheduled Event" : "Edit Scheduled Event", scheduledEvent, _groups,
            _playlistGroups, _user) {Owner = Application.Current.MainWindow};
        if ((bool)diag.ShowDialog())
        {
            if (adding)
            {
                Add(scheduledEvent);
                mainWindow.Log(Logger.LOG_GENERIC_INFO,
                    mainWindow.user.name + " has created a new scheduled event '" + scheduledEvent.name + "'");
            }
            else
                mainWindow.Log(Logger.LOG_GENERIC_INFO,
                    mainWindow.user.name + " has edited scheduled event '" + scheduledEvent.name + "'");
            return true;
        }

        return false;
    }

    public bool Modified()
    {
        return Save(true);
    }
}
