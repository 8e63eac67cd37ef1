/*
 * Turns player status messages into alerts: after checking that alerts are enabled and the message
 * has a reportable code, it finds the group player named in the message. It sends any configured
 * network messages for that player and situation, then emails every user who has an address
 * through either SMTP or Graph, depending on the server settings. The enabled flag depends on the
 * owner's licence and user, and its value is stored in the 32-bit registry view, so it survives
 * restarts. Each send reports back through a callback that writes a success or error line to the
 * owner's log.
 */
using System;
using Acquire;
using BraraRia.Classes;
using TorriTro;
using BraraRia.Configuration;
using TorriTro.Classes.Network;
using TorriTro.Controls.Grouplist;
using System.Collections.Generic;

namespace BraraRia
{
    /// <summary>
    /// Extends the base alerts manager, which supplies the server settings, network targets,
    /// application name and the send methods. It adds the per-player alert rules loaded from a
    /// separate file.
    /// </summary>
    public class AlertsEditorManager : AlertsManager
    {
        /// <summary>
        /// Backing field for the enabled property. Read it directly only where the licence check
        /// and registry write must be skipped.
        /// </summary>
        private bool _enabled = false;
        private AdvancedEditorMainWindow owner;
        public NetworkAlerts networkAlerts;

        /// <summary>
        /// The setter stores true only when the owner's licence is Pro, so a non-Pro licence always
        /// ends up false. It then writes the stored value, as "1" or "0", to the registry.
        /// </summary>
        public bool enabled
        {
            get { return _enabled; }
            set {
                _enabled = (owner.m_licence.IsPro() ? value : false);
                RegistryUtils.SetRegistryValue(CConfigs.Registry_Hive, CConfigs.Registry_PathBraraRia, CConfigs.Registry_AlertsEnabled, (_enabled ? "1" : "0"), Microsoft.Win32.RegistryView.Registry32);
            }
        }

        /// <summary>
        /// The base constructor loads the server settings and network targets first, so both are
        /// ready before this class adds the alert rules.
        /// </summary>
        public AlertsEditorManager(String serverSettingsFile, String networkTargetsFile, String networkAlertsFile, String _appName, String _loggedOnUserName, AdvancedEditorMainWindow _owner) : base(serverSettingsFile, networkTargetsFile, _appName, _loggedOnUserName)
        {
            // The owner must be assigned before enabled is set, because the setter reads
            // owner.m_licence.
            owner = _owner;
            // Alerts start on only if the user is an admin, the licence is Pro and the registry
            // holds 1. Because this assigns through the setter, a start by a non-admin user writes
            // "0" back to the registry.
            enabled = owner.user.isAdmin() && owner.m_licence.IsPro() && (RegistryUtils.GetRegistryInt(CConfigs.Registry_Hive, CConfigs.Registry_PathBraraRia, CConfigs.Registry_AlertsEnabled, 0, Microsoft.Win32.RegistryView.Registry32) == 1);
            networkAlerts = new NetworkAlerts(networkAlertsFile);
        }

