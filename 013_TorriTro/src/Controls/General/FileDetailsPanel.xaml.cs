/*
 * Gathers shell metadata for one file on a worker thread and shows it in a details panel. setFile
 * shows the file name at once, hides the detail rows and, if the file exists, starts a ThreadClass
 * on a new thread. ThreadProc collects type, size, modified date, dimensions, duration and version
 * as strings and passes them to threadCallback. threadCallback moves to the UI thread, drops the
 * result if a different file has been set since, and otherwise shows each row whose value is not
 * empty.
 */
using System;
using System.IO;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace BraraRia.Controls.General
{
	/// <summary>
	/// Carries every detail as display-ready text; an empty string means the value is unknown and
	/// its row is collapsed.
	/// </summary>
	public delegate void ThreadCallback(string fileName, string type, string size, string dateModified, string dimensions, string duration, string version);

	public class ThreadClass
	{
		private string fileName;
		private ThreadCallback callback = null;

		public ThreadClass(string _fileName, ThreadCallback _callback)
		{
			callback = _callback;
			fileName = _fileName;
		}

		/// <summary>
		/// Always calls the callback if one is set, even when the file is missing or reading fails,
		/// so the panel still gets an answer (with empty strings) for each request.
		/// </summary>
		public void ThreadProc()
		{
			string type = "";
			string size = "";
			string dateModified = "";
			string dimensions = "";
			string duration = "";
			string version = "";

			try
			{
				if (File.Exists(fileName))
				{
					ShellFile shellFile = ShellFile.FromFilePath(fileName);
					if (shellFile != null)
					{
						// Builds the type label, e.g. "clip.mp4" gives "MP4", then "MP4 Video
						// File" if Utils.IsVideo accepts it.
						type = Path.GetExtension(fileName).ToUpper().TrimStart('.');
						if (Utils.IsVideo(fileName))
						{
							type += " Video";
						}

						bool isWidget = Utils.IsWidget(fileName);
						if (isWidget)
						{
							type = " Widget";
						}

						type += " File";
					
						// Properties are read one after another, so an exception here (for example
						// a null size) skips all later fields, and the callback reports only what
						// was set before it.
						size = Utils.bytesToSizeString(shellFile.Properties.System.Size.Value.Value);
						dateModified = shellFile.Properties.System.DateModified.Value.ToString();
						if (shellFile.Properties.System.FileVersion.Value != null)
						{
							version = shellFile.Properties.System.FileVersion.Value.ToString();
						}

						// Video frame size is preferred; image pixel size is used only when the
						// file has no video frame width and height, e.g. "1920 x 1080".
						if (shellFile.Properties.System.Video.FrameWidth.Value.HasValue && shellFile.Properties.System.Video.FrameHeight.Value.HasValue)
						{
							dimensions = shellFile.Properties.System.Video.FrameWidth.Value.ToString() + " x " + shellFile.Properties.System.Video.FrameHeight.Value.ToString();
						}
						else if (shellFile.Properties.System.Image.HorizontalSize.Value.HasValue)
						{
							if (shellFile.Properties.System.Image.HorizontalSize.Value.HasValue)
							{
								dimensions = shellFile.Properties.System.Image.HorizontalSize.Value.ToString() + " x " + shellFile.Properties.System.Image.VerticalSize.Value.ToString();
							}
						}

						// System.Media.Duration is in 100-nanosecond units, so dividing by 10000
						// and then 1000 gives whole seconds: 50,000,000 becomes 5. A missing value
						// converts to 0.
						Int64 durationMs = Convert.ToInt64(shellFile.Properties.GetProperty(SystemProperties.System.Media.Duration).ValueAsObject) / 10000 / 1000;
						duration = isWidget ? "" : Utils.durationString(durationMs);
					}
				}
			}
			catch (Exception)
			{
				// File details could not be read; report what was gathered.
			}

			if (callback != null)
			{
				callback(fileName, type, size, dateModified, dimensions, duration, version);
			}
		}
	}

	/// <summary>
	/// Interaction logic for FileDetailsPanel.xaml
	/// </summary>
	public partial class FileDetailsPanel : UserControl
	{
		public string fileName = "";

		public FileDetailsPanel()
		{
			InitializeComponent();
			// An empty name fails File.Exists, so the panel starts with a blank label, hidden
			// details and no worker thread.
			setFile("");
		}

		/// <summary>
		/// Shows a directory summary instead of file details; null or empty becomes "Media", and a
		/// count is added only when above zero, e.g. "Clips (3 files)".
		/// </summary>
		public void setDir(string dir, int fileCount)
		{
			if (string.IsNullOrEmpty(dir))
			{
				dir = "Media";
			}

			hideDetails();
			lFilename.Text = dir;
			if (fileCount > 0)
			{
				lFilename.Text += " (" + fileCount.ToString() + " files)";
			}
		}

		/// <summary>
		/// Each call starts its own thread, so several can run at once; threadCallback keeps only
		/// the result matching the latest fileName.
		/// </summary>
		public void setFile(string _fileName)
		{
			fileName = _fileName;
			hideDetails();
			lFilename.Text = Utils.IsWidget(fileName) ? System.IO.Path.GetFileNameWithoutExtension(fileName) : System.IO.Path.GetFileName(fileName);

			if (File.Exists(fileName))
			{
				ThreadClass tc = new ThreadClass(fileName, threadCallback);
				System.Threading.Thread t = new System.Threading.Thread(tc.ThreadProc);
				t.Start();
			}
		}

		public void setSelected(int count)
		{
			hideDetails();
			lFilename.Text = count.ToString() + " selected";
		}

		void hideDetails()
		{
			spLabels.Visibility = System.Windows.Visibility.Hidden;
			spValues.Visibility = System.Windows.Visibility.Hidden;
		}

		/// <summary>
		/// Runs on the worker thread; Dispatcher.Invoke is required because the panel's controls
		/// may only be touched on the UI thread.
		/// </summary>
		public void threadCallback(string _fileName, string type, string size, string dateModified, string dimensions, string duration, string version)
		{
			// Invoke the control's Dispatcher
			Dispatcher.Invoke(() => {
				// Drops results for a file that is no longer the current one, so a slow earlier
				// thread cannot overwrite newer details.
				if (_fileName == fileName)
				{
					spLabels.Visibility = System.Windows.Visibility.Visible;
					spValues.Visibility = System.Windows.Visibility.Visible;
					vType.Text = type;
					lType.Visibility = string.IsNullOrEmpty(type) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
					vType.Visibility = lType.Visibility;
					vSize.Text = size;
					lSize.Visibility = string.IsNullOrEmpty(size) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
					vSize.Visibility = lSize.Visibility;
					vDateModified.Text = dateModified;
					lDateModified.Visibility = string.IsNullOrEmpty(dateModified) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
					vDateModified.Visibility = lDateModified.Visibility;
					
					vDimensions.Text = dimensions;
					lDimensions.Visibility = string.IsNullOrEmpty(dimensions) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
					vDimensions.Visibility = lDimensions.Visibility;
					vDuration.Text = duration;
					lDuration.Visibility = string.IsNullOrEmpty(duration) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
					vDuration.Visibility = lDuration.Visibility;
					vVersion.Text = version;
					lVersion.Visibility = string.IsNullOrEmpty(version) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
					vVersion.Visibility = lVersion.Visibility;
				}
			});
		}
	}
}
