/*
 * Holds a player's outputs within one row, together with that player's own row settings. The XML
 * constructor keeps only outputs that the linked group player still defines. The group
 * constructors create one output per group output, either sharing one filename or picking a test
 * card file for each output. checkOutputMediaDuration reports whether every output that has a file
 * would run for a given duration.
 */
namespace BraraRia.Playlist
{
	using System.Xml;
    using System.Collections.Generic;
	using System.IO;
	using Acquire;
	using BraraRia.Configuration;
	using BraraRia.Classes;
	using BraraRia.Shared;

	/// <summary>
	/// Output order matters, because CRow.CopyPlayerDataFrom pairs outputs by index.
	/// </summary>
	public class CPlayer : List<COutput>
    {
        public CRow parent;
        public string id = "";
		public CRowSettings rowSettings = new CRowSettings(true);
		public bool expanded;

		// Constructors
		public CPlayer(CRow _parent, XmlNode node)
        {
			parent = _parent;
			if (node != null)
			{
				// Find linked player for output filtering.
				id = XmlHelper.GetValue(node, "id", "");
				// If the group is not found, linkedPlayer stays null and every output from the XML
				// is dropped.
				CGroup linkedGroup = parent.parent.parent.parent.m_groups.FindGroup(parent.parent.parent.Name);
				CGroupPlayer linkedPlayer = linkedGroup != null ? linkedGroup.findPlayer(id) : null;

				// Outputs
				foreach (XmlNode outputNode in node.SelectNodes("output"))
				{
					COutput output = new COutput(this, outputNode);
					// Ensure that the linked player has the output before adding it.
					if (linkedPlayer != null && linkedPlayer.findOutput(output.name) != null)
					{
						Add(output);
					}
				}

				// Settings
				XmlElement settingsNode = node["settings"];
				rowSettings = new CRowSettings(true, settingsNode);
			}
		}
        public CPlayer(CRow _parent, CGroupPlayer player, string filename)
        {
            parent = _parent;
            if (player != null)
            {
				id = player.id;
				rowSettings = new CRowSettings(true);
				foreach (CGroupOutput output in player)
				{
					// Every output gets the same file, empty transitions and transition types 0.
					COutput playerOutput = new COutput(this, output, filename, "", "", 0);
					Add(playerOutput);
				}
			}
		}
        public CPlayer(CRow _parent, CGroupPlayer player, CShared.TestCardType testCardType)
        {
            parent = _parent;
            if (player != null)
            {
                id = player.id;
                rowSettings = new CRowSettings(true);
				// Test card rows use a fixed duration of 20.
				rowSettings.duration = 20;
				foreach (CGroupOutput output in player)
				{
					// File
					string filename = "";
					if (testCardType == CShared.TestCardType.tctTestCard)
					{
						filename = CShared.testCardsFolder + output.testCardFile;
					}
					else if (testCardType == CShared.TestCardType.tctColourSwatch)
					{
						filename = CShared.testCardsFolder + output.swatchFile;
					}
					else if (testCardType == CShared.TestCardType.tctVideo)
					{
						filename = CShared.testCardsFolder + CShared.TestVideoFileName;
					}
					COutput playerOutput = new COutput(this, output, filename, "", "", 0);
					Add(playerOutput);
				}
			}
		}

		// Functions
		public bool checkOutputMediaDuration(long duration)
		{
			foreach (COutput output in this)
			{
				if (!string.IsNullOrEmpty(output.filename))
				{
					// Pictures and widgets are compared using the playlist's defaultRowDuration
					// instead of their own duration. Example: with duration 10, a 10 video passes,
					// but a picture with default 8 returns false.
					long testDuration = (BraraRia.Utils.IsPicture(output.filename) || BraraRia.Utils.IsWidget(output.filename)) ? parent.parent.defaultRowDuration : output.duration;
					// A test duration of 0 (unknown) never fails the check.
					if (testDuration > 0 && testDuration != duration)
					{
						return false;
					}
				}
			}
			// Also reached when the player has no outputs or all filenames are empty.
			return true;
		}
    }
}
