/*
 * Keeps the ordered list of selected tiles for the main window and raises onChanged with counts
 * after each change. Select and Clear also set IsSelected on the tiles, so the list and the tiles'
 * own flags agree as long as changes go through this class. The two Only checks tell callers
 * whether every selected tile is an unprotected picture or a protected file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Branevan.Cryptography;
using Branevan.Models;
using Branevan.Utils;

namespace Branevan.Managers
{
    /// <summary>
    /// Count covers every selected item. An item that is neither a Folder nor a ThumbControl counts
    /// only here, in neither of the other two.
    /// </summary>
    public class SelectionManagerChangedArgs : EventArgs
    {
        public int Count { get; set; }
        public int FoldersSelected { get; set; }
        public int FilesSelected { get; set; }
    }

    /// <summary>
    /// The tiles selected in the main window.
    /// </summary>
    public class SelectionManager
    {
        public delegate void Changed(object sender, SelectionManagerChangedArgs e);

        public static readonly SelectionManager Instance = new SelectionManager();

        /// <summary>
        /// Raised after each Select, and after Clear unless notify is false.
        /// </summary>
        public event Changed onChanged;

        /// <summary>
        /// Kept in selection order; Get(index) and GetAll follow that order.
        /// </summary>
        private readonly List<ISelectable> selection = new List<ISelectable>();

        private SelectionManager()
        {
        }

        public int Count()
        {
            return selection.Count;
        }

        public List<ISelectable> GetAll()
        {
            // Returns a copy, so callers can iterate while the selection changes.
            return selection.ToList();
        }

        public ISelectable Get(int index)
        {
            // An index out of range throws ArgumentOutOfRangeException.
            return selection[index];
        }

        /// <summary>
        /// Selects the item; without add the selection holds it alone. Selecting a selected item with add unselects it.
        /// </summary>
        public void Select(ISelectable item, bool add)
        {
            if (!add)
            {
                // Clears without notifying, so replacing the selection raises one change event,
                // not two.
                Clear(false);
            }
            else if (selection.Contains(item))
            {
                // This toggles. With {A} selected, Select(B, true) gives {A, B}, then Select(A,
                // true) gives {B}, and Select(C, false) gives {C}.
                item.IsSelected = false;
                selection.Remove(item);
                RaiseChanged();
                return;
            }

            item.IsSelected = true;
            selection.Add(item);
            RaiseChanged();
        }

        public void Clear(bool notify = true)
        {
            // Unmarks each tile before the list is emptied.
            foreach (ISelectable item in selection)
                item.IsSelected = false;
            selection.Clear();
            if (notify)
                RaiseChanged();
        }

        public bool OnlyPicturesSelected()
        {
            // False for an empty selection. Any folder, any non-picture or any protected file also
            // makes it false.
            return selection.Count > 0 && selection.All(x => x is ThumbControl && ImageUtils.IsPicture(x.Path) && !ProtectedFile.IsProtected(x.Path));
        }

        public bool OnlyProtectedSelected()
        {
            // False for an empty selection. True only when every item is a tile whose path ends in
            // ProtectedFile.Extension.
            return selection.Count > 0 && selection.All(x => x is ThumbControl && ProtectedFile.IsProtected(x.Path));
        }

        private void RaiseChanged()
        {
            SelectionManagerChangedArgs e = new SelectionManagerChangedArgs();
            e.Count = selection.Count;
            e.FoldersSelected = selection.Count(x => x is Folder);
            e.FilesSelected = selection.Count(x => x is ThumbControl);
            // Checked for null, because no handler may be attached.
            if (onChanged != null)
                onChanged(this, e);
        }
    }
}