        public void SendAlert(string statusMessage)
        {
            // Any exception thrown while parsing or dispatching ends the call without logging
            // anything.
            try
            {
                if (enabled)
                {
                    // The message is expected to have three comma-separated fields: player
                    // identifier, status code and description. A description that contains a comma
                    // gives more than three parts, and the message is then ignored.
                    string[] parts = statusMessage.Split(',');
                    if ((parts.Length == 3) && (parts[1] != "OK") && (parts[1] != "INFO"))
                    {
                        // FindGroupPlayer sets isMain through the ref argument, which tells
                        // whether the identifier matched the main or the backup player.
                        bool isMain = false;
                        CGroupPlayer group = owner.groups.FindGroupPlayer(parts[0], ref isMain);
                        bool anyMessages = false;
                        if (group != null)
                        {
                            // True only when both the live main and the live backup cells show the
                            // out-of-contact style. FindAlerts receives this flag so it can choose
                            // the rules for that case.
                            bool bothOoC = (group.liveMain.Status.style == GrouplistCellControl.CellStyle.sOutOfContact) && (group.liveBackup.Status.style == GrouplistCellControl.CellStyle.sOutOfContact);
                            List<NetworkAlert> alerts = networkAlerts.FindAlerts(group.id, AlertTypes.CodeToType(parts[1]), isMain, bothOoC);
                            foreach (NetworkAlert na in alerts)
                            {
                                foreach (NetworkAlertMessage alertMessage in na)
                                {
                                    // Each alert message names a target. Targets that cannot be
                                    // resolved are skipped and do not count as sent.
                                    AlertNetworkTarget networkTarget = networkTargets.GetNetworkTaget(alertMessage.targetName);
                                    if (networkTarget != null)
                                    {
                                        // If the message text matches the name of one of the
                                        // target's preset messages, that preset's text is sent.
                                        // Otherwise the text is sent literally.
                                        AlertNetworkMessage networkMessage = networkTarget.presetMessages.Find(q => q.name == alertMessage.message);
                                        string messageToSend = (networkMessage != null ? networkMessage.message : alertMessage.message);

                                        SendNetwork(networkTarget.IPAddress, networkTarget.port, networkTarget.udp, messageToSend, (ipaddress, message, error) =>
                                        {
                                            if (string.IsNullOrEmpty(error))
                                            {
                                                owner.Log(Classes.Logger.LOG_GENERIC_INFO, "Alert sent to " + ipaddress + "=" + message);

                                            }
                                            else
                                            {
                                                owner.Log(Classes.Logger.LOG_GENERIC_ERROR, "Could not send alert to " + ipaddress + "=" + message + ". " + error);
                                            }
                                        }
                                        );
                                        // Set whenever a send is requested, whether or not its
                                        // callback reports an error. It only changes the wording
                                        // of the email.
                                        anyMessages=true;
                                    }
                                }
                            }
                        }

                        string title = "Unknown Error";
                        string priority = "Warning";
                        // Codes 0 and 2 are Critical and code 1 is a Warning. Any other code gets
                        // the title "Error" with Warning priority.
                        if (parts[1] == AlertTypes.AlertCodes[0]) { title = "Contact Error"; priority = "Critical"; }
                        else if (parts[1] == AlertTypes.AlertCodes[1]) { title = "File Error"; priority = "Warning"; }
                        else if (parts[1] == AlertTypes.AlertCodes[2]) { title = "Playlist Error"; priority = "Critical"; }
                        else title = "Error";

                        String playerName = "Unknown Player";
                        // A backup player is marked with " (B)". If the player was not found, the
                        // name stays "Unknown Player" and no network messages were sent.
                        if (group != null) playerName = group.name + (isMain ? "" : " (B)");
                        DateTime now = DateTime.UtcNow;
                        var cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
                        // The time is UTC but is formatted with the current culture's short date
                        // and long time patterns, and no zone is shown.
                        var dateTime = now.ToString(cultureInfo.DateTimeFormat.ShortDatePattern + " " + cultureInfo.DateTimeFormat.LongTimePattern, cultureInfo);
                        string subject = $"{priority} Event for {playerName} - {title} occurred at {dateTime}. {(anyMessages ? "Event Network Messages have been sent" : "")}";
                        string message = $"This message was automatically generated by {appName} with logged in user {owner.user.name}.\nA {priority} Event for {playerName} occurred at {dateTime}.\nThe event was recorded as {title}: {parts[2]}.{(anyMessages ? " There is one or more automated network message preset for this event and the Event Network Message has been sent" : "")}";

                        // An email is sent to each user with a non-empty address. If the email
                        // type is neither SMTP nor Graph, no email is sent.
                        foreach (Classes.CUser user in owner.users)
                        {
                            if (!string.IsNullOrEmpty(user.email))
                            {
                                if (servers.emailType == EmailType.SMTP)
                                {
                                    // If the settings are incomplete, an error is logged once per
                                    // user and that user gets no email.
                                    if (!servers.smtpServer.SettingsReady())
                                    {
                                        owner.Log(Classes.Logger.LOG_GENERIC_ERROR, "Could not send alert to " + user.email + ": " + statusMessage + ". Email server not configured correctly");
                                    }
                                    else
                                    {
                                        SendSMTP(servers.smtpServer.host, servers.smtpServer.userName, servers.smtpServer.password, servers.smtpServer.senderEmail, user.email, subject, message, servers.smtpServer.port, servers.smtpServer.enabledSSL, (email, sbj, error) =>
                                        {
                                            if (string.IsNullOrEmpty(error))
                                            {
                                                owner.Log(Classes.Logger.LOG_GENERIC_INFO, "Alert sent to " + email + ": " + sbj);

                                            }
                                            else
                                            {
                                                owner.Log(Classes.Logger.LOG_GENERIC_ERROR, "Could not send alert to " + email + ": " + sbj + ". " + error);
                                            }
                                        }
                                        );
                                    }
                                }
                                else if (servers.emailType == EmailType.Graph)
                                {
                                    if (!servers.graphMailServer.SettingsReady())
                                    {
                                        owner.Log(Classes.Logger.LOG_GENERIC_ERROR, "Could not send alert to " + user.email + ": " + statusMessage + ". Email server not configured correctly");
                                    }
                                    else
                                    {
                                        SendGraphEmail(servers.graphMailServer.senderEmail, user.email, subject, message, servers.graphMailServer.clientID, 
                                            servers.graphMailServer.clientSecret, servers.graphMailServer.tenantID,  (email, sbj, error) =>
                                        {
                                            if (string.IsNullOrEmpty(error))
                                            {
                                                owner.Log(Classes.Logger.LOG_GENERIC_INFO, "Alert sent to " + user.email + ": " + sbj);

                                            }
                                            else
                                            {
                                                owner.Log(Classes.Logger.LOG_GENERIC_ERROR, "Could not send alert to " + user.email + ": " + sbj + ". " + error);
                                            }
                                        }
                                        );
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }
    }
}
