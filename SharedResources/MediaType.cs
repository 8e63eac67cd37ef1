// =====================================================================================================
// Name: MediaType.cs
// Desc: The kinds of media a media selector may offer, as the bits of Utils.FILE_TYPE_*.
// =====================================================================================================

namespace BraraRia
{
    public enum MediaType
    {
        Any = 0,
        Video = 1,
        Image = 2,
        Widget = 4
    }
}
