/*
 * Holds one playlist row: a list of players, each with its outputs, plus row-level settings and a
 * cached duration with its display string. A row is built from XML, from a group with an optional
 * file, or as a test-card row. The XML and group constructors end by calling calculateDuration, so
 * the cached fields are filled at creation. Most methods take a playerId: null or empty means the
 * whole row (row settings and every player), and a value narrows the work to that one player.
 * calculateDuration reaches through parent.parent.parent to the group registry and may read a sub
 * playlist's row durations.
 */
namespace BraraRia.Playlist
{
    using System;
    using System.Xml;
    using System.Collections.Generic;
    using System.IO;
    using BraraRia.Configuration;
	using BraraRia.Classes;
	using BraraRia.Shared;
	using Acquire;

	/// <summary>
	/// The row is itself the list of players, kept in the order they were added; most lookups are
	/// linear searches by player id.
	/// </summary>
	public class CRow : List<CPlayer>
    {
        /// <summary>
        /// Owning playlist; parent.parent supplies the group name and FindPlaylist, and
        /// parent.parent.parent holds m_groups, so constructors and calculateDuration need this
        /// chain in place.
        /// </summary>
        public CPlaylist parent;
		public CRowSettings rowSettings;
		public long calculatedSyncDuration = 0;
		/// <summary>
		/// Result of calculateDuration, in the same units as rowSettings.duration and
		/// output.duration; it is 0 with dpUnknown precision when a sub playlist cannot be
		/// resolved.
		/// </summary>
		public long calculatedDuration = 0;
		public CConfigs.DurationPrecision calculatedDurationPrecision = CConfigs.DurationPrecision.dpAccurate;
		public string calculatedDurationString = "";
		/// <summary>
		/// Copied across by CopyPlayerDataFrom; when this row sits in a sub playlist, only rows
		/// with this flag set add to the parent row's duration.
		/// </summary>
		public bool utilized = true;

		// Constructors
		public CRow(CPlaylist _parent, XmlNode node)
        {
            parent = _parent;
            if (node != null)
            {
                // The indexer returns null when there is no settings element, and that null is
                // passed to CRowSettings unchanged.
                XmlElement settingsNode = node["settings"];
                rowSettings = new CRowSettings(false, settingsNode);
				foreach (XmlNode playerNode in node.SelectNodes("player"))
				{
					CPlayer playerRow = new CPlayer(this, playerNode);
					Add(playerRow);
				}

				// Verify that we have row data for each unlinked player.
				CGroup group = _parent.parent.parent.m_groups.FindGroup(_parent.parent.Name);
				// Any group player missing from the XML gets a player with no file, so the row has
				// an entry for every current group player; players in the XML but not in the group
				// are kept as they are.
				if (group != null)
				{
					foreach (CGroupPlayer groupPlayer in group)
					{
						if (GetPlayer(groupPlayer.id) == null)
						{
							CPlayer player = new CPlayer(this, groupPlayer, "");
							Add(player);
						}
					}
				}
			}
			// An empty id makes the duration come from the row settings and the group's sync
			// player; parent must already be assigned because the lookup walks the parent chain.
			calculateDuration("");
		}
		public CRow(CPlaylist _parent, CGroup group, string filename, string playerID)
		{
			parent = _parent;
			rowSettings = new CRowSettings(false);
			if (group != null)
			{
				foreach (CGroupPlayer player in group)
				{
					// With no playerID every player gets the file; otherwise only the matching
					// player gets it and the rest get an empty name.
					CPlayer rowPlayer = new CPlayer(this, player, string.IsNullOrEmpty(playerID) || playerID == player.id ? filename : "");
					Add(rowPlayer);
				}
			}
			calculateDuration("");
		}
		public CRow(CPlaylist _parent, CShared.TestCardType testCardType, string name = "")
        {
			// The test-card row gets a fixed duration of 20 and does not call calculateDuration,
			// so the calculated fields keep their defaults until something calls it.
			parent = _parent;
            rowSettings = new CRowSettings(false);
			rowSettings.duration = 20;
			rowSettings.name = name;
			CGroup group = _parent.parent.parent.m_groups.FindGroup(_parent.parent.Name);
			foreach (CGroupPlayer player in group)
			{
				CPlayer rowPlayer = new CPlayer(this, player, testCardType);
				// The name also goes into each player's own settings, so per-player lookups
				// through getSettings(id) see it.
				rowPlayer.rowSettings.name = name;
				Add(rowPlayer);
			}
		}

