// =====================================================================================================
// Name: ShellFile.cs
// Desc: Stand-in for Microsoft.WindowsAPICodePack.Shell (not served by any registry). Only the members
//       the suite calls: a file's thumbnail and its properties, each read from the file itself (media
//       through TagLibSharp).
// =====================================================================================================

using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum ShellThumbnailFormatOption { Default, ThumbnailOnly, IconOnly }

    public class ShellFile
    {
        public string Path { get; }
        public ShellThumbnail Thumbnail { get; }

        // Read on first use: a thumbnail alone needs none of the file's properties.
        public ShellProperties Properties => m_properties ??= new ShellProperties(Path);
        private ShellProperties m_properties;

        private ShellFile(string path)
        {
            Path = path;
            Thumbnail = new ShellThumbnail(path);
        }

        // Reads a media file's duration and video frame size; null when the file can't be read as media.
        internal static TagLib.Properties ReadMedia(string path)
        {
            try
            {
                using (TagLib.File file = TagLib.File.Create(path))
                {
                    return file.Properties;
                }
            }
            catch
            {
                return null;
            }
        }

        public static ShellFile FromFilePath(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("File not found", path);
            }
            return new ShellFile(path);
        }

        // Reads the pixel size of a picture file; null when the file is not a picture.
        internal static BitmapFrame ReadFrame(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad).Frames[0];
                }
            }
            catch
            {
                return null;
            }
        }
    }

    public class ShellThumbnail
    {
        private const int MediumSize = 96;
        private readonly string m_path;

        public ShellThumbnailFormatOption FormatOption { get; set; }

        internal ShellThumbnail(string path)
        {
            m_path = path;
        }

        // A picture scaled to fit the medium size; otherwise the file's associated icon, unless only a thumbnail is wanted.
        public BitmapSource MediumBitmapSource
        {
            get
            {
                if (FormatOption != ShellThumbnailFormatOption.IconOnly)
                {
                    BitmapFrame frame = ShellFile.ReadFrame(m_path);
                    if (frame != null)
                    {
                        double scale = Math.Min(1.0, (double)MediumSize / Math.Max(frame.PixelWidth, frame.PixelHeight));
                        var thumb = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale));
                        thumb.Freeze();
                        return thumb;
                    }
                }
                if (FormatOption == ShellThumbnailFormatOption.ThumbnailOnly)
                {
                    return null;
                }
                using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(m_path))
                {
                    return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
            }
        }
    }

    public class ShellProperties
    {
        private readonly TagLib.Properties m_media;

        public PropertySystem.ShellPropertiesSystem System { get; }

        internal ShellProperties(string path)
        {
            m_media = ShellFile.ReadMedia(path);
            System = new PropertySystem.ShellPropertiesSystem(path, m_media);
        }

        // Beyond those in System, only the media duration is read from the file: in 100-ns units, as the shell gives it.
        public IShellProperty GetProperty(PropertyKey key)
        {
            bool known = key == SystemProperties.System.Media.Duration && m_media != null && m_media.Duration > TimeSpan.Zero;
            return new ShellProperty<ulong?>(known ? (ulong)m_media.Duration.Ticks : null);
        }
    }
}
