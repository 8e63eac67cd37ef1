/*
 * Holds one overlay set as an ordered list of media items that belongs to a COverlaysPlayer. A set
 * is built empty, loaded from an XML node, or duplicated from another set, and every item is built
 * with this set as its owner. Editing methods add, duplicate, delete after a confirmation dialog,
 * and reorder items, while the name helpers keep media names unique within the set. The two snap
 * methods run the same steps: take the item's rotated bounds, find the nearest media item or
 * output within a scaled pixel distance, snap to it, undo the rotation, then write rounded x, y, w
 * and h back onto the item.
 */
using System.Collections.Generic;
using System.Windows;
using System.Xml;

using Acquire;

using BraraRia;
using Utils = BraraRia.Utils;
using BraraRia.Configuration;
using BraraRia.Dialogues;


namespace ZenmeLio.Data
{
  // CONTENTS OF AN OVERLAY SET
  public class COverlay : List<COverlayMedia>
  {
    public COverlaysPlayer parent;
    // id cannot be changed in coverlaysplayer as the player keys off id to update xml background against output
    public string id = "";

    /// <summary>
    /// Both player-based constructors make this name unique through the parent, but the XML
    /// constructor and Copy take a name exactly as given.
    /// </summary>
    public string name = "";

    /// <summary>
    /// A new empty set gets a fresh UID, and the parent builds its name from an empty base.
    /// </summary>
    public COverlay(COverlaysPlayer _parent)
    {
      parent = _parent;
      id = Utils.MakeUID();
      name = parent.uniqueOverlayName("");
    }

    /// <summary>
    /// A missing id falls back to a fresh UID. Each "media" child becomes an item in document
    /// order. A null node leaves id and name as empty strings and the list empty.
    /// </summary>
    public COverlay(COverlaysPlayer _parent, XmlNode node)
    {
      parent = _parent;

      if (node != null)
      {
        id = XmlHelper.GetValue(node, "id", Utils.MakeUID());
        name = XmlHelper.GetValue(node, "name", "");

        XmlNodeList nl = node.SelectNodes("media");

        foreach (XmlNode n in nl)
        {
          COverlayMedia media = new COverlayMedia(this, n);
          Add(media);
        }
      }
    }

    /// <summary>
    /// Unlike Copy, this duplicate gets a new id and a name derived from the source name. Each item
    /// is rebuilt through COverlayMedia(this, m), so it belongs to this set.
    /// </summary>
    public COverlay(COverlaysPlayer _parent, COverlay overlay)
    {
      parent = _parent;
      id = Utils.MakeUID();
      name = parent.uniqueOverlayName(overlay.name);

      foreach (COverlayMedia m in overlay)
      {
        COverlayMedia media = new COverlayMedia(this, m);
        Add(media);
      }
    }

    /// <summary>
    /// Keeps the source's parent and id. Clear runs first so that none of this set's old items stay
    /// mixed in with the copied ones.
    /// </summary>
    public void Copy(COverlay overlay)
    {
      parent = overlay.parent;
      id = overlay.id;
      name = overlay.name;

      Clear();

      foreach (COverlayMedia m in overlay)
      {
        COverlayMedia media = new COverlayMedia(this, m);
        Add(media);
      }
    }

    /// <summary>
    /// The int casts truncate toward zero, so a point at 10.7 gives x 10. The new item goes at the
    /// end of the list.
    /// </summary>
    public COverlayMedia AddMedia(Point point, Size size)
    {
      COverlayMedia media = new COverlayMedia(this);

      media.name = uniqueMediaName();

      media.x = (int)point.X;
      media.y = (int)point.Y;
      media.w = (int)size.Width;
      media.h = (int)size.Height;

      Add(media);

      return media;
    }

    /// <summary>
    /// Only x and y are set here; every other value comes from the COverlayMedia copy constructor.
    /// </summary>
    public void CopyMedia(COverlayMedia media, Point point)
    {
      COverlayMedia cmedia = new COverlayMedia(this, media);

      cmedia.x = (int)point.X;
      cmedia.y = (int)point.Y;

      Add(cmedia);
    }

