/*
 * Keeps the ordered overlays of one player, tied to a COverlaysGroup parent and to the CPlayerData
 * whose id, name, sync value and outputs it forwards. Overlays are appended from XML, created
 * blank, cloned after a chosen overlay, reordered, or deleted after a HintBox confirmation.
 * uniqueOverlayName and overlayNameExists find names not already in use by exact comparison, while
 * GetOverlay looks names up ignoring case.
 */
using System;
using System.Windows;
using System.ComponentModel.Design;
using System.Collections.Generic;
using BraraRia.Shared;
using BraraRia.Dialogues;
using System.Xml;

namespace ZenmeLio.Data
{
    public class COverlaysPlayer : List<COverlay>
    {
        public COverlaysPlayer(COverlaysGroup _parent, CPlayerData _playerData)
        {
            parent = _parent;
            playerData = _playerData;
        }

        //==============================================================================
        public string id()
        {
            return playerData.settings.id;
        }

        //==============================================================================
        public string name()
        {
            return playerData.settings.name;
        }

        //==============================================================================
        public int sync()
        {
            return playerData.settings.sync;
        }

        //==============================================================================
        public List<COutputData> outputs()
        {
            // The player's own list is returned, so changes made through it go straight to the
            // player.
            return playerData.outputs;
        }

        //==============================================================================
        // COverlay
        public void AddOverlays(XmlNode node)
        {
            // A null node adds nothing. Existing overlays are not cleared, so a second call
            // appends the XML overlays again.
            if (node != null)
            {
                // Overlays for this player
                foreach (XmlNode overlayNode in node.SelectNodes("overlay"))
                {
                    // Overlay
                    COverlay overlay = new COverlay(this, overlayNode);
                    Add(overlay);
                }
            }
        }

        //==============================================================================
        public bool addOverlay()
        {
            // A new blank overlay owned by this list is appended at the end, and the method always
            // returns true.
            var playerData = new COverlay(this);
            Add(playerData);

            return true;
        }

        //==============================================================================
        public bool copyOverlay(COverlay overlaySrc, COverlay overlayInsertAfter)
        {
            COverlay overlayNew = new COverlay(this, overlaySrc);
            if (overlayInsertAfter == null)
            {
                // Add the new overlay
                Add(overlayNew);
            }
            else
            {
                // IndexOf returns -1 when the anchor is not in this list, so Insert(0) then puts
                // the copy at the front.
                int index = IndexOf(overlayInsertAfter);
                Insert(index + 1, overlayNew);
            }

            return true;
        }

        //==============================================================================
        public bool deleteOverlay(COverlay overlay)
        {
            // The overlay is removed only when the user answers Yes; otherwise the list is
            // unchanged and false is returned.
            MessageBoxResult result = HintBox.Show("Are you sure you want to delete this overlay?\n\n" + overlay.name, "Delete Overlay", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // Yes
                Remove(overlay);
                return true;
            }

            return false;
        }

        //==============================================================================
        public bool moveOverlay(COverlay overlaySrc, COverlay overlayDst)
        {
            int indexSrc = IndexOf(overlaySrc);
            int indexDst = IndexOf(overlayDst);

            // Bumping the destination when moving backwards makes the source land just after
            // overlayDst in both directions. In [A,B,C], moving C onto A gives indexDst 1, and
            // RemoveAt(2) then Insert(1) produce [A,C,B]. Equal indexes leave the list unchanged
            // and return false.
            if (indexSrc > indexDst)
            {
                ++indexDst;
            }

            if (indexSrc != indexDst)
            {
                RemoveAt(indexSrc);
                Insert(indexDst, overlaySrc);

                return true;
            }

            return false;
        }

        //==============================================================================
        public string uniqueOverlayName(string baseName = "")
        {
            // The counter starts at 0, and the pre-increment below makes 1 the first number tried.
            int i = 0;

            // Use the supplied name if it is unique
            if (!string.IsNullOrEmpty(baseName) && !overlayNameExists(baseName))
            {
                return baseName;
            }

            // Otherwise find a unique default name
            baseName = string.IsNullOrEmpty(baseName) ? "Overlay {0}" : baseName + " ({0})";
            string name;

            do
            {
                // An empty base gives "Overlay 1", then "Overlay 2" if that name is taken. If
                // "Logo" is already taken, the result is "Logo (1)", then "Logo (2)", and so on.
                name = string.Format(baseName, ++i);

            } while (overlayNameExists(name));

            return name;
        }

        //==============================================================================
        public bool overlayNameExists(string name)
        {
            foreach (COverlay overlay in this)
            {
                // The comparison is exact and case-sensitive, so "logo" and "Logo" count as
                // different names here.
                if (overlay.name == name)
                {
                    return true;
                }
            }

            return false;
        }

        //==============================================================================
        public COverlay GetOverlay(string name, COverlay ignoreThisOverlay = null)
        {
            foreach (COverlay overlay in this)
            {
                // The comparison ignores case through ToLower. A match equal to ignoreThisOverlay
                // is skipped and the search continues, so the result is the first other overlay
                // with that name, or null if there is none.
                if (name.ToLower() == overlay.name.ToLower())
                {
                    if (overlay != ignoreThisOverlay)
                    {
                        return overlay;
                    }
                }
            }

            return null;
        }

        // public members
        public CPlayerData playerData;
        public COverlaysGroup parent;
    }
}