		// Functions
		public COutput GetOutput(string playerId, string outputName)
		{
			// Returns the first output that matches both the player id and the output name, or
			// null when either is not found; CopyTransitionFiles relies on this to pair outputs by
			// name.
			foreach (CPlayer player in this)
			{
				if (playerId == player.id)
				{
					foreach (COutput output in player)
					{
						if (outputName == output.name)
						{
							return output;
						}
					}
				}
			}
			return null;
		}

		public void CopyPlayerDataFrom(CRow row, string playerId, bool useExistingTransitionConfigs)
		{
			// Uses row and useExistingTransitionConfigs from the enclosing method, and does
			// nothing when either row lacks the player.
			void copyPlayer(string playerId)
			{
				// Find the target player and the source player rowdata.
				CPlayer targetPlayer = GetPlayer(playerId);
				if (targetPlayer != null)
				{
					CPlayer sourcePlayer = row.GetPlayer(playerId);
					if (sourcePlayer != null)
					{
						targetPlayer.rowSettings.copy(sourcePlayer.rowSettings, useExistingTransitionConfigs);
						// Copy or make empty all the outputs for this player.
						for (int outputIndex = 0; outputIndex < targetPlayer.Count; outputIndex++)
						{
							// Outputs are paired by position, not name, and target outputs past
							// the source's count are left unchanged; with 3 target outputs and 2
							// source outputs, only indices 0 and 1 are copied.
							if (outputIndex < sourcePlayer.Count)
							{
								targetPlayer[outputIndex].copyDataFrom(sourcePlayer[outputIndex]);
							}
						}
					}
				}
			}

			// Loop all players if no ID is specified.
			if (Count > 0 && row.Count > 0)
			{
				// Make sure we synchronise utilized flags.
				utilized = row.utilized;

				// Only copy general settings if no playerId was specified.
				if (string.IsNullOrEmpty(playerId))
				{
					// The row-level settings are copied only for a whole-row copy. If either row
					// has no players, the method does nothing at all, not even the utilized flag.
					rowSettings.copy(row.rowSettings, useExistingTransitionConfigs);
				}
				
				// Copy all or one specific player.
                if (!string.IsNullOrEmpty(playerId))
                {
					copyPlayer(playerId);
                }
                else
                {
                    for (int playerIndex = 0; playerIndex < Count; playerIndex++)
                    {
						// The loop walks this row's players, so players that exist only in the
						// source row are ignored.
						copyPlayer(this[playerIndex].id);
					}
				}
			}
		}

		/// <summary>
		/// An empty id clears the row settings and every player's outputs and settings; a given id
		/// clears only that player, and an unknown id clears nothing.
		/// </summary>
		public void ClearPlayerData(string playerId)
		{
			// Clear row settings.
			if (string.IsNullOrEmpty(playerId))
			{
				rowSettings.clear();
			}

			// Clear media from the playlist.
			foreach (CPlayer player in this)
			{
				if (string.IsNullOrEmpty(playerId) || player.id == playerId)
				{
					// Clear output data.
					foreach (COutput output in player)
					{
						output.clear();
					}

					// Clear row settings.
					player.rowSettings.clear();
				}
			}
		}

