/*
 * Holds group-level playback settings: default and filler playlist names, an overlay controls
 * flag, day/night brightness and volume, a seven-slot dark schedule, and network targets with
 * their messages. The constructor reads attributes and child elements from XML, keeping defaults
 * for anything missing. write emits the same attribute and element names so that a written node
 * can be read back. When isPlayerFile is set, write may blank the default playlist and omits
 * target messages.
 */
namespace BraraRia.Playlist
{
    using System.Xml;
    using System.Collections.Generic;
    
    #pragma warning disable CS8618, CS8629, CS8622, CA2211

    public class CPlaylistGroupSettings
    {
		// Members
		public string defaultPlaylist = "";
		public string fillerPlaylist = "";
		public bool cmsShowOverlayControls;

		// Brightness
		public GroupBrightnessSettings brightness = new GroupBrightnessSettings();

		// Dark
		public GroupDarkSettings[] dark = new GroupDarkSettings[7];

		// Volume
		public GroupVolumeSettings volume = new GroupVolumeSettings();

		// Network targets
		public List<GroupNetworkTargetSettings> networkTargetSettings = new List<GroupNetworkTargetSettings>();

		// Constructor
		public CPlaylistGroupSettings(XmlNode node)
        {
            // Every slot is filled before any XML is read, so dark[day] is never null even with a
            // null node or a missing day element; write depends on this when it loops all seven
            // slots.
            for (int day = 0; day < 7; day++)
            {
                dark[day] = new GroupDarkSettings();
            }

			// A null node leaves every field at its initializer value.
			if (node != null)
			{
				defaultPlaylist = Acquire.XmlHelper.GetValue(node, "defaultPlaylist", "");
				fillerPlaylist = Acquire.XmlHelper.GetValue(node, "fillerPlaylist", "");
				// The attribute is named cms_showoverlaycontrols, unlike the field; write uses the
				// same spelling.
				cmsShowOverlayControls = Acquire.XmlHelper.GetValue(node, "cms_showoverlaycontrols", false);

				// Brightness
				XmlElement brightnessNode = node["brightness"];
				// When the element is absent, the settings object keeps its own initial values.
				// The fallbacks below apply only when the element exists but an attribute is
				// missing.
				if (brightnessNode != null)
				{
					brightness.dayPartition.dayStart = Acquire.XmlHelper.GetValue(brightnessNode, "dayStart", "07:00");
					brightness.dayPartition.dayEnd = Acquire.XmlHelper.GetValue(brightnessNode, "dayEnd", "17:00");
					brightness.dayPartition.autoSunriseSunset = Acquire.XmlHelper.GetValue(brightnessNode, "autoSunriseSunset", true);
					brightness.dayPartition.autoSunriseOffset = Acquire.XmlHelper.GetValue(brightnessNode, "autoSunriseOffset", 0);
					brightness.dayPartition.autoSunsetOffset = Acquire.XmlHelper.GetValue(brightnessNode, "autoSunsetOffset", 0);
					brightness.dayBrightness = Acquire.XmlHelper.GetValue(brightnessNode, "dayBrightness", 100);
					brightness.nightBrightness = Acquire.XmlHelper.GetValue(brightnessNode, "nightBrightness", 100);
				}

				// Dark
				XmlElement darkNode = node["dark"];
				if (darkNode != null)
				{
                    for (int day = 0; day < 7; day++)
                    {
						// Elements are named day_0 to day_6 by array index. A missing day keeps
						// its freshly constructed settings.
						XmlElement dayNode = darkNode["day_" + day];
						if (dayNode != null)
						{
							dark[day].dayPartition.dayStart = Acquire.XmlHelper.GetValue(dayNode, "dayStart", "07:00");
							dark[day].dayPartition.dayEnd = Acquire.XmlHelper.GetValue(dayNode, "dayEnd", "17:00");
							dark[day].dayPartition.autoSunriseSunset = Acquire.XmlHelper.GetValue(dayNode, "autoSunriseSunset", true);
							dark[day].dayPartition.autoSunriseOffset = Acquire.XmlHelper.GetValue(dayNode, "autoSunriseOffset", 0);
							dark[day].dayPartition.autoSunsetOffset = Acquire.XmlHelper.GetValue(dayNode, "autoSunsetOffset", 0);
							// Both flags default to false, so a day element without them is not
							// dark in either part.
							dark[day].dayDark = Acquire.XmlHelper.GetValue(dayNode, "dayDark", false);
							dark[day].nightDark = Acquire.XmlHelper.GetValue(dayNode, "nightDark", false);
						}
					}
				}
				
				// Volume
				XmlElement volumeNode = node["volume"];
				if (volumeNode != null)
				{
					volume.dayPartition.dayStart = Acquire.XmlHelper.GetValue(volumeNode, "dayStart", "07:00");
					volume.dayPartition.dayEnd = Acquire.XmlHelper.GetValue(volumeNode, "dayEnd", "17:00");
					volume.dayPartition.autoSunriseSunset = Acquire.XmlHelper.GetValue(volumeNode, "autoSunriseSunset", true);
					volume.dayPartition.autoSunriseOffset = Acquire.XmlHelper.GetValue(volumeNode, "autoSunriseOffset", 0);
					volume.dayPartition.autoSunsetOffset = Acquire.XmlHelper.GetValue(volumeNode, "autoSunsetOffset", 0);
					volume.dayVolume = Acquire.XmlHelper.GetValue(volumeNode, "dayVolume", 100);
					volume.nightVolume = Acquire.XmlHelper.GetValue(volumeNode, "nightVolume", 100);
				}

				// Network targets
				XmlElement networkTargetsNode = node["networkTargets"];
				if (networkTargetsNode != null)
				{
					// Only direct children named target are read.
					XmlNodeList targetNodes = networkTargetsNode.SelectNodes("target");
					foreach (XmlNode targetNode in targetNodes)
					{
						GroupNetworkTargetSettings networkTargetSetting = new GroupNetworkTargetSettings();
						// A target without a name becomes "New Target", and a missing port becomes
						// 0.
						networkTargetSetting.name = Acquire.XmlHelper.GetValue(targetNode, "name", "New Target");
						networkTargetSetting.IPAddress = Acquire.XmlHelper.GetValue(targetNode, "IPAddress", "");
						networkTargetSetting.port = Acquire.XmlHelper.GetValue(targetNode, "port", 0);
						networkTargetSetting.udp = Acquire.XmlHelper.GetValue(targetNode, "udp", false);

						// Messages
						XmlElement messagesNode = targetNode["messages"];
						if (messagesNode != null)
						{
							XmlNodeList messageNodes = messagesNode.SelectNodes("message");
							foreach(XmlNode messageNode in messageNodes)
							{
								GroupNetworkTargetMessage networkTargetMessage = new GroupNetworkTargetMessage();
								networkTargetMessage.name = Acquire.XmlHelper.GetValue(messageNode, "name", "");
								networkTargetMessage.message = Acquire.XmlHelper.GetValue(messageNode, "message", "");

								networkTargetSetting.messages.Add(networkTargetMessage);
							}
						}

						// Targets are kept in document order, which write preserves.
						networkTargetSettings.Add(networkTargetSetting);
					}
				}
			}
		}

