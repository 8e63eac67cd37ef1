/*
 * Save modes and a result struct whose Saved, Modified and Cancelled flags all default to false.
 */
namespace ZenmeLio.Data
{
    public enum SaveMode { smSave, smCheck, smSetHash }
    public struct SaveResult { public bool Saved, Modified, Cancelled; }
}
