namespace BraraRia.Playlist
{
    // This class tells ACQ Editor which overlays are not available for corresponding screen.
    public class CPlaylistPlayerOverlay
    {
        /// <summary>
        /// New entries start with the overlay enabled; set this to true to suppress it.
        /// </summary>
        public bool ignoreOverlay = false;  // If overlay is turned off completely.
        public string id = "";
    }
}
