/*
 * Holds a network target name and a message text; the copy constructor duplicates both strings.
 */
namespace BraraRia.Playlist
{
	using Acquire;
	
	public class CRowNetworkMessage
    {
        public string targetName = "";
        public string message = "";

		// Constructor
		public CRowNetworkMessage()
		{
		}
		public CRowNetworkMessage(CRowNetworkMessage networkMessage)
		{
			targetName = networkMessage.targetName;
			message = networkMessage.message;
		}
	}
}
