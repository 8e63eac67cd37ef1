/*
 * Builds a list of remote-screen endpoints from the enabled players in RemoteScreen.xml, keeping
 * only players whose group the user may access. It then polls the endpoints one at a time on a
 * dispatcher timer and fetches screenshots into the player status screen. Each tick stops the
 * timer and asks the next endpoint in round-robin order for a screenshot unless one is already
 * pending. It then restarts the timer with an interval that stretches a full pass to at least
 * ScreenshotMinTime. RunViewer launches an external viewer process for one endpoint, quoting its
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Imaging;

using Acquire;
using BraraRia.Classes;
using BraraRia.Configuration;
using TorriTro.Editors;

using RemoteScreen;
using System.Linq;

namespace BraraRia
{
    public class RSPlayer
    {
        public string id = "";
        public string name = "";
        public string server = "";
        public int port = -1;
        public int portRS = -1;
        /// <summary>
        /// Set while a screenshot request is in flight and cleared by the completion callback, and
        /// ticks skip an endpoint while it is set.
        /// </summary>
        public bool gettingScreenshot = false;

        public RSPlayer( string _id, string _name, string _server, int _port, int _portRS)
        {
            id          = _id;
            name        = _name;
            server      = _server;
            port        = _port;
            portRS      = _portRS;
        }
    }

    public class CRemoteScreenManager
    {
        public delegate void LogCallback(ushort code, string msg);

        const int ScreenshotInterval = 1000;        // How long between checking players for screenshots
        const int ScreenshotMinTime = 10000;        // Minimum time for a full cycle through all players

        private DispatcherTimer m_screenshotsTimer = new DispatcherTimer();
        private List<RSPlayer> m_RSPlayers = new List<RSPlayer>();
		/// <summary>
		/// Starts at -1 so the first Next() returns index 0.
		/// </summary>
		private int m_index = -1;
        private int m_screenShotsStart = 0;
        private LogCallback m_log;
        private CGroups m_groups;
        private GroupListScreen m_playerStatusScreen;

        
        public CRemoteScreenManager(string helperRoot, CGroups groups, GroupListScreen playerStatusScreen, CUser user, LogCallback log)
        {
            m_groups = groups;
            m_playerStatusScreen = playerStatusScreen;
            m_log = log;

            ProjectAppSettingsManager ams = new ProjectAppSettingsManager(helperRoot + "RemoteScreen.xml");
            List<string> enabledList = ams.GetEnabledPlayers();
            if (enabledList.Count > 0)
            {
                foreach (string playerId in enabledList)
                {
                    bool backupServer = false;
                    CGroupPlayer gp = m_groups.FindGroupPlayer(playerId, ref backupServer);
                    if (gp != null && user.groupAllowed(gp.group.name))
                    {
						// Primary and backup become separate entries, so a player with both
						// appears twice, with " [B]" added to the backup's name. An endpoint with
						// no server, or with portRS of -1, is left out.
						if(!string.IsNullOrEmpty(gp.server) && gp.portRS > -1)
						{
							m_RSPlayers.Add(new RSPlayer( gp.id, gp.name, gp.server, gp.port, gp.portRS));
						}

						if (!string.IsNullOrEmpty(gp.backupServer) && gp.backupPortRS > -1)
						{
							m_RSPlayers.Add(new RSPlayer(gp.backupId, gp.name + " [B]", gp.backupServer, gp.backupPort, gp.backupPortRS));
						}
                    }
                }
            }

            // The constructor only starts the timer when at least one endpoint exists.
            if (m_RSPlayers.Count() > 0)
            { 
                m_screenshotsTimer.Interval = System.TimeSpan.FromMilliseconds(ScreenshotInterval);
                m_screenshotsTimer.Tick += new EventHandler(ScreenshotsTimer_Tick);
                m_screenshotsTimer.Start();
            }

        }

        RSPlayer Next()
        {
            if (m_RSPlayers.Count == 0) 
                return null;

            // Wraps to 0 past the end, so with three endpoints the sequence from -1 is 0, 1, 2, 0.
            if(++m_index >= m_RSPlayers.Count)
                 m_index = 0;
            return m_RSPlayers[m_index];
        }


		/// <summary>
		/// Returns false when no endpoint has the id, and otherwise returns the result of
		/// Utils.execute.
		/// </summary>
		public bool RunViewer(string id)
		{
			var rp = m_RSPlayers.Find(p => p.id == id);
			if (rp != null)
			{
				return Utils.execute(ExternalEvents.findAcquireFolder() + "RemoteScreenViewer.exe", "-n " + QuoteArg(rp.name) + " -i " + QuoteArg(rp.id) + " -s " + QuoteArg(rp.server) + " -pp \"" + rp.port.ToString() + "\" -p \"" + rp.portRS.ToString() + "\" ", false, null, 0);
			}
			return false;
		}

        static string QuoteArg(string value)
        {
            // Backslashes before a quote are doubled and the quote is escaped, and trailing
            // backslashes are doubled so they cannot escape the closing quote. For example, say
            // "hi" becomes "say \"hi\"" and C:\dir\ becomes "C:\dir\\".
            string escaped = Regex.Replace(value ?? "", "(\\\\*)\"", "$1$1\\\"");
            escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

		public void reset()
        {
			// Index 0 means the next Next() moves to 1 when there are several endpoints, so the
			// first entry comes last in that pass.
			m_index = 0;

            m_screenshotsTimer.Stop();
            m_screenshotsTimer.Interval = System.TimeSpan.FromMilliseconds(ScreenshotInterval);
            m_screenShotsStart = 0;
            m_screenshotsTimer.Start();
        }
        
        private void ScreenshotsTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped so the interval chosen below takes effect when it restarts at
            // the end.
            m_screenshotsTimer.Stop();


            // While the status screen is hidden, no endpoint is advanced and the timer just
            // rechecks every ScreenshotInterval.
            if (m_playerStatusScreen.Visibility != Visibility.Visible)
                m_screenshotsTimer.Interval = System.TimeSpan.FromMilliseconds(ScreenshotInterval);
            else
            {                               
                RSPlayer rsPlayer = Next();
                if (rsPlayer != null && !rsPlayer.gettingScreenshot)
                {
                    rsPlayer.gettingScreenshot = true;

                    RSClient rsClient = new RSClient(rsPlayer.server, rsPlayer.portRS, rsPlayer.id, (code, msg) =>
                    {
                        if (m_log != null)
                            m_log(code, msg);
                    });
                    
                    rsClient.GetScreenshot(m_groups.cms_screenshotAllScreens, (int)m_groups.cmsGroupListCellWidth, (int)m_groups.cmsGroupListCellHeight, m_groups.cms_screenshotQuality, 0, false,

                        (ref MemoryStream memoryStream) => {

                            BitmapImage img = new BitmapImage();
                            img.BeginInit();
                            img.StreamSource    = memoryStream;
                            img.CacheOption     = BitmapCacheOption.OnLoad;
                            img.EndInit();
                            m_playerStatusScreen.SetCellScreenshot(rsPlayer.id, img);

                            return false;
                        },

                        (error) => {
                            // The pending flag is cleared on every completion, and on error the
                            // cell's screenshot is cleared with null.
                            rsPlayer.gettingScreenshot = false;
                            if (error)
                                m_playerStatusScreen.SetCellScreenshot(rsPlayer.id, null);
                        });
                }

                // Visiting the first entry marks the start of a pass.
                if (m_index == 0)
                    m_screenShotsStart = Environment.TickCount;                 // Time to get every player once

                // After the last entry, the next tick waits for the rest of ScreenshotMinTime but
                // never less than ScreenshotInterval. For example, a pass that took 4000 ms gives
                // max(1000, 10000 - 4000) = 6000 ms.
                if (m_index >= m_RSPlayers.Count - 1)
                {
                    m_screenshotsTimer.Interval = System.TimeSpan.FromMilliseconds(Math.Max(ScreenshotInterval, ScreenshotMinTime - (Environment.TickCount - m_screenShotsStart)));     // Always delay at least ScreenshotInterval
                }
                else
                    m_screenshotsTimer.Interval = System.TimeSpan.FromMilliseconds(ScreenshotInterval);
            }

			m_screenshotsTimer.Start();
        }



    }
}
