/*
 * Window that lists projects from the database and returns the one the user picks, or null.
 * ShowGetProject calls Populate first, which loads credentials and projects, sorts them, and may
 * return a project at once: the requested ID, the only project, or in non-pro mode the last one.
 * In that case the window is never shown. Otherwise Populate builds one ProjectLine per visible
 * project, and a line's selection sets selectedProject and closes the dialog. Edit, delete and new
 * each write to the database and then call Populate again without auto-return to rebuild the list.
 * Credentials fetched by Populate are kept in fields for all later connections.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BraraRia;

using GalmeVex;
using Acquire;

namespace ProjectManagement
{
    /// <summary>
    /// Interaction logic for ProjectSelector.xaml
    /// </summary>
    public partial class ProjectSelector : Window
    {
        private string userName = "unknown";
        private GalmeVex.ProjectData selectedProject = null;
        private bool manageMode, isPro;
        /// <summary>
        /// Starting values only. Populate overwrites them through getAcquireDBCredentials before
        /// any connection here is opened.
        /// </summary>
        private string server = "localhost", user = "root", password = "";
        private List<GalmeVex.ProjectData> _projects = new List<GalmeVex.ProjectData>();

        public delegate void EnumProjectCallback(GalmeVex.ProjectData project);
        EnumProjectCallback enumProjectCallback = null;

        public ProjectSelector()
        {
            this.InitializeComponent();
            CThemes.setTheme(this);
        }

        public GalmeVex.ProjectData ShowGetProject(Window owner, string prompt, string projectId, bool _manageMode, string _userName, bool _isPro, ref string logMsg, EnumProjectCallback _enumProjectCallback = null)
        {

            this.selectedProject = null;
            // Editing, deleting and adding are offered only when both manage mode is requested and
            // the licence is pro.
            this.manageMode = _manageMode && _isPro;
            this.userName = _userName;
            this.isPro = _isPro;
            this.enumProjectCallback = _enumProjectCallback;


            // Only a visible owner is attached; otherwise the dialog centres on screen.
            if (owner != null && owner.IsVisible)
                this.Owner = owner;
            else
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.btnAdd.Visibility = this.manageMode ? Visibility.Visible : Visibility.Hidden;

            this.lblPrompt.Content = prompt;

            // Populate must run before any database use here, because it fills server, user and
            // password.
            GalmeVex.ProjectData projData = Populate(projectId, true, isPro, ref logMsg);

            if (projData != null)
            {
                // Auto-returned: the window is closed without ever being shown, and the project
                // still gets makeProjectRequirements before being returned.
                this.Close();

                // Make any changes required to project
                CDatabaseConnection db = new CDatabaseConnection(this.server, this.user, this.password, "acquire", 3307);
                if (db.Connect())
                {
                    db.makeProjectRequirements(projData, true);
                }

                return (projData);
            }

            // Blocks until a line's selectedCallback or Cancel closes the window. Only the former
            // sets selectedProject.
            this.ShowDialog();


            // Null after Cancel or a plain close, in which case no database work is done and null
            // is returned.
            if (this.selectedProject != null)
            {
                // Make any changes required to project
                CDatabaseConnection db = new CDatabaseConnection(this.server, this.user, this.password, "acquire", 3307);
                if (db.Connect())
                {
                    db.makeProjectRequirements(this.selectedProject, true);
                }
            }

            return (this.selectedProject);
        }



        /// <summary>
        /// Loads and sorts projects, runs the enumeration callback on every project, then either
        /// returns a project chosen without user input or rebuilds the visible list and returns
        /// null. logMsg always ends up holding a short note on which path was taken. returnIfFound
        /// false, as the edit, delete and new paths pass, skips every auto-return.
        /// </summary>
        private GalmeVex.ProjectData Populate(string projectId, bool returnIfFound, bool isPro, ref string logMsg)
        {
            logMsg = "";

            // Fills the credential fields by ref. Without them nothing is listed and the window's
            // rows are left as they were.
            if (!CDatabaseUtils.getAcquireDBCredentials(ref this.server, ref this.user, ref this.password))
            {
                logMsg = "Unable to get DB Credentials";
                return null;
            }

            CDatabaseConnection db = new CDatabaseConnection(this.server, this.user, this.password, "acquire", 3307);
            // Projects are appended to _projects by GetProjects, and sorting happens only when
            // connecting and fetching both succeed.
            if (db.Connect() && db.GetProjects(this._projects))
            {
                // Non-pro orders by numeric ID, so every ID must parse as an int; for example "9"
                // sorts before "10". Pro orders by name using string comparison.
                if (!isPro)
                    this._projects.Sort((ProjectData a, ProjectData b) => { return (int.Parse(a.ID).CompareTo(int.Parse(b.ID))); });
                else
                    // Standard
                    this._projects.Sort((ProjectData a, ProjectData b) => { return (a.name.CompareTo(b.name)); });
            }
            db.Disconnect();

            // Call client delegate on each project if we have a request
            if (this.enumProjectCallback != null)
            {
                // The callback sees every loaded project, including "@" ones that are later
                // hidden.
                foreach (ProjectData project in this._projects)
                {
                    this.enumProjectCallback(project);
                }
            }




            // An exact ID match wins over every other auto-return, and it applies even to a hidden
            // "@" project.
            if (!String.IsNullOrEmpty(projectId) && returnIfFound)
            {
                foreach (GalmeVex.ProjectData project in this._projects)
                {
                    if (project.ID == projectId)
                    {
                        logMsg = "Passed project auto-returned";
                        return project;
                    }
                }
            }


            // Only return a single project if it is the only project - and only if CTRL is not held
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl)  && this._projects.Count == 1 && returnIfFound)
            {
                // Reached when the list holds exactly one project and neither Ctrl key is down.
                // Holding Ctrl forces the list to be shown.
                logMsg = "Single project auto-returned";
                return this._projects[0];
            }

            // With a non-pro licence and two or more projects, the last one after sorting is
            // returned, which is the highest numeric ID.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl) && this._projects.Count > 1 && returnIfFound && !this.isPro)
            {
                logMsg = "Last project auto-returned in core licence";
                return this._projects[this._projects.Count - 1];
            }


            // Old rows are removed first so that repeated calls do not stack duplicate lines.
            this.projectLines.Children.Clear();

            ProjectLine scrollTo = null;
            int lineIndex = 0;
            int projectIndex = 0;
            foreach (GalmeVex.ProjectData project in this._projects)
            {
                // Hide private projects
                if (project.name.StartsWith("@"))
                    projectIndex++;
                else
                {
                    // lineIndex++ passes the old value for the colour and the incremented one as
                    // the line number. For example, the first row uses getRowColour(0) with
                    // lineNumber 1. Hidden projects do not advance lineIndex, so colours alternate
                    // over visible rows only.
                    ProjectLine ul = new ProjectLine(this.svProjects, this.projectLines, project.ID, CThemes.getRowColour(lineIndex++), this.manageMode, lineIndex);
                    // NaN width lets the row size to the StackPanel instead of a fixed width.
                    ul.Width = double.NaN;

                    ul.lblName.Text = project.name;
                    string notes = project.ID + " - " + project.notes;
                    // Caps the text at 200 characters. A 250-character string becomes its first
                    // 197 characters plus "...", which is 200 in total.
                    ul.lblDescription.Text = (notes.Length <= 200 ? notes : notes.Substring(0, 197) + "...");

                    // Looks the ID up in the current _projects at click time, not at creation.
                    // DialogResult true then ends ShowDialog in ShowGetProject.
                    ul.selectedCallback = new Action<string>((string projectID) =>
                    {
                        foreach (GalmeVex.ProjectData p in this._projects)
                        {
                            if (p.ID == projectID)
                            {
                                this.selectedProject = p;
                                this.DialogResult = true;
                                this.Close();
                                return;
                            }
                        }
                    });

                    ul.deleteCallback = new Action<string>((string projectID) =>
                    {
                        deleteProject(projectID);
                    });

                    ul.editCallback = new Action<string>((string projectID) =>
                    {
                        editProject(projectID);
                    });


                    // This project needs to be scrolled to
                    if (!String.IsNullOrEmpty(projectId) && projectId == project.ID)
                    {
                        // Remembered so that after every row exists the matching row can be
                        // scrolled into view, as newProject relies on.
                        scrollTo = ul;
                    }
                    projectIndex++;
                }
            }

            if (scrollTo != null)
                scrollTo.BringIntoView();

            // Reached after the list is rebuilt, whether or not any row was added.
            logMsg = "No project auto-selected";
            return null;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnNew_Click(object sender, RoutedEventArgs e)
        {
            newProject();
        }

        private void newProject()
        {
            // The ID is generated before the dialog opens so the default folder paths can include
            // it. The paths are formed by plain concatenation, so they rely on root's own trailing
            // separator.
            string pid = CDatabaseUtils.GenerateUniqueProjectID();
            string root = Acquire.ExternalEvents.findAcquireFolder();
            string defaultMediaRoot = root + pid + "\\media\\";
            string defaultHelpersRoot = root + pid + "\\helpers\\";

            ProjectEditDialogue projectEdit = 
                new ProjectEditDialogue("New Project", "Enter details for your new project", 
                "New Project", "Project created by " + this.userName + " on " + DateTime.UtcNow.ToString(), 
                defaultMediaRoot, defaultHelpersRoot);
            projectEdit.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // True only when the user pressed OK, because the dialog sets DialogResult only there.
            if (projectEdit.ShowDialog().Value)
            {
                // User has accepted their new project
                CDatabaseConnection db = new CDatabaseConnection(this.server, this.user, this.password, "acquire", 3307);
                if (db.Connect())
                {
                    // The empty string fills one of CreateProject's arguments that this dialog has
                    // no field for.
                    ProjectData newProject = db.CreateProject(pid, projectEdit.edName.Text, projectEdit.edNotes.Text, projectEdit.edMediaRoot.Text, "", projectEdit.edHelpersRoot.Text);
                    if (newProject != null)
                    {
                        // Repopulate and scroll to the new project
                        string logMsg = "";
                        // Passes the new ID with auto-return off, so the list is rebuilt and the
                        // new row is brought into view rather than returned.
                        this.Populate(newProject.ID, false, this.isPro, ref logMsg);
                    }
                    else
                    {
                        BraraRia.Dialogues.HintBox.Show(
                            "Unable to create a new project at this time.",
                            "Database Error",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error,
                            "", "", "", "", false);
                    }
                    db.Disconnect();
                }
                else
                {
                    BraraRia.Dialogues.HintBox.Show(
                        "Unable to create a new project at this time.",
                        "Database Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error,
                        "", "", "", "", false);
                }
            }
        }

        /// <summary>
        /// Finds the project by ID, prefills the dialog from it, and on OK updates the database and
        /// rebuilds the list. It handles at most one match and returns after it whatever the
        /// outcome.
        /// </summary>
        private void editProject(string projectID)
        {
            foreach (GalmeVex.ProjectData p in this._projects)
            {
                if (p.ID == projectID)
                {

                    ProjectEditDialogue projectEdit =
                        new ProjectEditDialogue("Edit Project", "Edit details of your project", p.name, p.notes, p.mediaRoot, p.helperRoot);

                    projectEdit.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    if (projectEdit.ShowDialog().Value)
                    {
                        // User has accepted their edited project
                        CDatabaseConnection db = new CDatabaseConnection(this.server, this.user, this.password, "acquire", 3307);
                        if (db.Connect())
                        {
                            if (db.UpdateProject(p, projectEdit.edName.Text, projectEdit.edNotes.Text, projectEdit.edMediaRoot.Text, "", projectEdit.edHelpersRoot.Text))
                            {
                                // Repopulate
                                string logMsg = "";
                                // An empty ID means nothing is scrolled to after rebuilding.
                                this.Populate("", false, this.isPro, ref logMsg);
                            }
                            else
                            {
                                BraraRia.Dialogues.HintBox.Show(
                                    "Unable to modify the project at this time.",
                                    "Database Error",
                                    System.Windows.MessageBoxButton.OK,
                                    System.Windows.MessageBoxImage.Error,
                                    "", "", "", "", false);
                            }
                            db.Disconnect();
                        }
                        else
                        {
                            BraraRia.Dialogues.HintBox.Show(
                                "Unable to modify the project at this time.",
                                "Database Error",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Error,
                                "", "", "", "", false);
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Asks for confirmation with the project's name and deletes only on Yes. A failed
        /// connection or delete shows an error and leaves the list unchanged.
        /// </summary>
        private void deleteProject(string projectID)
        {
            foreach (GalmeVex.ProjectData p in this._projects)
            {
                if (p.ID == projectID)
                {

                    if (BraraRia.Dialogues.HintBox.Show(
                        "Are you sure you want to delete this project?\n\n" + p.name + "\n\nWARNING: All project data will be permenently deleted.",
                        "Delete Project",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning,
                        "", "", "", "", false) == System.Windows.MessageBoxResult.Yes)
                    {
                        CDatabaseConnection db = new CDatabaseConnection(this.server, this.user, this.password, "acquire", 3307);
                        if (db.Connect())
                        {
                            if (db.DeleteProject(p.ID))
                            {
                                // Repopulate
                                string logMsg = "";
                                // The list is rebuilt from the database, so the deleted row
                                // disappears and no row is scrolled to.
                                this.Populate("", false, this.isPro, ref logMsg);
                            }
                            else
                            {
                                BraraRia.Dialogues.HintBox.Show(
                                    "Unable delete the project at this time.",
                                    "Database Error",
                                    System.Windows.MessageBoxButton.OK,
                                    System.Windows.MessageBoxImage.Error,
                                    "", "", "", "", false);
                            }
                            db.Disconnect();
                        }
                        else
                        {
                            BraraRia.Dialogues.HintBox.Show(
                                "Unable to delete the project at this time.",
                                "Database Error",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Error,
                                "", "", "", "", false);
                        }
                    }
                    return;
                }
            }
        }
    }
}
