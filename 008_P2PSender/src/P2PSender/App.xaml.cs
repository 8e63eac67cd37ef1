/*
 * Keeps only one copy of the app running. Startup tries to create and own a named system mutex and
 * shuts down if another process already holds that name; otherwise it creates the main window.
 * Exit releases the mutex.
 */
using System.Windows;
using System.Threading;

namespace P2P
{
    public partial class App : Application
    {
        static Mutex m_mutex;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            bool createdNew;

            m_mutex = new Mutex(true, "P2PSender", out createdNew);

            if (!createdNew)
            {
                //if our mutex exists, another instance of this app already running, silently exit
                Application.Current.Shutdown();
            }
            else
            {
                Application.Current.MainWindow = new MainWindow();
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                // ReleaseMutex throws if this thread does not own the mutex, and the empty catch
                // lets exit finish anyway.
                if (m_mutex != null) m_mutex.ReleaseMutex();
            }
            catch { }
        }


    }

}
