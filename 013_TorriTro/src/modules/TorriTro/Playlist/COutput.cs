/*
 * Holds one output's media file, row transition file, player transition file and media duration,
 * built either from a saved XML node or from a group output definition. Each constructor and
 * replaceFile recomputes the duration by probing the file under the widgets directory when it is a
 * widget config, and under the media directory otherwise. replaceFile climbs the parent chain to
 * the matching group output so that the new file passes through verifyFile before it is stored.
 */
namespace BraraRia.Playlist
{
    using System.Xml;
    using BraraRia.Classes;
    using BraraRia.Configuration;
    using Acquire;

    public class COutput : COutputBase
    {
		/// <summary>
		/// The owning player; replaceFile climbs through it to reach the group configuration.
		/// </summary>
		public CPlayer parent;

		// Constructors
		public COutput(CPlayer _parent, XmlNode node)
        {
			parent = _parent;
			if (node != null)
			{
				// Missing attributes fall back to empty strings.
				name = XmlHelper.GetValue(node, "name", "");
				filename = XmlHelper.GetValue(node, "filename", "");
				rowTransitionFilename = XmlHelper.GetValue(node, "rowTransitionFilename", "");
				playerTransitionFilename = XmlHelper.GetValue(node, "playerTransitionFilename", "");
                // The folder used for the duration probe depends on whether the file is a widget
                // config; the same expression appears everywhere filename is set.
                duration = BraraRia.Utils.getMediaDuration((BraraRia.Utils.IsWidgetConfig(filename) ? CConfigs.projectWidgetsDir : CConfigs.projectMediaDir) + filename);
			}
		}
        public COutput(CPlayer _parent, CGroupOutput output, string _filename, 
            string _rowTransitionFilename, string _playerTransitionFilename, ushort _transitionFileTypes)
        {
            parent = _parent;
            if (output != null)
            {
                name = output.name;
				filename = _filename;
				// In test card playlists the main file is kept as given, since CPlayer builds
				// those paths from the test cards folder. Transition files are still verified.
				if (!_parent.parent.parent.isTestCardPlaylist())
				{
					// The main file is verified with file types 0, while transitions use the
					// passed _transitionFileTypes.
					filename = output.verifyFile(filename, 0);
				}
                rowTransitionFilename = output.verifyFile(_rowTransitionFilename, _transitionFileTypes);
                playerTransitionFilename = output.verifyFile(_playerTransitionFilename, _transitionFileTypes);
                duration = BraraRia.Utils.getMediaDuration((BraraRia.Utils.IsWidgetConfig(filename) ? CConfigs.projectWidgetsDir : CConfigs.projectMediaDir) + filename);
            }
        }
		
		// Functions
        public override void replaceFile(string _fileName)
        {
			// Get linked group.
			CGroups groups = parent.parent.parent.parent.parent.m_groups;
			// Each lookup can come back null; if any link is missing, filename and duration are
			// left unchanged.
			if (groups != null)
			{
				CGroup group = groups.FindGroup(parent.parent.parent.parent.Name);
				if (group != null)
				{
					CGroupPlayer player = group.findPlayer(parent.id);
					if (player != null)
					{
						CGroupOutput output = player.findOutput(name);
						if (output != null)
						{
							filename = output.verifyFile(_fileName, 0);
							duration = BraraRia.Utils.getMediaDuration((BraraRia.Utils.IsWidgetConfig(filename) ? CConfigs.projectWidgetsDir : CConfigs.projectMediaDir) + filename);
						}
					}
				}
			}
		}

		/// <summary>
		/// Copies the file fields and duration but not name or parent, so the caller decides which
		/// outputs pair up (CRow copies by index).
		/// </summary>
		public void copyDataFrom(COutput output)
		{
			filename = output.filename;
			rowTransitionFilename = output.rowTransitionFilename;
			playerTransitionFilename = output.playerTransitionFilename;
			duration = output.duration;
		}
	}
}
