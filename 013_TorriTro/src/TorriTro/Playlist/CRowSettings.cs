/*
 * Holds the settings of one playlist row and moves them to and from XML. The constructor that
 * takes a node reads them, and write puts them back as attributes on a given element plus
 * networkMessages and schedules child elements. clear resets them, and copy takes them over from
 * another instance. The includeOverlays flag, fixed at construction, decides whether overlay mode
 * and id are read and written. Transition config file names are relative to
 * CConfigs.projectTransitionsDir, and the transition widget name is derived from that file when
 * reading.
 */
using Acquire;
using BraraRia.Classes;
using BraraRia.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace BraraRia.Playlist
{
    public class CRowSettings
    {
        public string name = "";
        public string subPlaylistName;
        public int duration;
        public long start;
        public long end;
        public COverlay.OverlayMode overlayMode;
        /// <summary>
        /// Set only by the constructors; clear and copy leave it as it is.
        /// </summary>
        private bool includeOverlays;
        public string transitionConfigFile = "";
        public bool transitionFilesRequired;
        /// <summary>
        /// Filled by Utils.TransitionRequiresOutputFiles through a ref argument when a transition
        /// is read.
        /// </summary>
        public ushort transitionFileTypes;
        public string overlayId = "";

        public List<CRowNetworkMessage> networkMessages = new List<CRowNetworkMessage>();
        public List<CRowSchedule> schedules = new List<CRowSchedule>();
        public string transitionWidget = "";

        public CRowSettings(bool includeOverlays)
        {
            this.includeOverlays = includeOverlays;
        }

        /// <summary>
        /// A null node leaves every field at its default. Missing values fall back to the defaults
        /// passed to XmlHelper.GetValue, such as 0 for duration, start and end.
        /// </summary>
        public CRowSettings(bool includeOverlays, XmlNode node)
        {
            this.includeOverlays = includeOverlays;
            if (node != null)
            {
                name = XmlHelper.GetValue(node, "name", name);
                subPlaylistName = XmlHelper.GetValue(node, "playlist", "");

                duration = XmlHelper.GetValue(node, "duration", 0);
                start = XmlHelper.GetValue(node, "start", 0);
                end = XmlHelper.GetValue(node, "end", 0);

                transitionConfigFile = XmlHelper.GetValue(node, "transition", "");
                // When a transition file is named, the widget name comes from that file's config
                // and the required output file types are worked out from the widget. With no file,
                // the widget is blank and transitionFilesRequired and transitionFileTypes keep
                // their defaults.
                if (!string.IsNullOrEmpty(transitionConfigFile))
                {
                    transitionWidget = Utils.widgetFromConfig(CConfigs.projectTransitionsDir + transitionConfigFile, false);
                    transitionFilesRequired = Utils.TransitionRequiresOutputFiles(transitionWidget, ref transitionFileTypes);
                }
                else
                {
                    transitionWidget = "";
                }

                if (includeOverlays)
                {
                    // Only the five listed strings change overlayMode; a missing or other value
                    // leaves it at the field's default value.
                    string overlaymode = XmlHelper.GetValue(node, "overlaymode", "");
                    if (overlaymode == "CURRENT")
                    {
                        overlayMode = COverlay.OverlayMode.omCurrent;
                    }
                    if (overlaymode == "NONE")
                    {
                        overlayMode = COverlay.OverlayMode.omNone;
                    }
                    if (overlaymode == "SINGLE")
                    {
                        overlayMode = COverlay.OverlayMode.omSingle;
                    }
                    if (overlaymode == "REPLACE")
                    {
                        overlayMode = COverlay.OverlayMode.omReplace;
                    }
                    if (overlaymode == "DEFAULT")
                    {
                        overlayMode = COverlay.OverlayMode.omDefault;
                    }
                    overlayId = XmlHelper.GetValue(node, "overlayid", "");
                }

                XmlElement nodeNetworkMessages = node["networkMessages"];
                if (nodeNetworkMessages != null)
                {
                    // Each message child becomes an entry with its target name and message, both
                    // empty when absent.
                    foreach (XmlNode nodeNetworkMessage in nodeNetworkMessages.SelectNodes("message"))
                    {
                        CRowNetworkMessage networkMessage = new CRowNetworkMessage();
                        networkMessage.targetName = XmlHelper.GetValue(nodeNetworkMessage, "targetName", "");
                        networkMessage.message = XmlHelper.GetValue(nodeNetworkMessage, "message", "");
                        networkMessages.Add(networkMessage);
                    }
                }

                XmlElement nodeSchedules = node["schedules"];
                if (nodeSchedules != null)
                {
                    foreach (XmlNode nodeSchedule in nodeSchedules.SelectNodes("schedule"))
                    {
                        CRowSchedule schedule = new CRowSchedule();
                        // An absent schedule attribute means the whole day (00:00 to 23:59), and a
                        // missing day index from 0 to 6 defaults to true.
                        schedule.startTime = XmlHelper.GetValue(nodeSchedule, "startTime", "00:00");
                        schedule.endTime = XmlHelper.GetValue(nodeSchedule, "endTime", "23:59");
                        for (int day = 0; day < 7; day++)
                        {
                            schedule.days[day] = XmlHelper.GetValue(nodeSchedule, "day" + day.ToString(), true);
                        }
                        schedules.Add(schedule);
                    }
                }
            }
        }

        public string displayName()
        {
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
            return "Unnamed";
        }

        /// <summary>
        /// Writes the scalar fields as attributes on settingsNode and appends new networkMessages
        /// and schedules children through settingsNode's owner document. Unless justChecking is
        /// set, the transition widget file (name plus Utils.widgetExt) and the config file are
        /// added to requiredTransitions, where a repeated name is kept once. isPlayerFile switches
        /// message output from stored values to message text resolved through group.
        /// </summary>
        public void write(XmlElement settingsNode, ref HashSet<string> requiredTransitions, bool justChecking, bool isPlayerFile, CPlaylistGroup group)
        {
            settingsNode.SetAttribute("name", name);
            settingsNode.SetAttribute("playlist", subPlaylistName);
            settingsNode.SetAttribute("duration", XmlConvert.ToString(duration));
            settingsNode.SetAttribute("start", XmlConvert.ToString(start));
            settingsNode.SetAttribute("end", XmlConvert.ToString(end));
            settingsNode.SetAttribute("transition", transitionConfigFile);

            if (includeOverlays)
            {
                // omCurrent, and any value not listed below, is written as CURRENT, the string the
                // reader maps back to omCurrent.
                string overlaymode = "CURRENT";
                if (overlayMode == COverlay.OverlayMode.omNone) { overlaymode = "NONE"; }
                if (overlayMode == COverlay.OverlayMode.omSingle) { overlaymode = "SINGLE"; }
                if (overlayMode == COverlay.OverlayMode.omReplace) { overlaymode = "REPLACE"; }
                if (overlayMode == COverlay.OverlayMode.omDefault) { overlaymode = "DEFAULT"; }
                settingsNode.SetAttribute("overlaymode", overlaymode);
                settingsNode.SetAttribute("overlayid", overlayId);
            }


            if (!string.IsNullOrEmpty(transitionWidget) && !justChecking)
            {
                requiredTransitions.Add(transitionWidget + Utils.widgetExt);
            }

            if (!string.IsNullOrEmpty(transitionConfigFile) && !justChecking)
            {
                requiredTransitions.Add(transitionConfigFile);
            }

            XmlElement networkMessagesNode = settingsNode.OwnerDocument.CreateElement("networkMessages");
            settingsNode.AppendChild(networkMessagesNode);
            foreach (CRowNetworkMessage networkMessage in networkMessages)
            {
                XmlElement networkMessageNode = settingsNode.OwnerDocument.CreateElement("message");
                networkMessagesNode.AppendChild(networkMessageNode);
                networkMessageNode.SetAttribute("targetName", networkMessage.targetName);

                // For player files the stored message is looked up by name among the messages of
                // the matching network target in group. A found message writes its percent-decoded
                // text. An unknown message name writes the row's own value, percent-decoded. An
                // unknown target writes no message attribute at all.
                if (isPlayerFile)
                {
                    GroupNetworkTargetSettings networkTargetSettings = group.settings.networkTargetSettings.Find((q) => q.name == networkMessage.targetName);
                    if (networkTargetSettings != null)
                    {
                        GroupNetworkTargetMessage message = networkTargetSettings.messages.Find(q => q.name == networkMessage.message);
                        if (message != null)
                        {
                            networkMessageNode.SetAttribute("message", Utils.percentDecode(message.message));
                        }
                        else
                        {
                            networkMessageNode.SetAttribute("message", Utils.percentDecode(networkMessage.message));
                        }
                    }
                }
                else
                {
                    // Editor files keep the stored value unchanged, so it reads back exactly as
                    // stored.
                    networkMessageNode.SetAttribute("message", networkMessage.message);
                }
            }


            XmlElement schedulesNode = settingsNode.OwnerDocument.CreateElement("schedules");
            settingsNode.AppendChild(schedulesNode);
            foreach (CRowSchedule schedule in schedules)
            {
                XmlElement scheduleNode = settingsNode.OwnerDocument.CreateElement("schedule");
                schedulesNode.AppendChild(scheduleNode);
                scheduleNode.SetAttribute("startTime", schedule.startTime);
                scheduleNode.SetAttribute("endTime", schedule.endTime);
                // Booleans go through XmlConvert, giving "true" or "false" for day0 to day6.
                for (int day = 0; day < 7; day++)
                {
                    scheduleNode.SetAttribute("day" + day.ToString(), XmlConvert.ToString(schedule.days[day]));
                }
            }
        }

        /// <summary>
        /// Resets every serialized field and sets overlayMode to omCurrent, which write turns into
        /// CURRENT.
        /// </summary>
        public void clear()
        {
            name = "";
            subPlaylistName = "";
            duration = 0;
            start = 0;
            end = 0;
            transitionWidget = "";
            overlayMode = COverlay.OverlayMode.omCurrent;
            overlayId = "";
            transitionConfigFile = "";
            transitionFilesRequired = false;
            transitionFileTypes = 0;
            networkMessages.Clear();
            schedules.Clear();
        }

        /// <summary>
        /// Takes over all fields of rowSettings. transitionWidget is copied first, so the check
        /// below looks at the source's widget. If existing configs may be shared, or there is no
        /// widget, the config file name is reused. Otherwise the config file is duplicated under a
        /// new name so the two rows no longer share it. The list fields stay this instance's own
        /// lists and are refilled with entries built from the source's entries.
        /// </summary>
        public void copy(CRowSettings rowSettings, bool useExistingTransitionConfigs)
        {
            name = rowSettings.name;
            subPlaylistName = rowSettings.subPlaylistName;
            duration = rowSettings.duration;
            start = rowSettings.start;
            end = rowSettings.end;
            transitionWidget = rowSettings.transitionWidget;
            overlayMode = rowSettings.overlayMode;
            overlayId = rowSettings.overlayId;
            
            if (useExistingTransitionConfigs || string.IsNullOrEmpty(transitionWidget))
            {
                transitionConfigFile = rowSettings.transitionConfigFile;
            }
            else
            {
                CopyTransitionConfigFile(rowSettings.transitionConfigFile);
            }

            transitionFilesRequired = rowSettings.transitionFilesRequired;
            transitionFileTypes = rowSettings.transitionFileTypes;
            networkMessages.Clear();
            foreach (CRowNetworkMessage networkMessage in rowSettings.networkMessages)
            {
                CRowNetworkMessage newNetworkMessage = new CRowNetworkMessage(networkMessage);
                networkMessages.Add(newNetworkMessage);
            }
            schedules.Clear();
            foreach (CRowSchedule schedule in rowSettings.schedules)
            {
                CRowSchedule newSchedule = new CRowSchedule(schedule);
                schedules.Add(newSchedule);
            }
        }

        /// <summary>
        /// Copies the file to "&lt;widget&gt;_&lt;new UID&gt;&lt;config extension&gt;" in the
        /// transitions folder and points transitionConfigFile at it. If the source file does not
        /// exist, nothing is copied and transitionConfigFile keeps its previous value.
        /// </summary>
        public void CopyTransitionConfigFile(string fromTransitionConfigFile)
        {
            if (File.Exists(CConfigs.projectTransitionsDir + fromTransitionConfigFile))
            {
                transitionConfigFile = transitionWidget + "_" + Utils.MakeUID() + Utils.widgetConfigExt;
                File.Copy(CConfigs.projectTransitionsDir + fromTransitionConfigFile, CConfigs.projectTransitionsDir + transitionConfigFile);
            }
        }
    }
}
