/*
 * Checks a web service for a newer release and tells the user about it. The constructor reads the
 * installed release number from the registry, or -1 when it is absent. check() sends the licence
 * key and product number and turns the HTTP status and the JSON status into an UpdateCheckResult.
 * It leaves the server's release number and download url in fields. ShowDlg reads those fields, so
 * it only has meaning after check has completed, and it records in the registry which release it
 * last announced.
 */
using Acquire;
using BraraRia.Configuration;
using BraraRia.Shared;
using Microsoft.Win32;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace BraraRia.Shared
{
    public class CUpdates
    {
        public CUpdates(uint licenceKeyNumber)
        {
            m_licenceKeyNumber = licenceKeyNumber;
            m_releaseNumber = RegistryUtils.GetRegistryInt(CConfigs.Registry_Hive, CConfigs.Registry_PathAcquire, CConfigs.Registry_ReleaseNumber, -1, RegistryView.Registry32);
        }

        HttpClient m_httpClient;
        UInt32 m_licenceKeyNumber;

        /// <summary>
        /// Stays -1 when the registry value is missing, which makes any server release of 0 or more
        /// count as newer.
        /// </summary>
        int m_releaseNumber = -1;
        string m_url = "";
        int m_newReleaseNumber = -1;

        public async Task<UpdateCheckResult> check()
        {
            // Reset first so a failed check keeps no url or release from an earlier call; error
            // results therefore report a server release of -1.
            m_url = "";
            m_newReleaseNumber = -1;

            using (HttpClient client = new HttpClient())
            {
                try
                {
                    // A timeout surfaces as TaskCanceledException, which the filter below turns
                    // into an error result.
                    client.Timeout = TimeSpan.FromSeconds(30);

                    var result = await client.GetAsync(CConfigs.UpdatesURL + "?k=" + m_licenceKeyNumber.ToString() + "&p=" + CConfigs.ProductNumber.ToString());

                    switch (result.StatusCode)
                    {
                        case System.Net.HttpStatusCode.BadRequest:
                            return new UpdateCheckResult(false, "Can't identify the product type. Either it was not provided or could not be guessed [" + ((int)result.StatusCode).ToString() + "]", m_releaseNumber, m_newReleaseNumber);
                        case System.Net.HttpStatusCode.NotFound:
                            return new UpdateCheckResult(false, "Licence key not found [" + ((int)result.StatusCode).ToString() + "]", m_releaseNumber, m_newReleaseNumber);
                        case System.Net.HttpStatusCode.OK:
                            string responseBody = await result.Content.ReadAsStringAsync();
                            // System.Text.Json matches names case-sensitively by default, so the
                            // lower-case properties of UpdateCheckJSON must equal the response
                            // keys; missing keys leave 0 or null.
                            UpdateCheckJSON updateCheckResult = System.Text.Json.JsonSerializer.Deserialize<UpdateCheckJSON>(responseBody);

                            m_newReleaseNumber = updateCheckResult.releasenumber;
                            m_url = updateCheckResult.url;
                            // Strict comparison: installed 41 and server 42 gives true, while 42
                            // and 42 gives false. Licence statuses 1 to 3 still carry this flag
                            // along with their message.
                            bool updatesAvaiable = m_newReleaseNumber > m_releaseNumber;

                            switch (updateCheckResult.status)
                            {
                                case 0:
                                    return new UpdateCheckResult(updatesAvaiable, "", m_releaseNumber, m_newReleaseNumber);
                                case 1:
                                    return new UpdateCheckResult(updatesAvaiable, "Licence hasn't started yet", m_releaseNumber, m_newReleaseNumber);
                                case 2:
                                    return new UpdateCheckResult(updatesAvaiable, "Licence has expired", m_releaseNumber, m_newReleaseNumber);
                                case 3:
                                    return new UpdateCheckResult(updatesAvaiable, "Support has expired", m_releaseNumber, m_newReleaseNumber);
                                default:
                                    return new UpdateCheckResult(updatesAvaiable, "Unknown Status", m_releaseNumber, m_newReleaseNumber);
                            }
                        default:
                            return new UpdateCheckResult(false, "Server error [" + ((int)result.StatusCode).ToString() + "]", m_releaseNumber, m_newReleaseNumber);
                    }
                }
                catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is System.Text.Json.JsonException)
                {
                    // Only request failures, timeouts and malformed JSON become a result here; any
                    // other exception propagates to the caller.
                    return new UpdateCheckResult(false, "Exception: " + e.Message, m_releaseNumber, m_newReleaseNumber);
                }
            }
        }

        /// <summary>
        /// Shape of the service's JSON reply; status 0 yields an empty error and 1 to 3 map to the
        /// messages in check.
        /// </summary>
        public class UpdateCheckJSON
        {
            public int status { get; set; }
            public string url { get; set; }
            public int releasenumber { get; set; }
        }

        public class UpdateCheckResult
        {
            public UpdateCheckResult(bool _updatesAvaiable, string _error, int _installedReleaseNumber, int _serverReleaseNumber)
            {
                updatesAvaiable = _updatesAvaiable;
                error = _error;
                installedReleaseNumber = _installedReleaseNumber;
                serverReleaseNumber = _serverReleaseNumber;
            }

            public bool updatesAvaiable;
            public string error;
            public int installedReleaseNumber;
            public int serverReleaseNumber;
        }

        /// <summary>
        /// Shows a message when fromButton is set, or when the release last announced (as stored in
        /// the registry) differs from m_newReleaseNumber; updatesAvaiable is not consulted. After a
        /// failed check m_newReleaseNumber is -1, which equals the registry default, so an
        /// automatic call then shows nothing.
        /// </summary>
        public void ShowDlg(bool fromButton)
        {
            if (fromButton || (RegistryUtils.GetRegistryInt(CConfigs.Registry_Hive, CConfigs.Registry_PathAcquire, CConfigs.Registry_ReleaseNumberUpdatesDlgShown, -1, RegistryView.Registry32) != m_newReleaseNumber))
            {
                // An empty url, as when the reply had none or check failed, selects the message
                // without a download choice.
                if (string.IsNullOrEmpty(m_url))
                {
                    Dialogues.HintBox.Show("You have a software update available, but your support has expired.\n\nPlease contact your reseller or visit vendor.example/contact", "Updates Available", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBoxResult result = Dialogues.HintBox.Show("You have a software update available.\n\nWould you like to download updates now, or continue without updating?", "Updates Available", MessageBoxButton.YesNo, MessageBoxImage.Warning, null, "", "Download", "Continue");
                    if (result == MessageBoxResult.Yes)
                    {
                        Acquire.Utils.OpenUrlInBrowser(m_url);
                    }
                }

            }
            // Written even when nothing was shown, so the next automatic call for the same release
            // stays silent.
            RegistryUtils.SetRegistryValue(CConfigs.Registry_Hive, CConfigs.Registry_PathAcquire, CConfigs.Registry_ReleaseNumberUpdatesDlgShown, m_newReleaseNumber, RegistryView.Registry32);
        }
    }
}
