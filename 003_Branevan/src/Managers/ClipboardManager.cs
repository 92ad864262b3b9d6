/*
 * Puts file paths on the Windows clipboard as a file drop list plus a four-byte "Preferred
 * DropEffect" stream, and reads them back as a copy or move FileOperation for pasting. Each copy
 * or cut replaces the whole clipboard and tells the bottom bar to refresh.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using Branevan.Models;

namespace Branevan.Managers
{
    /// <summary>
    /// Copy and cut through the Windows clipboard: a file drop list, with the "Preferred DropEffect" telling a cut.
    /// </summary>
    public class ClipboardManager
    {
        private const string DropEffect = "Preferred DropEffect";
        /// <summary>
        /// The first byte of the effect stream that marks a cut. GetFileOperation treats any other
        /// value as a copy.
        /// </summary>
        private const byte DropEffectMove = 2;

        public static readonly ClipboardManager Instance = new ClipboardManager();

        private ClipboardManager()
        {
        }

        public void CopyIn(IEnumerable<ISelectable> items) { Put(items.Select(x => x.Path), false); }
        public void CopyIn(FileData file) { Put(new[] { file.Path }, false); }
        public void CutIn(IEnumerable<ISelectable> items) { Put(items.Select(x => x.Path), true); }
        public void CutIn(FileData file) { Put(new[] { file.Path }, true); }

        /// <summary>
        /// What pasting the clipboard does: copy or move its files; the destination is the caller's.
        /// </summary>
        public FileOperation GetFileOperation()
        {
            FileOperation operation = new FileOperation();
            // With no file list on the clipboard, Paths is empty, but Mode is still read from the
            // effect stream.
            operation.Paths = Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().ToArray() : new string[0];
            MemoryStream effect = Clipboard.GetData(DropEffect) as MemoryStream;
            // Missing data, or data that is not a MemoryStream, gives null and therefore a copy.
            // Only the first byte is read, and 2 means move.
            operation.Mode = effect != null && effect.ReadByte() == DropEffectMove ? FileOperationMode.MOVE : FileOperationMode.COPY;
            return operation;
        }

        private void Put(IEnumerable<string> paths, bool cut)
        {
            StringCollection files = new StringCollection();
            files.AddRange(paths.ToArray());
            DataObject data = new DataObject();
            data.SetFileDropList(files);
            // A cut writes 2 as the first of four bytes, a copy writes 5; only a first byte of 2
            // reads back as a move.
            data.SetData(DropEffect, new MemoryStream(new byte[] { cut ? DropEffectMove : (byte)5, 0, 0, 0 }));
            // Passing true asks Windows to keep the data on the clipboard after this program
            // exits.
            Clipboard.SetDataObject(data, true);
            // Null until the main window is assigned, so earlier calls skip the refresh.
            if (Global.MainWindow != null)
                Global.MainWindow.BottomBar.ClipboardChanged();
        }
    }
}
