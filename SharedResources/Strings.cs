// =====================================================================================================
// Name: Strings.cs
// Desc: The labels the editors put into their messages and menus for the things they edit.
// =====================================================================================================

namespace SharedResources
{
    public static class Strings
    {
        public const string Output = "Output";
        public const string OutputL = "output";
        public const string Outputs = "Outputs";
        public const string OutputsL = "outputs";
        public const string SliceSource = "Slice Source";
        public const string SliceDestination = "Slice Destination";
    }
}
