/*
 * Plain data holders: a media file name, and an import's source and destination paths.
 */
using BraraRia.Configuration;

#nullable disable

namespace BraraRia.Controls.General
{
    public class CMediaFile
    {
        public string name;
    }

    public class CImportFile
    {
        public string source;
        public string dest;
    }
}
