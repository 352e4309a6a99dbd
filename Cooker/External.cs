/*
 * Gives code outside .NET a COM-visible object with three calls, each requiring a token equal to
 * AppStatus.Unique. Notice passes data on to the owning ExBrowserControl, and SetData and GetData
 * write and read one shared string. A wrong token shows an error box and stops the call there.
 */
using System.Windows;

namespace Cooker
{
    /// <summary>
    /// COM visibility is what lets these public methods be called through COM from outside .NET.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class External
    {
        /// <summary>
        /// Holds only the latest SetData value. It is null until the first SetData call.
        /// </summary>
        string innerData;
        public bool Done;

        readonly ExBrowserControl EBC = null;

        public External(ExBrowserControl ebc)
        {
            EBC = ebc;
        }

        public void Notice(string token, string data)
        {
            if (token != AppStatus.Unique)
            {
                _ = MessageBox.Show(Properties.Resources.JSNoticeToken, Properties.Resources.JSExternal, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            EBC.StartNotice(data);
        }

        public void SetData(string token, string data)
        {
            if (token != AppStatus.Unique)
            {
                _ = MessageBox.Show(Properties.Resources.JSSetDataToken, Properties.Resources.JSExternal, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            innerData = data;
        }

        public string GetData(string token)
        {
            if (token != AppStatus.Unique)
            {
                _ = MessageBox.Show(Properties.Resources.JSGetDataToken, Properties.Resources.JSExternal, MessageBoxButton.OK, MessageBoxImage.Error);
                // A rejected read returns an empty string, never the stored value.
                return string.Empty;
            }
            return innerData;
        }
    }
}
