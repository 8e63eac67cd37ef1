// =====================================================================================================
// Name: FileVersionUtils.cs
// Desc: What a project app's version information says about it: its name and whether it has settings.
// =====================================================================================================

using System.Diagnostics;

namespace Acquire
{
    public static class FileVersionUtils
    {
        // =================================================================================================
        //! The app's name is its file description, else its product name; hasSettings stays as the caller
        //! set it. Returns false, leaving the name as it is, when the file can't be read (throwing instead
        //! when throwOnError).
        // =================================================================================================
        public static bool GetProjectAppFileVersionInfo(string fileName, ref string name, ref bool hasSettings, bool throwOnError)
        {
            FileVersionInfo info;
            try
            {
                info = FileVersionInfo.GetVersionInfo(fileName);
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
                return false;
            }
            name = !string.IsNullOrEmpty(info.FileDescription) ? info.FileDescription : info.ProductName ?? "";
            return true;
        }
    }
}