		/// <summary>
		/// Returns null when no player has the id; the XML constructor uses this to find group
		/// players missing from the row.
		/// </summary>
		public CPlayer GetPlayer(string playerId)
		{
			foreach (CPlayer player in this)
			{
				if (playerId == player.id)
				{
					return player;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns true only when a name was written. Widget configs get their name from
		/// widgetFromConfig; other files take the file name without folder or extension, so
		/// "media/clip.mp4" becomes "clip".
		/// </summary>
		public bool setNameFromFileIfEmpty(string fileName, string playerId)
		{
			if (!string.IsNullOrEmpty(fileName))
			{
				CRowSettings rowSettings = getSettings(playerId);
				if (string.IsNullOrEmpty(rowSettings.name))
				{
					if (BraraRia.Utils.IsWidgetConfig(fileName))
					{
						rowSettings.name = BraraRia.Utils.widgetFromConfig(fileName, false);
					}
					else
					{
						rowSettings.name = Path.GetFileNameWithoutExtension(fileName);
					}
					return true;
				}
			}
			return false;
		}

		public bool hasMedia(string playerId, bool all, bool countSubPlaylists = true)
		{
			// If this is a sync playlist, has a sub playlist and we are counting sub playlists.
			if (countSubPlaylists && parent.IsSync() && !string.IsNullOrEmpty(rowSettings.subPlaylistName))
			{
				return true;
			}

			foreach (CPlayer player in this)
            {
				// Make sure we only check the required player rows.
				if (all || string.IsNullOrEmpty(playerId) || player.id == playerId)
                {
					// See if it uses a sub playlist and we are counting sub playlists.
					if (countSubPlaylists && !string.IsNullOrEmpty(player.rowSettings.subPlaylistName))
					{
						return true;
					}

					// Outputs.
					foreach (COutput output in player)
                    {
						// Media file.
						if (!string.IsNullOrEmpty(output.filename) && output.filename != CConfigs.DropMediaHere)
						{
							// Media counts only if the file exists. The file name is appended
							// directly to the widgets or media directory string, with no separator
							// added, and placeholder names are skipped.
							if (File.Exists((BraraRia.Utils.IsWidgetConfig(output.filename) ? CConfigs.projectWidgetsDir : CConfigs.projectMediaDir) + output.filename))
							{
								return true;
							}
						}

						// Row transition file.
						if (all || string.IsNullOrEmpty(playerId))
						{
							// Row transition files are checked only in whole-row mode or when all
							// is set.
							if (!string.IsNullOrEmpty(output.rowTransitionFilename) && output.rowTransitionFilename != CConfigs.DropTransitionMediaHere)
							{
								if (File.Exists((BraraRia.Utils.IsWidgetConfig(output.rowTransitionFilename) ? CConfigs.projectWidgetsDir : CConfigs.projectMediaDir) + output.rowTransitionFilename))
								{
									return true;
								}
							}
						}

						// Player transition file.
						if (all || !string.IsNullOrEmpty(playerId))
						{
							// Player transition files are checked only when a player id is given
							// or all is set.
							if (!string.IsNullOrEmpty(output.playerTransitionFilename) && output.playerTransitionFilename != CConfigs.DropTransitionMediaHere)
							{
								if (File.Exists((BraraRia.Utils.IsWidgetConfig(output.playerTransitionFilename) ? CConfigs.projectWidgetsDir : CConfigs.projectMediaDir) + output.playerTransitionFilename))
								{
									return true;
								}
							}
						}
					}
				}
            }
            return false;
        }

		/// <summary>
		/// Counts exact ordinal matches on each output's main file only; transition files are not
		/// counted.
		/// </summary>
		public int MediaCount(string mediaFile)
		{

			int count = 0;

            // Players
            foreach (CPlayer player in this)
			{
				// Outputs
				foreach (COutput output in player)
				{
					if (output.filename == mediaFile)
					{
						count++;
					}
				}
			}

			return count;
		}

		/// <summary>
		/// Only main file names are renamed, on exact match; transition file names stay as they
		/// are.
		/// </summary>
		public void ReplaceMedia(string oldFile, string newFile)
		{
			// Players
			foreach (CPlayer player in this)
			{
				// Outputs
				foreach (COutput output in player)
				{
					if (output.filename == oldFile)
					{
						output.filename = newFile;
					}
				}
			}
		}

        /// <summary>
        /// False for a row with no players, or when every player has zero outputs.
        /// </summary>
        public bool hasOutputs()
        {
            foreach (CPlayer player in this)
            {
                if (player.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only main files are checked; empty names and the drop placeholder never count as
        /// missing.
        /// </summary>
        public bool isMissingMedia()
        {
            foreach (CPlayer player in this)
            {
				// Outputs.
				foreach (COutput output in player)
                {
					// Media file.
					if (!string.IsNullOrEmpty(output.filename) && output.filename != CConfigs.DropMediaHere)
					{
						if (!File.Exists((BraraRia.Utils.IsWidgetConfig(output.filename) ? CConfigs.projectWidgetsDir : CConfigs.projectMediaDir) + output.filename))
						{
							return true;
						}
					}
				}
            }
            return false;
        }

		public void calculateDuration(string playerID)
        {
            // Get the settings to use, also set the sync player and the specified player.
            calculatedDuration = 0;
            calculatedDurationPrecision = CConfigs.DurationPrecision.dpAccurate;
            calculatedDurationString = "";
            CPlayer refPlayer = null;
            CRowSettings refSettings = null;
            // With a player id, that player's settings and outputs are the reference; otherwise
            // the row settings are used with the group's sync player.
            if (!string.IsNullOrEmpty(playerID))
            {
                refPlayer = GetPlayer(playerID);
                refSettings = refPlayer.rowSettings;
            }
            else
            {
                string syncPlayerID = parent.parent.parent.m_groups.getSyncPlayerId(parent.parent.Name);
                // If no player has the sync id, refPlayer stays null, which leads to the group
                // default and the "(No Master)" suffix.
                refPlayer = GetPlayer(syncPlayerID);
                refSettings = rowSettings;
            }

            // If the specified row is using a sub playlist, calculate the sub playlist duration.
            if (isSubPlaylist(playerID))
            {
				CGroup group = parent.parent.parent.m_groups.FindGroup(parent.parent.Name);
				CPlaylist subplaylist = parent.parent.FindPlaylist(refSettings.subPlaylistName);
                // The duration is unknown if the sub playlist is not found, fails to expand, or
                // differs from this playlist in sync mode. Short-circuiting means expand runs only
                // on a found playlist.
                if (subplaylist == null || !subplaylist.expand(group, playerID, true, parent.IsSync()) || parent.IsSync() != subplaylist.IsSync())
                {
                    calculatedDuration = 0;
                    calculatedDurationPrecision = CConfigs.DurationPrecision.dpUnknown;
                }
                else
                {
                    // The sub playlist's rows are computed first, then the utilized rows are
                    // summed; rows of 10 (accurate) and 5 (unknown) give 15 Approx.
                    subplaylist.calculateDurations(playerID);
                    calculatedDuration = 0;
					foreach (CRow row in subplaylist)
                    {
						if (row.utilized)
						{
							calculatedDuration += row.calculatedDuration;
							if (row.calculatedDurationPrecision == CConfigs.DurationPrecision.dpUnknown ||
								row.calculatedDurationPrecision == CConfigs.DurationPrecision.dpApprox)
							{
								calculatedDurationPrecision = CConfigs.DurationPrecision.dpApprox;
							}
						}
                    }
                }
            }

            // This row references a single player.
            else
            {
                // Row settings specify a row duration.
                if (refSettings.duration > 0)
                {
                    // An explicit row duration wins over any media duration.
                    calculatedDuration = refSettings.duration;
                }

                // Row is referencing a player.
                else if (refPlayer != null)
                {
                    // See if we can use the media.
                    foreach (COutput output in refPlayer)
                    {
                        // The row takes the shortest usable output duration. For outputs of 30, 12
                        // and a video at 0 with a default of 20, the 0 becomes 20, the result is
                        // 12, and the precision is Approx.
                        bool isWidget = BraraRia.Utils.IsWidgetConfig(output.filename);
                        bool isVideo = BraraRia.Utils.IsVideo(output.filename);
                        long outputDuration = output.duration;
                        if (outputDuration == 0 && (isWidget || isVideo))
                        {
                            calculatedDurationPrecision = CConfigs.DurationPrecision.dpApprox;
                        }
                        // An output with no file and zero duration contributes nothing. If no
                        // output contributes, the duration stays 0 and does not fall back to the
                        // default.
                        if (!string.IsNullOrEmpty(output.filename) && outputDuration == 0)
                        {
							// Duration could be failing if this is a CMS (server) based file, so try default row duration.
							outputDuration = this.parent.defaultRowDuration;
                        }
                        if (outputDuration > 0)
                        {
                            // A calculatedDuration of 0 here means no output has contributed yet.
                            if (calculatedDuration == 0 || outputDuration < calculatedDuration)
                            {
                                calculatedDuration = outputDuration;
                            }
                        }
                    }
                }

                // Inherit the group default.
                else
                {
                    calculatedDuration = this.parent.defaultRowDuration;
                }
            }

            // Make a nice string out of it.
            calculatedDurationString = BraraRia.Utils.durationString(calculatedDuration);
            // "Auto:" marks a derived value unless the row uses a sub playlist, giving strings
            // such as "Auto: <duration> Approx (No Master)".
            if (refSettings.duration == 0 && !isSubPlaylist(playerID))
            {
                calculatedDurationString = "Auto: " + calculatedDurationString;
            }
            if (calculatedDurationPrecision == CConfigs.DurationPrecision.dpApprox)
            {
                calculatedDurationString += " Approx";
            }
            if (calculatedDurationPrecision == CConfigs.DurationPrecision.dpUnknown)
            {
                calculatedDurationString += " Unknown";
            }
            // A sub-playlist row with no reference player also gets this suffix, because only the
            // settings duration and refPlayer are tested.
            if (refSettings.duration == 0 && refPlayer == null)
            {
                calculatedDurationString += " (No Master)";
            }

        }

		public void setSubPlaylist(string playerId, string playlistName)
		{
			// An empty name is ignored, so this method cannot clear a sub playlist. The row entry
			// is set only in whole-row mode.
			if (!string.IsNullOrEmpty(playlistName))
			{
				// Row settings.
				if (string.IsNullOrEmpty(playerId))
				{
					rowSettings.subPlaylistName = playlistName;
					rowSettings.name = playlistName;
				}

				// Player settings.
				foreach (CPlayer player in this)
				{
					if (string.IsNullOrEmpty(playerId) || player.id == playerId)
					{
						player.rowSettings.subPlaylistName = playlistName;
						player.rowSettings.name = playlistName;
					}
				}
			}
		}

        /// <summary>
        /// Returns null for an unknown player id; isSubPlaylist and clearSettings check for that
        /// null, while setNameFromFileIfEmpty uses the result without checking.
        /// </summary>
        public CRowSettings getSettings(string playerId)
        {
			// Possible main settings.
			if (string.IsNullOrEmpty(playerId))
            {
                return rowSettings;
            }

			// Possible player settings.
			foreach (CPlayer player in this)
            {
                if (player.id == playerId)
                {
                    return player.rowSettings;
                }
            }

            // Not found.
            return null;
        }

        public bool isSubPlaylist(string playerId)
        {
            CRowSettings settings = getSettings(playerId);
            if (settings != null)
            {
                if (!string.IsNullOrEmpty(settings.subPlaylistName))
                {
                    return true;
                }
            }
            return false;
        }

        public void clearSettings(string playerId)
        {
            CRowSettings settings = getSettings(playerId);
            if (settings != null)
            {
                settings.clear();
            }
        }

        public void ResetWidthMedia(string filename, string playerId)
        {
            // Clearing first resets settings and outputs, so each selected output then holds only
            // the new file, set through replaceFile.
            this.ClearPlayerData(playerId);

            // Add the outputs.
            foreach (CPlayer player in this)
            {
                if (string.IsNullOrEmpty(playerId) || player.id == playerId)
                {
					foreach (COutput output in player)
					{
						output.replaceFile(filename);
					}
				}
            }
		}

		public void ApplyTransitionPreset(CTransitionPresetsPreset preset)
		{
			foreach (CPlayer player in this)
			{
				foreach (COutput output in player)
				{
					// Preset entries are matched by player id and output name. Outputs with no
					// entry keep their current transition.
					CTransitionPresetsOutput transitionPresetOutput = preset.GetOutput(player.id, output.name);
					if (transitionPresetOutput != null)
					{
						// Sync playlists take the preset as the row transition; other playlists
						// take it as the player transition.
						if (parent.IsSync())
						{
							output.rowTransitionFilename = transitionPresetOutput.filename;
						}
						else
						{
							output.playerTransitionFilename = transitionPresetOutput.filename;
						}
					}
				}
			}
		}

		public void CopyTransitionFiles(CRow fromRow, string playerId)
		{
			// Row data.
			foreach (CPlayer player in this)
			{
				foreach (COutput output in player)
				{
					// Outputs are paired by player id and name rather than by position, unlike
					// CopyPlayerDataFrom, and outputs with no counterpart are skipped.
					COutput fromOutput = fromRow.GetOutput(player.id, output.name);
					if (fromOutput != null)
					{
						// Whole-row mode copies row transitions for all players; a given id copies
						// only that player's player transition.
						if (string.IsNullOrEmpty(playerId))
						{
							output.rowTransitionFilename = fromOutput.rowTransitionFilename;
						}
						else
						{
							if (playerId == player.id)
							{
								output.playerTransitionFilename = fromOutput.playerTransitionFilename;
							}
						}
					}
				}
			}
		}
	}
}
