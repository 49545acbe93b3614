/*
 * Writes a list of file paths to the Windows clipboard as CF_HDROP data with a copy drop effect,
 * and reads such a list back. SetFiles packs the paths behind a DROPFILES header and gives each
 * data block to Put, which copies it into movable global memory before handing it to the
 * clipboard. GetFiles asks DragQueryFile for the file count and then for each path in turn. Both
 * methods try to open the clipboard up to five times, 30 ms apart, because another process may
 * hold it, and both close it in a finally block.
 */
namespace HsPuzzleBridge
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    // Puts files on the Windows clipboard the way Explorer would, and reads
    // file lists back from it.
    internal static class FileClipboard
    {
        const uint CF_HDROP = 15;
        const uint GMEM_MOVEABLE = 0x0002;
        const uint DROPEFFECT_COPY = 1;

        [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(IntPtr owner);
        [DllImport("user32.dll")] static extern bool EmptyClipboard();
        [DllImport("user32.dll")] static extern IntPtr SetClipboardData(uint format, IntPtr mem);
        [DllImport("user32.dll")] static extern IntPtr GetClipboardData(uint format);
        [DllImport("user32.dll")] static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll")] static extern bool CloseClipboard();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormat(string name);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr mem);
        [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr mem);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalFree(IntPtr mem);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern uint DragQueryFile(IntPtr drop, uint index, StringBuilder file, uint size);

        public static bool SetFiles(IEnumerable<string> paths)
        {
            StringBuilder list = new StringBuilder();
            // Each path ends with a null character, and one more null ends the list, so paths "a"
            // and "b" give "a\0b\0\0".
            foreach (string path in paths) list.Append(path).Append('\0');
            list.Append('\0');
            byte[] data = Encoding.Unicode.GetBytes(list.ToString());
            // The 20 bytes are the DROPFILES header, with the UTF-16 path list after it. For
            // "a\0b\0\0", 5 chars become 10 bytes, so the buffer is 30 bytes.
            byte[] dropfiles = new byte[20 + data.Length];
            // pFiles at offset 0 gives the offset at which the path list starts, which is right
            // after the header.
            BitConverter.GetBytes(20).CopyTo(dropfiles, 0);
            BitConverter.GetBytes(1).CopyTo(dropfiles, 16); // fWide: UTF-16 paths
            data.CopyTo(dropfiles, 20);
            // This registered format tells Explorer that a paste should copy. If registration
            // returns 0, that format is skipped.
            uint dropEffect = RegisterClipboardFormat("Preferred DropEffect");
            for (int attempt = 0; attempt < 5; attempt++)
            {
                if (!OpenClipboard(IntPtr.Zero)) { Thread.Sleep(30); continue; }
                try
                {
                    // Clears all formats already on the clipboard, so only the ones put here
                    // remain.
                    EmptyClipboard();
                    if (!Put(CF_HDROP, dropfiles)) return false;
                    // A failure here is ignored, because the CF_HDROP data alone still lets a
                    // paste work.
                    if (dropEffect != 0) Put(dropEffect, BitConverter.GetBytes(DROPEFFECT_COPY));
                    return true;
                }
                finally { CloseClipboard(); }
            }
            return false;
        }

        public static List<string> GetFiles()
        {
            List<string> paths = new List<string>();
            // Checking first avoids opening the clipboard when it holds no file list.
            if (!IsClipboardFormatAvailable(CF_HDROP)) return paths;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                if (!OpenClipboard(IntPtr.Zero)) { Thread.Sleep(30); continue; }
                try
                {
                    IntPtr drop = GetClipboardData(CF_HDROP);
                    if (drop == IntPtr.Zero) return paths;
                    // An index of 0xFFFFFFFF makes DragQueryFile return the number of files rather
                    // than a name.
                    uint count = DragQueryFile(drop, 0xFFFFFFFF, null, 0);
                    for (uint i = 0; i < count; i++)
                    {
                        // With a null buffer the call returns the path length without its
                        // terminator, so one extra char is allotted.
                        uint length = DragQueryFile(drop, i, null, 0);
                        StringBuilder file = new StringBuilder((int)length + 1);
                        if (DragQueryFile(drop, i, file, length + 1) > 0) paths.Add(file.ToString());
                    }
                    return paths;
                }
                finally { CloseClipboard(); }
            }
            return paths;
        }

        private static bool Put(uint format, byte[] data)
        {
            // Clipboard data must sit in GMEM_MOVEABLE global memory. The block is filled through
            // a temporary lock.
            IntPtr mem = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)data.Length);
            if (mem == IntPtr.Zero) return false;
            IntPtr dest = GlobalLock(mem);
            Marshal.Copy(data, 0, dest, data.Length);
            GlobalUnlock(mem);
            if (SetClipboardData(format, mem) != IntPtr.Zero) return true;
            GlobalFree(mem); // the clipboard takes ownership only on success
            return false;
        }
    }
}
