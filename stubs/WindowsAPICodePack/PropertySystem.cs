// =====================================================================================================
// Name: PropertySystem.cs
// Desc: Stand-in for Microsoft.WindowsAPICodePack.Shell.PropertySystem (not served by any registry): the
//       file properties the suite reads, taken from the file itself (a video's frame size and a media
//       duration through TagLibSharp). What the file can't tell is left without a value.
// =====================================================================================================

using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    public interface IShellProperty
    {
        object ValueAsObject { get; }
    }

    public class ShellProperty<T> : IShellProperty
    {
        public T Value { get; }
        public object ValueAsObject => Value;

        public ShellProperty(T value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// In this stub a key is only a name string, whereas the code pack's PropertyKey holds a format
    /// GUID and a property id.
    /// </summary>
    public readonly record struct PropertyKey(string Name);

    public static class SystemProperties
    {
        public static class System
        {
            public static class Media
            {
                public static readonly PropertyKey Duration = new PropertyKey("System.Media.Duration");
            }
        }
    }

    public class ShellPropertiesSystem
    {
        public ShellProperty<ulong?> Size { get; }
        public ShellProperty<DateTime?> DateModified { get; }
        public ShellProperty<string> FileVersion { get; }
        public VideoProperties Video { get; }
        public ImageProperties Image { get; }

        internal ShellPropertiesSystem(string path, TagLib.Properties media)
        {
            var info = new FileInfo(path);
            Size = new ShellProperty<ulong?>((ulong)info.Length);
            DateModified = new ShellProperty<DateTime?>(info.LastWriteTime);
            FileVersion = new ShellProperty<string>(FileVersionInfo.GetVersionInfo(path).FileVersion);
            Video = new VideoProperties(media);
            BitmapFrame frame = ShellFile.ReadFrame(path);
            Image = new ImageProperties(frame == null ? null : (uint)frame.PixelWidth, frame == null ? null : (uint)frame.PixelHeight);
        }
    }

    public class VideoProperties
    {
        public ShellProperty<uint?> FrameWidth { get; }
        public ShellProperty<uint?> FrameHeight { get; }

        internal VideoProperties(TagLib.Properties media)
        {
            bool known = media != null && media.VideoWidth > 0 && media.VideoHeight > 0;
            FrameWidth = new ShellProperty<uint?>(known ? (uint)media.VideoWidth : null);
            FrameHeight = new ShellProperty<uint?>(known ? (uint)media.VideoHeight : null);
        }
    }

    public class ImageProperties
    {
        public ShellProperty<uint?> HorizontalSize { get; }
        public ShellProperty<uint?> VerticalSize { get; }

        internal ImageProperties(uint? width, uint? height)
        {
            HorizontalSize = new ShellProperty<uint?>(width);
            VerticalSize = new ShellProperty<uint?>(height);
        }
    }
}
