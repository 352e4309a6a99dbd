/*
 * Gives script code a token-guarded way to write and read text files in one storage folder. It is
 * marked COM-visible so it can be handed to COM clients. Both methods compare the token with
 * `AppStatus.Unique` first, and on a mismatch show an error box and stop. Filenames are reduced to
 * their last component and placed under `AppStatus.JavaScriptStoragePath`. I/O errors are reported
 * with a message box instead of being thrown.
 */
using Rice;
using System;
using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shell;

namespace Cooker
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public class Storage
    {
        public void Write(string token, string filename, string data, bool append)
        {
            // A mismatched token writes nothing and reports nothing back to the caller beyond the
            // message box.
            if (token != AppStatus.Unique)
            {
                System.Windows.MessageBox.Show(Cooker.Properties.Resources.JSWriteToken, Cooker.Properties.Resources.JSStorage, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            try
            {
                // When `append` is true, data goes at the end of an existing file; when it is
                // false, the file is overwritten. Both paths use UTF-8. `MakeFilePath` runs inside
                // the try, so a bad filename is reported like any other write error.
                using (var sw = new System.IO.StreamWriter( MakeFilePath(filename), append, System.Text.Encoding.UTF8))
                {
                    sw.Write(data);
                }
            }
            catch (Exception exc)
            {
                System.Windows.MessageBox.Show(Cooker.Properties.Resources.JSWrite + exc.Message, Cooker.Properties.Resources.JSStorage, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        public string Read(string token, string filename)
        {
            // Stays null on a token mismatch or read error, so callers get null in both cases.
            string rc = null;
            if (token != AppStatus.Unique)
            {
                System.Windows.MessageBox.Show(Cooker.Properties.Resources.JSReadToken, Cooker.Properties.Resources.JSStorage, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return null;
            }
            try
            {
                using (var sr = new System.IO.StreamReader(MakeFilePath(filename), System.Text.Encoding.UTF8))
                {
                    rc = sr.ReadToEnd();
                }
            }
            catch (Exception exc)
            {
                System.Windows.MessageBox.Show(Cooker.Properties.Resources.JSRead + exc.Message, Cooker.Properties.Resources.JSStorage, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            return rc;
        }
        private static String MakeFilePath(string filename)
        {
            System.IO.FileInfo file = new System.IO.FileInfo(filename);
            // `FileInfo.Name` drops any directory part, so "../x/data.txt" becomes "data.txt". The
            // folder path is joined by plain concatenation, so it must end with a directory
            // separator.
            return AppStatus.JavaScriptStoragePath + file.Name;
        }
    }
}