    /// <summary>
    /// The item is removed only on a Yes answer, and the return value tells the caller whether the
    /// list changed.
    /// </summary>
    public bool DeleteMedia(COverlayMedia media)
    {
      if (HintBox.Show("Are you sure you want to delete this media?\n\n" + media.name, "Delete Media", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
      {
        Remove(media);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Moves the item to the end of the list. The item must be in the list, because IndexOf returns
    /// -1 otherwise and RemoveAt then throws.
    /// </summary>
    public void BringMediaToFront(COverlayMedia media)
    {
      int oldIndex = IndexOf(media);
      RemoveAt(oldIndex);
      Add(media);
    }

    /// <summary>
    /// dst is looked up after src is removed, so the shift is already counted. With [A,B,C], moving
    /// A below C removes A to give [B,C], dst is at 1, below makes it 2, and the result is [B,C,A];
    /// moving A above C gives [B,A,C].
    /// </summary>
    public void MoveMedia(COverlayMedia src, COverlayMedia dst, bool below)
    {
      int oldIndex = IndexOf(src);
      RemoveAt(oldIndex);

      int newIndex = IndexOf(dst);

      if (below)
        newIndex += 1;

      Insert(newIndex, src);
    }

    /// <summary>
    /// Names are compared case-insensitively through ToLower. The optional item is skipped even
    /// when its name matches.
    /// </summary>
    public COverlayMedia GetMedia(string name, COverlayMedia ignoreThisMedia = null)
    {
      foreach (COverlayMedia m in this)
        if (name.ToLower() == m.name.ToLower())
          if (m != ignoreThisMedia)
            return m;

      return null;
    }

    /// <summary>
    /// Compares file paths case-insensitively against every other item.
    /// </summary>
    public bool MediaFileUsedElsewhere(COverlayMedia media)
    {
      foreach (COverlayMedia m in this)
        if (m != media)
          if (m.file.ToLower() == media.file.ToLower())
            return true;
      
      return false;
    }

    /// <summary>
    /// A free base name is returned unchanged. Otherwise numbering starts at 1, so an existing
    /// "Logo" gives "Logo (1)", then "Logo (2)", and an empty base gives "Media 1", "Media 2" and
    /// so on.
    /// </summary>
    public string uniqueMediaName(string baseName = "")
    {
      int index = 0;

      if (!string.IsNullOrEmpty(baseName) && !mediaNameExists(baseName))
        return baseName;

      baseName = string.IsNullOrEmpty(baseName) ? "Media {0}" : baseName + " ({0})";

      string name;
      do
      {
        name = string.Format(baseName, ++index);
      } while (mediaNameExists(name));

      return name;
    }

    /// <summary>
    /// This comparison is exact and case-sensitive, unlike GetMedia.
    /// </summary>
    public bool mediaNameExists(string name)
    {
      foreach (COverlayMedia media in this)
        if (media.name == name)
          return true;

      return false;
    }

    /// <summary>
    /// Joins id, name and each item's string with no separators, in list order.
    /// </summary>
    public string serialize()
    {
      string data = "";

      data += id;
      data += name;

      foreach (COverlayMedia media in this)
      {
        data += media.serialize();
      }

      return data;
    }

    /// <summary>
    /// Returns false and leaves the item unchanged when its rotation is not a benchmark angle. The
    /// grip is remapped for the rotation so that sides match the rotated bounds.
    /// </summary>
    public bool snapMedia(COverlayMedia toSnap, double scale, GripType gripType)
    {
      if (!GeometryUtils.IsBenchmarkAngle(toSnap.rotate))
        return false;

      gripType = Utils.GripRotateBenchmark(gripType, toSnap.rotate);

      Side snapSide = Side.left;
      double smallestDistance = 0;
      COverlayMedia snapToMedia = null;

      // The configured snap distance is in screen pixels, so it is divided by scale: 10 pixels at
      // scale 2 become 5 units.
      double snapPixels = CConfigs.SnapPixels / scale;

      Rect fromRect = GeometryUtils.RotateRectBounds(toSnap.rect(), toSnap.rect().TopLeft, toSnap.rotate);
      Rect tmpRect = fromRect;

      // Only the strip along the grabbed side is tested against the other items.
      Rect fromGrip = Utils.SideRect(fromRect, Utils.GripSide(gripType, false));

      foreach (COverlayMedia snap in this)
      {
        if (toSnap == snap)
          continue;

        if (!GeometryUtils.IsBenchmarkAngle(snap.rotate))
          continue;

        Rect snapRect = GeometryUtils.RotateRectBounds(snap.rect(), snap.rect().TopLeft, snap.rotate);

        // ShortestSnapRect updates smallestDistance and snapSide by ref and returns true only for
        // a candidate it accepts. The last accepted candidate is therefore the one kept.
        if (!GeometryUtils.ShortestSnapRect(ref smallestDistance, ref snapSide, fromGrip, snapRect, true, snapPixels, Utils.GripSide(gripType, true)))
          continue;

        // set this item as the closest snap media
        snapToMedia = snap;
      }

      // make sure we snapped to something
      if (snapToMedia == null)
        return false;

      Rect snapToRect = GeometryUtils.RotateRectBounds(snapToMedia.rect(), snapToMedia.rect().TopLeft, snapToMedia.rotate);

      GeometryUtils.SnapRect(ref tmpRect, snapToRect, snapSide, snapPixels, true, gripType == GripType.gripNone);

      // For side grips, the shift that SnapRect applied is turned into a change of width or
      // height. Which edge stays put depends on snapSide.
      if (Utils.GripIsSide(gripType))
      {
        if (snapSide == Side.left)
        {
          double adj = tmpRect.X - fromRect.X;

          tmpRect.X -= adj;
          tmpRect.Width += adj;
        }

        if (snapSide == Side.right)
          tmpRect.Width += fromRect.X - tmpRect.X;

        if (snapSide == Side.top)
        {
          double adj = tmpRect.Y - fromRect.Y;

          tmpRect.Y -= adj;
          tmpRect.Height += adj;
        }

        if (snapSide == Side.bottom)
          tmpRect.Height += fromRect.Y - tmpRect.Y;
      }

      // Each angle uses a different corner of the bounds as the pivot when rotating back by
      // -rotate. Any other angle needs no undo.
      switch (toSnap.rotate)
      {
        case 90:
          {
            tmpRect = GeometryUtils.RotateRectBounds(tmpRect, tmpRect.TopRight, -toSnap.rotate);
            break;
          }

        case 180:
          {
            tmpRect = GeometryUtils.RotateRectBounds(tmpRect, tmpRect.BottomRight, -toSnap.rotate);
            break;
          }

        case 270:
          {
            tmpRect = GeometryUtils.RotateRectBounds(tmpRect, tmpRect.BottomLeft, -toSnap.rotate);
            break;
          }
      }

      // set result on the item we are snapping
      toSnap.x = (int)System.Math.Round(tmpRect.X);
      // Math.Round rounds halves to the nearest even number, so 10.5 becomes 10 and 11.5 becomes
      // 12.
      toSnap.y = (int)System.Math.Round(tmpRect.Y);
      toSnap.w = (int)System.Math.Round(tmpRect.Width);
      toSnap.h = (int)System.Math.Round(tmpRect.Height);
      return true;
    }

    /// <summary>
    /// Follows the same steps as snapMedia, but the targets are output rectangles. It passes false
    /// to ShortestSnapRect and SnapRect, and it uses GripSide(gripType, false) as the target side,
    /// so no self-skip is needed.
    /// </summary>
    public bool snapMediaToOutput(COverlayMedia toSnap, List<COutputData> outputs, double scale, GripType gripType)
    {
      if (!GeometryUtils.IsBenchmarkAngle(toSnap.rotate))
        return false;

      gripType = Utils.GripRotateBenchmark(gripType, toSnap.rotate);

      Side snapSide = Side.left;
      double smallestDistance = 0;
      COutputData snapToOutput = null;

      double snapPixels = CConfigs.SnapPixels / scale;

      Rect fromRect = GeometryUtils.RotateRectBounds(toSnap.rect(), toSnap.rect().TopLeft, toSnap.rotate);
      Rect tmpRect = fromRect;

      Rect fromGrip = Utils.SideRect(fromRect, Utils.GripSide(gripType, false));

      foreach (COutputData snap in outputs)
      {
        if (!GeometryUtils.IsBenchmarkAngle(snap.settings.rotate))
          continue;

        Rect snapRect = GeometryUtils.RotateRectBounds(snap.settings.rect(), snap.settings.rect().TopLeft, snap.settings.rotate);

        if (!GeometryUtils.ShortestSnapRect(ref smallestDistance, ref snapSide, fromGrip, snapRect, false, snapPixels, Utils.GripSide(gripType, false)))
          continue;

        // set this item as the closest snap output
        snapToOutput = snap;
      }

      // make sure we snapped to something
      if (snapToOutput == null)
        return false;

      Rect snapToRect = GeometryUtils.RotateRectBounds(snapToOutput.settings.rect(), snapToOutput.settings.rect().TopLeft, snapToOutput.settings.rotate);

      GeometryUtils.SnapRect(ref tmpRect, snapToRect, snapSide, snapPixels, false, gripType == GripType.gripNone);

      // The side adjustments are mirrored from snapMedia: left and top change only the size, while
      // right and bottom restore the position and change the size.
      if (Utils.GripIsSide(gripType))
      {
        if (snapSide == Side.left)
          tmpRect.Width += fromRect.X - tmpRect.X;

        if (snapSide == Side.right)
        {
          double adj = tmpRect.X - fromRect.X;

          tmpRect.X -= adj;
          tmpRect.Width += adj;
        }

        if (snapSide == Side.top)
          tmpRect.Height += fromRect.Y - tmpRect.Y;

        if (snapSide == Side.bottom)
        {
          double adj = tmpRect.Y - fromRect.Y;

          tmpRect.Y -= adj;
          tmpRect.Height += adj;
        }
      }

      switch (toSnap.rotate)
      {
        case 90:
        {
          tmpRect = GeometryUtils.RotateRectBounds(tmpRect, tmpRect.TopRight, -toSnap.rotate);
          break;
        }

        case 180:
        {
          tmpRect = GeometryUtils.RotateRectBounds(tmpRect, tmpRect.BottomRight, -toSnap.rotate);
          break;
        }

        case 270:
        {
          tmpRect = GeometryUtils.RotateRectBounds(tmpRect, tmpRect.BottomLeft, -toSnap.rotate);
          break;
        }
      }

      // set result on the item we are snapping
      toSnap.x = (int)System.Math.Round(tmpRect.X);
      // The same half-to-even rounding applies here.
      toSnap.y = (int)System.Math.Round(tmpRect.Y);
      toSnap.w = (int)System.Math.Round(tmpRect.Width);
      toSnap.h = (int)System.Math.Round(tmpRect.Height);
      return true;
    }
  }
}
