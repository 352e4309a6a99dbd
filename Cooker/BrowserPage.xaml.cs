/*
 * Code-behind for a page that shows a main and a sub browser side by side. The constructor
 * publishes the page and both controls on the main window and pairs the two controls with each
 * other. It then gives each control its start URL and column width and initializes it. Last, it
 * registers their script objects as the constants MBR, SBR, MJSE and SJSE. SetMainWidth and
 * SetSubWidth give one column a fixed width and let the other take the remaining space.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Rice;

namespace Cooker
{
	public partial class BrowserPage : Page
	{
		public BrowserPage()
		{
			InitializeComponent();
			App.MainWindow.BrowserPage = this;
			App.MainWindow.MainExBrowser = MainExBrowser;
			App.MainWindow.SubExBrowser = SubExBrowser;
			MainExBrowser.IsMain = true;
			// Only the exact culture name ja-JP, in any letter case, picks the Japanese start URL;
			// a neutral culture such as "ja" gets the English one.
			if (CultureInfo.CurrentUICulture.Name.ToLower()=="ja-jp") {
				MainExBrowser.StartURL = AppStatus.MainStartURL_JA_JP;
			} else {
				MainExBrowser.StartURL = AppStatus.MainStartURL_EN_US;
			}
			MainExBrowser.Pair = SubExBrowser;
			ColumnLeft.Width = AppStatus.Main_GridLength;
			MainExBrowser.InitBrowser();
			SubExBrowser.IsMain = false;
			SubExBrowser.StartURL = AppStatus.HomeUrl;
			SubExBrowser.Pair = MainExBrowser;
			ColumnRight.Width = AppStatus.Sub_GridLength;
			SubExBrowser.InitBrowser();
			RiceManager.RegisterConst("MBR", App.MainWindow.MainExBrowser.GetRbrowser);
			RiceManager.RegisterConst("SBR", App.MainWindow.SubExBrowser.GetRbrowser);
			RiceManager.RegisterConst("MJSE", App.MainWindow.MainExBrowser.GetRjsexecutor);
			RiceManager.RegisterConst("SJSE", App.MainWindow.SubExBrowser.GetRjsexecutor);
		}
		public void SetMainWidth(double width)
		{
			// Fixed width is the requested width plus the drop panel; for example, 400 plus a
			// panel of 20 gives 420 pixels, and the right column takes the rest through star
			// sizing.
			ColumnLeft.Width = new GridLength(
				width + AppStatus.DropPanelWidth);
			ColumnRight.Width = new GridLength(1, GridUnitType.Star);
		}
		public void SetSubWidth(double width)
		{
			ColumnRight.Width = new GridLength(
				width + AppStatus.DropPanelWidth);
			ColumnLeft.Width = new GridLength(1, GridUnitType.Star);
		}
	}
}
