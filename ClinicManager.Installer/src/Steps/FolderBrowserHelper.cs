/*
 * Shows the classic Windows folder-picker dialog through shell32 and returns the chosen
 * file-system path, or null when the user cancels or picks an item with no file-system path. The
 * dialog returns an ID list allocated by the shell, which is converted to a path and then freed
 * with CoTaskMemFree.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ClinicManager.Installer.Steps;

internal static class FolderBrowserHelper
{
    /// <summary>
    /// Combined in BrowseFolder: only file-system folders, the resizable new-style dialog, an edit
    /// box for typing a path, and a status text area.
    /// </summary>
    private const uint BIF_RETURNONLYFSDIRS = 0x0001;
    private const uint BIF_NEWDIALOGSTYLE = 0x0040;
    private const uint BIF_EDITBOX = 0x0010;
    private const uint BIF_STATUSTEXT = 0x0004;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHBrowseForFolder(ref BROWSEINFO lpbi);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHGetPathFromIDList(IntPtr pidl, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder pszPath);

    [DllImport("ole32.dll")]
    private static extern void CoTaskMemFree(IntPtr pv);

    /// <summary>
    /// Field order and sequential layout must match the native structure exactly, because it is
    /// passed by reference to SHBrowseForFolder.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct BROWSEINFO
    {
        public IntPtr hwndOwner;
        public IntPtr pidlRoot;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pszDisplayName;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszTitle;
        public uint ulFlags;
        public IntPtr lpfn;
        public IntPtr lParam;
        public int iImage;
    }

    public static string? BrowseFolder(IntPtr ownerHwnd, string title, string initialPath)
    {
        // The display-name buffer is preallocated with 260 characters, the classic MAX_PATH size,
        // because the native call writes into it.
        var bi = new BROWSEINFO
        {
            hwndOwner = ownerHwnd,
            pidlRoot = IntPtr.Zero,
            pszDisplayName = new string('\0', 260),
            lpszTitle = title,
            ulFlags = BIF_RETURNONLYFSDIRS | BIF_NEWDIALOGSTYLE | BIF_EDITBOX | BIF_STATUSTEXT,
            lpfn = IntPtr.Zero,
            lParam = IntPtr.Zero,
            iImage = 0
        };

        var pidl = SHBrowseForFolder(ref bi);
        // A null ID list means the dialog was cancelled.
        if (pidl == IntPtr.Zero)
            return null;

        try
        {
            var result = new StringBuilder(260);
            if (SHGetPathFromIDList(pidl, result))
            {
                return result.ToString();
            }
            return null;
        }
        finally
        {
            // Runs whether or not the path lookup succeeded, so the shell's allocation is always
            // released.
            CoTaskMemFree(pidl);
        }
    }
}
