/*
 * Creates a Windows shortcut file by making the shell's ShellLink COM object, setting its target,
 * working directory and description through IShellLinkW, and saving it through IPersistFile. The
 * COM object is released whether or not the save succeeds.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace ClinicManager.Installer.Services;

/// <summary>
/// Writes a Windows `.lnk` shortcut through the shell's ShellLink COM object.
/// </summary>
internal static class ShellLinkWriter
{
    /// <summary>
    /// The GUID is the class id of the shell's ShellLink object; because the class is marked
    /// ComImport, `new ShellLink()` creates that COM object instead of a managed one.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    /// <summary>
    /// Methods are listed in the native vtable order; only the setters below are called.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        /// <summary>
        /// The getters are never called but must stay declared, because each one holds a slot;
        /// removing or reordering any of them would send SetPath and the other setters to the wrong
        /// native method.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    /// <summary>
    /// Returns whether the shortcut file exists after saving; shell errors are thrown to the caller.
    /// </summary>
    public static bool TryCreate(string shortcutPath, string targetPath, string workingDir, string description)
    {
        // The cast asks the COM object for IShellLinkW; if the object does not support it, the
        // cast throws InvalidCastException.
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(targetPath);
            link.SetWorkingDirectory(workingDir);
            link.SetDescription(description);
            ((IPersistFile)link).Save(shortcutPath, true);
        }
        finally
        {
            // The release sits in finally, so the COM object is freed even when a setter or Save
            // throws.
            Marshal.FinalReleaseComObject(link);
        }
        // The result comes from the file system rather than from Save, so a save that returns
        // without writing the file yields false.
        return File.Exists(shortcutPath);
    }
}