		// Functions
		public void write(XmlElement node, bool isPlayerFile)
        {
            // With a null node nothing is written.
            if (node != null)
            {
				// Example: for a player file with switchToDefaultPlaylistOnDeploy false, the
				// attribute is written empty; otherwise the stored name is written.
				node.SetAttribute("defaultPlaylist", isPlayerFile && !BraraRia.Configuration.CConfigs.switchToDefaultPlaylistOnDeploy ? "" : defaultPlaylist);
				node.SetAttribute("fillerPlaylist", fillerPlaylist);
				// XmlConvert writes lowercase true/false and invariant-culture numbers.
				node.SetAttribute("cms_showoverlaycontrols", XmlConvert.ToString(cmsShowOverlayControls));

				// Brightness
				XmlElement brightnessNode = node.OwnerDocument.CreateElement("brightness");
				// Child elements are appended, never replaced, so each call adds a new set; the
				// node is expected to be fresh.
				node.AppendChild(brightnessNode);
				brightnessNode.SetAttribute("dayStart", brightness.dayPartition.dayStart);
				brightnessNode.SetAttribute("dayEnd", brightness.dayPartition.dayEnd);
				brightnessNode.SetAttribute("autoSunriseSunset", XmlConvert.ToString(brightness.dayPartition.autoSunriseSunset));
				brightnessNode.SetAttribute("autoSunriseOffset", XmlConvert.ToString(brightness.dayPartition.autoSunriseOffset));
				brightnessNode.SetAttribute("autoSunsetOffset", XmlConvert.ToString(brightness.dayPartition.autoSunsetOffset));
				brightnessNode.SetAttribute("dayBrightness", XmlConvert.ToString(brightness.dayBrightness));
				brightnessNode.SetAttribute("nightBrightness", XmlConvert.ToString(brightness.nightBrightness));

				// Dark
				XmlElement darkNode = node.OwnerDocument.CreateElement("dark");
				node.AppendChild(darkNode);
				// All seven day elements are written, whether or not they were present when read.
				for (int day = 0; day < 7; day++)
				{
					XmlElement dayNode = darkNode.OwnerDocument.CreateElement("day_" + day);
					darkNode.AppendChild(dayNode);
					dayNode.SetAttribute("dayStart", dark[day].dayPartition.dayStart);
					dayNode.SetAttribute("dayEnd", dark[day].dayPartition.dayEnd);
					dayNode.SetAttribute("autoSunriseSunset", XmlConvert.ToString(dark[day].dayPartition.autoSunriseSunset));
					dayNode.SetAttribute("autoSunriseOffset", XmlConvert.ToString(dark[day].dayPartition.autoSunriseOffset));
					dayNode.SetAttribute("autoSunsetOffset", XmlConvert.ToString(dark[day].dayPartition.autoSunsetOffset));
					dayNode.SetAttribute("dayDark", XmlConvert.ToString(dark[day].dayDark));
					dayNode.SetAttribute("nightDark", XmlConvert.ToString(dark[day].nightDark));
				}
				
				// Volume
				XmlElement volumeNode = node.OwnerDocument.CreateElement("volume");
				node.AppendChild(volumeNode);
				volumeNode.SetAttribute("dayStart", volume.dayPartition.dayStart);
				volumeNode.SetAttribute("dayEnd", volume.dayPartition.dayEnd);
				volumeNode.SetAttribute("autoSunriseSunset", XmlConvert.ToString(volume.dayPartition.autoSunriseSunset));
				volumeNode.SetAttribute("autoSunriseOffset", XmlConvert.ToString(volume.dayPartition.autoSunriseOffset));
				volumeNode.SetAttribute("autoSunsetOffset", XmlConvert.ToString(volume.dayPartition.autoSunsetOffset));
				volumeNode.SetAttribute("dayVolume", XmlConvert.ToString(volume.dayVolume));
				volumeNode.SetAttribute("nightVolume", XmlConvert.ToString(volume.nightVolume));

				// Network targets
				XmlElement networkTargetsNode = node.OwnerDocument.CreateElement("networkTargets");
				node.AppendChild(networkTargetsNode);
				foreach (GroupNetworkTargetSettings networkTarget in networkTargetSettings)
				{
					XmlElement targetNode = node.OwnerDocument.CreateElement("target");
					networkTargetsNode.AppendChild(targetNode);
					targetNode.SetAttribute("name", networkTarget.name);
					targetNode.SetAttribute("IPAddress", networkTarget.IPAddress);
					targetNode.SetAttribute("port", XmlConvert.ToString(networkTarget.port));
					targetNode.SetAttribute("udp", XmlConvert.ToString(networkTarget.udp));

					// Messages
					if (!isPlayerFile)
					{
						XmlElement messagesNode = node.OwnerDocument.CreateElement("messages");
						targetNode.AppendChild(messagesNode);
						foreach (GroupNetworkTargetMessage networkTargetMessage in networkTarget.messages)
						{
							XmlElement messageNode = node.OwnerDocument.CreateElement("message");
							messagesNode.AppendChild(messageNode);
							messageNode.SetAttribute("name", networkTargetMessage.name);
							messageNode.SetAttribute("message", networkTargetMessage.message);
						}
					}
				}
            }
        }

	}
}
