/*
 * Shows a folder picker for a WPF window and returns the chosen path, or null on cancel. Pick
 * creates the shell's file-open dialog through COM, sets its options, title, button label and an
 * optional start folder, shows it owned by the given window, then reads the selected item's path.
 * Any exception on that path is logged and the Windows Forms folder browser is shown instead.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace Miqat
{
    public static class FolderDialog
    {
        /// <summary>
        /// PreserveSig is false, so a failing result is thrown as an exception and sends Pick into
        /// its fallback rather than yielding an empty item.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string path, System.IntPtr bindContext, [MarshalAs(UnmanagedType.LPStruct)] System.Guid iid, out IShellItem shell);

        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        class FileOpenDialogRCW { }

        /// <summary>
        /// COM calls these methods by slot position, so declaration order and count must match the
        /// native table; the argument-less entries only hold places and are not called here.
        /// </summary>
        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IFileOpenDialog
        {
            /// <summary>
            /// Keeps the raw result so a cancel comes back as a non-zero code that Pick turns into
            /// null, instead of an exception.
            /// </summary>
            [PreserveSig]
            int Show(System.IntPtr parent);
            void SetFileTypes();
            void SetFileTypeIndex();
            void GetFileTypeIndex();
            void Advise();
            void Unadvise();
            void SetOptions(uint fos);
            void GetOptions(out uint fos);
            void SetDefaultFolder(IShellItem item);
            void SetFolder(IShellItem item);
            void GetFolder();
            void GetCurrentSelection();
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName();
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
        }

        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItem
        {
            void BindToHandler();
            void GetParent();
            void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
            void GetAttributes();
            void Compare();
        }

        public static string Pick(Window owner, string title, string initial)
        {
            try
            {
                var dialog = (IFileOpenDialog)new FileOpenDialogRCW();
                const uint fos = 0x20 | 0x40 | 0x800;
                dialog.SetOptions(fos);
                dialog.SetTitle(title);
                dialog.SetOkButtonLabel("اختيار هذا المجلد");
                // The start folder is set only for an existing directory; an empty, null or
                // missing path leaves the dialog's own default.
                if (!string.IsNullOrEmpty(initial) && System.IO.Directory.Exists(initial))
                {
                    IShellItem start;
                    SHCreateItemFromParsingName(initial, System.IntPtr.Zero, typeof(IShellItem).GUID, out start);
                    dialog.SetFolder(start);
                }
                if (dialog.Show(new System.Windows.Interop.WindowInteropHelper(owner).Handle) != 0)
                {
                    return null;
                }
                IShellItem result;
                dialog.GetResult(out result);
                string path;
                result.GetDisplayName(0x80058000, out path);
                return path;
            }
            catch (System.Exception ex)
            {
                Store.Log("folder dialog: " + ex.Message);
                // This dialog is not tied to the owner window, and it also yields null unless the
                // user confirms with OK.
                using (var folder = new System.Windows.Forms.FolderBrowserDialog { Description = title, ShowNewFolderButton = false })
                {
                    return folder.ShowDialog() == System.Windows.Forms.DialogResult.OK ? folder.SelectedPath : null;
                }
            }
        }
    }
}
