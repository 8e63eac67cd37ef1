/*
 * Holds one output's name, file, two transition file names and duration. clear resets everything
 * except name, and replaceFile changes only filename; both can be overridden.
 */
namespace BraraRia
{
    public class COutputBase
	{
        public string name = "";
        public string filename = "";
        public string rowTransitionFilename = "";
        public string playerTransitionFilename = "";
        public long duration = 0;

        public virtual void replaceFile(string _fileName)
        {
            filename = _fileName;
        }

        public virtual void clear()
        {
            filename = "";
            rowTransitionFilename = "";
            playerTransitionFilename = "";
            duration = 0;
        }
	}
}
