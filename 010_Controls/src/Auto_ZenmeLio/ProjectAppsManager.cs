/*
 * Keeps two cached lists of executable apps, one scanned from a repository folder and one from a
 * project folder. Both folders are created if missing and scanned at construction. Each entry
 * takes its display name and settings flag from the executable's version info, falling back to the
 * file name. The lists are rescanned only when a getter is asked to reload.
 */
using Acquire;
using System.IO;

namespace BraraRia
{
    public class ProjectApp
    {
        public string name { get; set; }
        public string fileName = "";
        public bool hasSettings = true;

        public ProjectApp()
        {
        }
    }

    public class ProjectAppsManager
    {
        private Licence m_licence;
        private string m_repoFolder;
        private string m_projectFolder;

        private List<ProjectApp> repoList = new();
        private List<ProjectApp> projectList = new();


        public ProjectAppsManager(Licence licence, string _repoFolder, string _projectFolder)
        {
            m_licence = licence;
            m_repoFolder = _repoFolder;
            m_projectFolder = _projectFolder;

            Directory.CreateDirectory(m_repoFolder);
            Directory.CreateDirectory(m_projectFolder);

            GetApps(repoList, m_repoFolder);
            GetApps(projectList, m_projectFolder);
        }


        /// <summary>
        /// Clears and refills the given list in place, so lists already returned by the getters
        /// show the new contents.
        /// </summary>
        private void GetApps(List<ProjectApp> list, string dir)
        {
            list.Clear();

            List<string> files = new(Directory.EnumerateFiles(dir, "*.exe"));
            foreach (string file in files)
            {
                ProjectApp pa = new();
                pa.fileName = file;
                string name = "";
                FileVersionUtils.GetProjectAppFileVersionInfo(file, ref name, ref pa.hasSettings, false);
                pa.name = (!string.IsNullOrEmpty(name)) ? name : Path.GetFileNameWithoutExtension(file);
                list.Add(pa);
            }
        }

        public List<ProjectApp> GetRepoList(bool reload)
        {
            if (reload)
            {
                GetApps(repoList, m_repoFolder);
            }
            return repoList;
        }

        public List<ProjectApp> GetProjectList(bool reload)
        {
            if (reload)
            {
                GetApps(projectList, m_projectFolder);
            }
            return projectList;
        }

        public void Import(string file)
        {
            // Overwrites any file of the same name. The name is appended straight to the folder
            // string, so the folder path is expected to end with a separator. The cached project
            // list is not refreshed.
            File.Copy(file, m_projectFolder + Path.GetFileName(file), true);
        }

        public bool ProjectHasApps()
        {
            // Reads the cached list, so an import counts only after GetProjectList(true).
            return projectList.Count > 0;
        }
    }
}
