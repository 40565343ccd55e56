using System.Configuration;

namespace DE.Model
{
    /// <summary>
    /// The user's settings, read from the program's App.config.
    /// </summary>
    public class PreferencesDataProxy : DataProxy
    {
        private static readonly PreferencesDataProxy _instance = new PreferencesDataProxy();

        public static PreferencesDataProxy Instance { get { return _instance; } }

        public bool AutomaticDownloadForSyncedBooks { get; private set; }

        /// <summary>
        /// Where the latest version and its download link are read; relative to the program's
        /// folder unless absolute.
        /// </summary>
        public string UpdateInfoURL { get; private set; }

        private PreferencesDataProxy()
        {
            bool automatic;
            AutomaticDownloadForSyncedBooks = bool.TryParse(ConfigurationManager.AppSettings["AutomaticDownloadForSyncedBooks"], out automatic) && automatic;
            UpdateInfoURL = ConfigurationManager.AppSettings["UpdateInfoURL"];
        }
    }
}
