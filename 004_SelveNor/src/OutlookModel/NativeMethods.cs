/*
 * Gathers the Win32, OLE and MAPI entry points the add-in calls, plus helpers built on them.
 * Window helpers check a handle's owning process, test whether focus is in the Word editor class,
 * and replay Shift+Insert under a half-second re-entry guard kept in two static fields. Drop
 * helpers read either a path list or, when files come only as contents, names parsed from the file
 * group descriptor and bytes fetched per index, wrapped in DroppedFileContents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using SelveNor.DragDropHooks;
using SelveNor.ItemContainers;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace SelveNor.OutlookModel
{
    /// <summary>
    /// Import of native methods to invoke. Some are MAPI methods.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The 32 and 64 variants bind the same MAPI export by its decorated stdcall name and by
        /// its plain name. Binding happens on first call, so only the variant matching the
        /// process's bitness may be called.
        /// </summary>
        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "HrGetOneProp@12")]
        public static extern void HrGetOneProp32(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "HrGetOneProp")]
        public static extern void HrGetOneProp64(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "MAPIFreeBuffer@4")]
        public static extern void MAPIFreeBuffer32(IntPtr lpBuffer);

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "MAPIFreeBuffer")]
        public static extern void MAPIFreeBuffer64(IntPtr lpBuffer);
        
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        /// <summary>
        /// Key-state bit of the left mouse button in a drag-and-drop key state.
        /// </summary>
        public const int MK_LBUTTON = 0x0001;

        private const string WordEditorWindowClass = "_WwG";
        private const byte VK_SHIFT = 0x10;
        private const byte VK_INSERT = 0x2D;
        private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const int PasteReentryMilliseconds = 500;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetProp(IntPtr hWnd, string lpString);

        [DllImport("user32.dll")]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>
        /// Both return an HRESULT as an int, and zero means success, the value
        /// HRESULT_FROM_WIN32.S_OK names.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "RegisterDragDrop")]
        public static extern int OleRegisterDragDrop(IntPtr hwnd, IOleDropTarget target);

        [DllImport("ole32.dll", EntryPoint = "RevokeDragDrop")]
        public static extern int OleRevokeDragDrop(IntPtr hwnd);

        public static bool CheckWindowHandleBelongsToCurrentProcess(IntPtr hwnd)
        {
            // GetWindowThreadProcessId returns 0 for an invalid handle, so a stale handle yields
            // false before any id is compared.
            if (hwnd == IntPtr.Zero || GetWindowThreadProcessId(hwnd, out var processId) == 0)
            {
                return false;
            }
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
            {
                return processId == (uint)process.Id;
            }
        }

        /// <summary>
        /// True when the window with the keyboard focus is Word's editor window (the body of a mail).
        /// </summary>
        public static bool IsInWordEditorByWindowClass()
        {
            // GetFocus sees only windows tied to the calling thread's message queue; focus in
            // another thread's window reads as zero, giving false.
            var focus = GetFocus();
            if (focus == IntPtr.Zero)
            {
                return false;
            }
            var className = new StringBuilder(256);
            // GetClassName returns the copied length, or 0 on failure, which short-circuits to
            // false; the match is exact and case-sensitive.
            return GetClassName(focus, className, className.Capacity) > 0 && className.ToString() == WordEditorWindowClass;
        }

        /// <summary>
        /// Static and unguarded, so one re-entry state is shared by every window in the process.
        /// </summary>
        private static int lastPasteTick;
        /// <summary>
        /// False only before the first InPaste call; InPaste itself never clears it.
        /// </summary>
        private static bool pasteStarted;

        /// <summary>
        /// True while a paste handled less than half a second ago is still under way (its replayed keystroke
        /// comes back to the shortcut); otherwise a new paste starts now.
        /// </summary>
        public static bool InPaste()
        {
            var now = Environment.TickCount;
            // unchecked keeps the gap right when TickCount wraps: with lastPasteTick =
            // int.MaxValue - 100 and now = int.MinValue + 100, the gap is 201 ms, under 500, so it
            // is still the same paste.
            if (pasteStarted && unchecked(now - lastPasteTick) < PasteReentryMilliseconds)
            {
                return true;
            }
            // The timestamp moves only when a new paste starts, so re-entries do not stretch the
            // window: calls at 0, 300 and 600 ms return false, true, false.
            lastPasteTick = now;
            pasteStarted = true;
            return false;
        }

        public static void SendShiftInsert()
        {
            // Shift goes down first and up last, so Shift is held while Insert is pressed and
            // released; Insert also carries the extended-key flag.
            keybd_event(VK_SHIFT, 0, 0, UIntPtr.Zero);
            keybd_event(VK_INSERT, 0, KEYEVENTF_EXTENDEDKEY, UIntPtr.Zero);
            keybd_event(VK_INSERT, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, UIntPtr.Zero);
            keybd_event(VK_SHIFT, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        /// <summary>
        /// True when the dragged data holds files given by their contents rather than by a path (as an
        /// attachment dragged from another mail).
        /// </summary>
        public static bool HasFileData(DataObject dataObj)
        {
            // Either descriptor format, or the contents format alone, is enough; a plain path list
            // is not checked here.
            return dataObj.GetDataPresent(FileGroupDescriptorW) || dataObj.GetDataPresent(FileGroupDescriptor) ||
                   dataObj.GetDataPresent(FileContents);
        }

        private const string FileGroupDescriptorW = "FileGroupDescriptorW";
        private const string FileGroupDescriptor = "FileGroupDescriptor";
        private const string FileContents = "FileContents";

        /// <summary>
        /// The dropped files: those on disk by path, and files given only as contents (named by the file group
        /// descriptor, read per index). Null when the data holds neither.
        /// </summary>
        public static IEnumerable<IOutlookAttachmentSource> GetAllFiles(DataObject dataObj)
        {
            var files = new List<IOutlookAttachmentSource>();
            // A path list wins, and descriptor data is then never read. Paths no longer on disk
            // are skipped, so the result may be empty but is not null.
            if (dataObj.ContainsFileDropList())
            {
                foreach (var path in dataObj.GetFileDropList())
                {
                    if (File.Exists(path))
                    {
                        files.Add(new FileSourceAttachment(new FileInfo(path)));
                    }
                }
                return files;
            }

            // The Unicode descriptor is preferred, and the flag sets the character width used to
            // parse names.
            var unicode = dataObj.GetDataPresent(FileGroupDescriptorW);
            // as yields null both when the format is absent and when its data is not a
            // MemoryStream; either way the method returns null.
            var descriptor = dataObj.GetData(unicode ? FileGroupDescriptorW : FileGroupDescriptor) as MemoryStream;
            if (descriptor == null)
            {
                return null;
            }
            var names = ReadFileGroupDescriptor(descriptor.ToArray(), unicode);
            for (var index = 0; index < names.Count; index++)
            {
                // The name's position doubles as lindex for the contents request, so names and
                // bytes pair by index. A file whose contents come back null is left out.
                var data = ReadFileContents(dataObj, index);
                if (data != null)
                {
                    files.Add(new DroppedFileContents(names[index], data));
                }
            }
            return files;
        }

        /// <summary>
        /// FILEGROUPDESCRIPTOR: a count, then per file a fixed FILEDESCRIPTOR whose name (MAX_PATH characters)
        /// ends it.
        /// </summary>
        private static List<string> ReadFileGroupDescriptor(byte[] data, bool unicode)
        {
            // Each FILEDESCRIPTOR holds 72 bytes of fields before its name, which is MAX_PATH
            // characters wide.
            const int headerSize = 72, maxPath = 260;
            var charSize = unicode ? 2 : 1;
            var names = new List<string>();
            var count = BitConverter.ToInt32(data, 0);
            for (var i = 0; i < count; i++)
            {
                // Skips the four-byte count, the earlier descriptors and this one's fields. For
                // Unicode, the second name starts at 4 + 1 * (72 + 520) + 72 = 668.
                var offset = 4 + i * (headerSize + maxPath * charSize) + headerSize;
                // The name is read at full width and cut at the first null character; ANSI names
                // go through Encoding.Default.
                var name = (unicode ? Encoding.Unicode : Encoding.Default).GetString(data, offset, maxPath * charSize);
                var end = name.IndexOf('\0');
                names.Add(end < 0 ? name : name.Substring(0, end));
            }
            return names;
        }

        private static byte[] ReadFileContents(DataObject dataObj, int index)
        {
            // lindex picks which file's contents to fetch, and the tymed mask accepts either a
            // stream or a global memory handle.
            var format = new ComTypes.FORMATETC
            {
                cfFormat = (short)DataFormats.GetFormat(FileContents).Id,
                dwAspect = ComTypes.DVASPECT.DVASPECT_CONTENT,
                lindex = index,
                tymed = ComTypes.TYMED.TYMED_ISTREAM | ComTypes.TYMED.TYMED_HGLOBAL,
            };
            ((ComTypes.IDataObject)dataObj).GetData(ref format, out var medium);
            try
            {
                // Stream case: the buffer is sized from Stat's byte count and filled by one Read;
                // the null count pointer means the bytes actually read are not reported.
                if (medium.tymed == ComTypes.TYMED.TYMED_ISTREAM)
                {
                    var stream = (ComTypes.IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
                    stream.Stat(out var stat, 1);
                    var buffer = new byte[stat.cbSize];
                    stream.Read(buffer, buffer.Length, IntPtr.Zero);
                    // Releases the runtime wrapper for the stream; the medium's own reference is
                    // dropped by ReleaseStgMedium below.
                    Marshal.ReleaseComObject(stream);
                    return buffer;
                }
                if (medium.tymed == ComTypes.TYMED.TYMED_HGLOBAL)
                {
                    // HGLOBAL case: the size comes from GlobalSize, and bytes are copied while the
                    // block is locked; GlobalUnlock runs even if the copy throws.
                    var size = (int)GlobalSize(medium.unionmember);
                    var pointer = GlobalLock(medium.unionmember);
                    try
                    {
                        var buffer = new byte[size];
                        Marshal.Copy(pointer, buffer, 0, size);
                        return buffer;
                    }
                    finally
                    {
                        GlobalUnlock(medium.unionmember);
                    }
                }
                return null;
            }
            finally
            {
                // Frees the medium on every path, after the bytes are already in a managed array.
                ReleaseStgMedium(ref medium);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern UIntPtr GlobalSize(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref ComTypes.STGMEDIUM pmedium);

        /// <summary>
        /// A dropped file given only by its contents.
        /// </summary>
        private sealed class DroppedFileContents : IOutlookAttachmentSource
        {
            private readonly byte[] _data;
            /// <summary>
            /// Created on first Stream access and reused afterwards, so all readers share one
            /// position.
            /// </summary>
            private MemoryStream _stream;

            public DroppedFileContents(string fileName, byte[] data)
            {
                FileName = fileName;
                _data = data;
            }

            /// <summary>
            /// No file exists on disk for these contents, so the path is null and SaveAsFile writes
            /// the bytes out instead.
            /// </summary>
            public string FilePath => null;
            public string FileName { get; }
            public int Size => _data.Length;
            /// <summary>
            /// Read-only stream over the byte array, which MemoryStream does not copy.
            /// </summary>
            public Stream Stream => _stream ?? (_stream = new MemoryStream(_data, false));

            public void SaveAsFile(string filePath)
            {
                File.WriteAllBytes(filePath, _data);
            }

            public void Dispose()
            {
                _stream?.Dispose();
            }
        }
    }

    /// <summary>
    /// The HRESULT values the drag-and-drop registration checks.
    /// </summary>
    internal enum HRESULT_FROM_WIN32
    {
        S_OK = 0,
    }
}
