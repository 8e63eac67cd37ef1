/*
 * Reads a source and a destination media folder from configuration, creates the destination
 * folder, and starts a background thread that polls every 10 ms and restamps lastProcessed once at
 * least 5000 ms have passed.
 */
namespace BraraRia
{
    using System;
    using System.IO;
    using System.Threading;

    using BraraRia.Configuration;

	public class CMediaDownscaler
	{
		int lastProcessed;

		string srcDir			    = "";
		string dstDir			    = "";

		public CMediaDownscaler()
		{
            srcDir = CConfigs.projectMediaDir;
            dstDir = CConfigs.projectMediaRoot + CConfigs.mediaDownscaledFolder;

			Directory.CreateDirectory(dstDir);

			Thread t = new Thread(workThreadProc);
            // A background thread does not keep the process alive when the foreground threads end.
            t.IsBackground = true;
            t.Start();
		}

        public void workThreadProc()
        {
            while (true)
            {
                // The int subtraction of TickCount values wraps, so the 5000 ms gap is still
                // measured correctly after the counter turns negative.
                if (Environment.TickCount - lastProcessed > 5000)
                {
                    lastProcessed = Environment.TickCount;
                }
                Thread.Sleep(10);
            }
        }
	}

}
