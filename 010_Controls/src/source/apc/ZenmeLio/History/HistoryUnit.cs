/*
 * Keeps an undo/redo history of snapshots of either the editor screen's player data or its
 * overlay. The history type is chosen in the constructor, and only the matching list is created
 * and used. Callers record a snapshot with add after an edit. add skips a snapshot whose
 * serialized form equals the one at the cursor, and it drops any redo entries past the cursor
 * before appending. undo and redo move the cursor one step through _do and pass the stored
 * snapshot back to the screen through HistoryCallback, while reset empties the list and seeds it
 * with the current state.
 */
using ZenmeLio.Data;
using ZenmeLio.Editors;
using System.Collections.Generic;

namespace ZenmeLio
{
    public class CHistory
    {
        public enum HistoryType { ctPlayer, ctOverlay};

        HistoryType historyType;
        EditorScreen editorScreen;

        List<CPlayerData> playerHistory;
        List<COverlay> overlayHistory;

        /// <summary>
        /// Cursor into the active list, pointing at the entry the screen last showed or recorded;
        /// entries after it are the available redo steps.
        /// </summary>
        int historyIndex;

        public CHistory(EditorScreen _editorScreen, HistoryType _historyType)
        {
            historyType = _historyType;
            editorScreen = _editorScreen;

            if (historyType == HistoryType.ctPlayer)
                playerHistory = new List<CPlayerData>();

            if (historyType == HistoryType.ctOverlay)
                overlayHistory = new List<COverlay>();
        }

        public void reset()
        {
            if (historyType == HistoryType.ctPlayer)
                playerHistory.Clear();

            if (historyType == HistoryType.ctOverlay)
                overlayHistory.Clear();

            // With the list just cleared, index 0 makes add skip the duplicate check and the trim,
            // so the current state lands as entry 0.
            historyIndex = 0;

            add();
        }

        public void add()
        {
            if (editorScreen != null)
            {
                if (historyType == HistoryType.ctPlayer)
                {
                    // Check to see if there's an item in the history that matches the current item before adding
                    if (historyIndex > -1 && historyIndex < playerHistory.Count && editorScreen.playerData.serialize() == playerHistory[historyIndex].serialize())
                    {
                        return;
                    }

                    // Example: Count 5 and index 2 after two undos gives RemoveRange(3, 2),
                    // dropping entries 3 and 4, so the new snapshot becomes index 3.
                    if (historyIndex < playerHistory.Count - 1)
                    {
                        // If we are deeper in the forward history, remove the later history items before adding this one
                        playerHistory.RemoveRange(historyIndex + 1, playerHistory.Count - (historyIndex + 1));
                    }

                    // A new object is filled by copy, so the list never holds the screen's own
                    // instance.
                    CPlayerData c = new CPlayerData(editorScreen.playerData.parentGroup);
                    c.copy(editorScreen.playerData);
                    playerHistory.Add(c);
                    historyIndex = playerHistory.Count - 1;
                }

                if (historyType == HistoryType.ctOverlay)
                {
                    // Check to see if there's an item in the history that matches the current item before adding
                    if (historyIndex > -1 && historyIndex < overlayHistory.Count && editorScreen.overlay.serialize() == overlayHistory[historyIndex].serialize())
                    {
                        return;
                    }

                    if (historyIndex < overlayHistory.Count - 1)
                    {
                        // If we are deeper in the forward history, remove the later history items before adding this one
                        overlayHistory.RemoveRange(historyIndex + 1, overlayHistory.Count - (historyIndex + 1));
                    }

                    COverlay c = new COverlay(editorScreen.overlay.parent);
                    c.Copy(editorScreen.overlay);
                    overlayHistory.Add(c);
                    historyIndex = overlayHistory.Count - 1;
                }
            }
        }

        public void undo()
        {
            _do(false);
        }

        public void redo()
        {
            _do(true);
        }

        public int HistoryCount()
        {
            if(historyType == HistoryType.ctPlayer)
                return playerHistory.Count;
            if(historyType == HistoryType.ctOverlay)
                return overlayHistory.Count;
            return 0;
        }

        /// <summary>
        /// Index 0 is the oldest recorded state, so undo needs the cursor above it.
        /// </summary>
        public bool UndoAvailable()
        {
            return HistoryCount() > 0 && historyIndex > 0;
        }

        public bool RedoAvailable()
        {
            return HistoryCount() > 0 && historyIndex < HistoryCount() - 1;
        }

        public void _do(bool redo)
        {
            if (editorScreen != null)
            {
                // Example: index 2 with Count 3 gives 1 for undo, but 3 for redo, which fails the
                // range check and leaves everything unchanged.
                int searchIndex = historyIndex + (redo ? 1 : -1);
                if (searchIndex >= 0 && searchIndex < HistoryCount())
                {
                    historyIndex = searchIndex;

                    if (historyType == HistoryType.ctPlayer)
                        editorScreen.HistoryCallback(playerHistory[historyIndex]);

                    if (historyType == HistoryType.ctOverlay)
                        editorScreen.HistoryCallback(overlayHistory[historyIndex]);
                }
            }
        }
    }
}
