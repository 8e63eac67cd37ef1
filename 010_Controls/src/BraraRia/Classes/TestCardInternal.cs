/*
 * Internal test card types: a stage enum, and a record holding an int size and an MD5 string.
 */
namespace BraraRia.Classes
{
    internal enum TestCardStage
    {
        tcsNone, tcsRequestList, tcsAwaitList, tcsSendingFiles, tcsSentFiles
    }

    internal struct TestCardData
    {
        public int size;
        public string md5;
    }
}
