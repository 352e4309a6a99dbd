/*
 * Exposes one WebView2-based browser control to the script virtual machine as the "browser" type.
 * It answers property reads, property writes and method calls that arrive as signature strings.
 * Reads and writes of the WebView2 and of the main window go through the control's
 * Dispatcher.Invoke, which runs the work synchronously on the UI thread and hands any result back
 * to the caller. Navigation methods pick a target control with TargetExBrowserControl, clear its
 * completion flag, start navigation and can then block in WaitNavigationCompleted. Method
 * signatures the switch does not match fall through to registering LoadCompleted or LoadStart
 * handlers.
 */
using Microsoft.Web.WebView2.Core;
using Cooker;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime;
using Rice;
using System.Windows;
using System.Diagnostics;
using System.Text.RegularExpressions;

using System.Threading.Tasks;
using Point = System.Windows.Point;

namespace Cooker
{
	public class Rbrowser : Rtype
	{
		public const string TYPENAME = "browser";
		/// <summary>
		/// Captured once from App.MainWindow when the instance is created; the Top, Left and Height
		/// setters move and resize this window, not the browser control alone.
		/// </summary>
		private readonly MainWindow MainWindow = App.MainWindow;
		private readonly Microsoft.Web.WebView2.Wpf.WebView2 WebView2 = null;
		private readonly ExBrowserControl ExBrowserControl = null;
		private readonly System.Windows.Threading.Dispatcher Dispatcher = null;

		/// <summary>
		/// Binds to the main window's primary browser control.
		/// </summary>
		public Rbrowser()
		{
			this._typename = TYPENAME;
			this.ExBrowserControl = this.MainWindow.MainExBrowser;
			this.WebView2 = this.ExBrowserControl.Browser;
			this.Dispatcher = this.ExBrowserControl.Dispatcher;
		}

		/// <summary>
		/// Binds to a given control, such as a secondary one; the Width setter and the IsMain
		/// getter then depend on which control this is.
		/// </summary>
		public Rbrowser(ExBrowserControl ebc)
		{
			this._typename = TYPENAME;
			this.ExBrowserControl = ebc;
			this.WebView2 = this.ExBrowserControl.Browser;
			this.Dispatcher = this.ExBrowserControl.Dispatcher;
		}

		/// <summary>
		/// Returns the instance the main browser control hands out rather than constructing a new
		/// one.
		/// </summary>
		public static Rtype InstanceGetter()
		{
			return App.MainWindow.MainExBrowser.GetRbrowser();
		}

		/// <summary>
		/// A replica is whatever the bound control returns from GetRbrowser, so copies refer to the
		/// same control.
		/// </summary>
		public override Rtype _replica(VirtualMachine vm)
		{
			return this.ExBrowserControl.GetRbrowser();
		}

		public override Rbool Fitted(VirtualMachine vm)
		{
			return new Rbool(this.ExBrowserControl != null);
		}

		/// <summary>
		/// No constructor signatures are accepted; instances come only from InstanceGetter,
		/// GetRbrowser or a replica.
		/// </summary>
		public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
		{
			return false;
		}

		/// <summary>
		/// Returns false for any signature not listed.
		/// </summary>
		public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
		{
			switch (signature) {
				case "EnableNavigation(bool)": {
					this.Dispatcher.Invoke(() => {
						this.ExBrowserControl.EnableNavigation = (bool)(Rbool)arg;
					});
					return true;
				}
				case "Direction(bool)": {
					this.Dispatcher.Invoke(() => {
						this.ExBrowserControl.Direction = (bool)(Rbool)arg;
					});
					return true;
				}
				case "EnablePopup(bool)": {
					this.ExBrowserControl.EnablePopup = (bool)(Rbool)arg;
					return true;
				}
				case "Top(int)":
				case "Top(real)": {
					double top;
					// The int and real signatures share this case, and the argument's runtime type
					// decides which conversion applies.
					if (arg is Rint) {
						top = (int)(Rint)arg;
					} else {
						top = (double)(Rreal)arg;
					}
					// Moves the window so that the browser's top edge, not the window's, lands at
					// the given screen Y. p.Y - MainWindow.Top is the gap from the window top to
					// the browser top: with the window at 100 and the browser at 130, setting 200
					// puts the window at 170.
					this.Dispatcher.Invoke(() => {
						var p = this.WebView2.PointToScreen(new Point(0.0, 0.0));
						this.MainWindow.Top = top - (p.Y - this.MainWindow.Top);
					});
					return true;
				}
				case "Left(int)":
				case "Left(real)": {
					double left;
					if (arg is Rint) {
						left = (int)(Rint)arg;
					} else {
						left = (double)(Rreal)arg;
					}
					// Same as Top on the X axis: the window's Left is shifted by the gap between
					// its left edge and the browser's left edge.
					this.Dispatcher.Invoke(() => {
						var p = this.WebView2.PointToScreen(new Point(0.0, 0.0));
						this.MainWindow.Left = left - (p.X - this.MainWindow.Left);
					});
					return true;
				}
				case "Height(int)":
				case "Height(real)":	{
					double height;
					if (arg is Rint) {
						height = (int)(Rint)arg;
					} else {
						height = (double)(Rreal)arg;
					}
					this.Dispatcher.Invoke(() => {
						// Keeps the window's non-browser height fixed and resizes the window so
						// the browser gets the requested height: a window of 800 holding a browser
						// of 700 with a request of 500 gives a window of 600.
						this.MainWindow.Height = this.MainWindow.Height - this.WebView2.ActualHeight + height;
					});
					return true;
				}
				case "Width(int)":
				case "Width(real)": {
					double width;
					if (arg is Rint) {
						width = (int)(Rint)arg;
					} else {
						width = (double)(Rreal)arg;
					}
					// Width is not set on the window; the page's column for the main or the
					// secondary browser is resized instead, chosen by IsMain.
					this.Dispatcher.Invoke(() => {
						if (this.ExBrowserControl.IsMain) {
							this.MainWindow.BrowserPage.SetMainWidth(width);
						} else {
							this.MainWindow.BrowserPage.SetSubWidth(width);
						}
					});
					return true;
				}
				case "UserAgent(string)": {
					this.Dispatcher.Invoke(() => {
						this.WebView2.CoreWebView2.Settings.UserAgent = (string)(Rstring)arg;
					});
					return true;
				}
				case "LoadImages(bool)": {
					this.ExBrowserControl.LoadImages = (bool)(Rbool)arg;
					return true;
				}
				case "AddressBar(bool)": {
					this.Dispatcher.Invoke(() => {
						this.ExBrowserControl.AddressBar = (bool)(Rbool)arg;
					});
					return true;
				}
				case "CanExecute(bool)": {
					this.Dispatcher.Invoke(() => {
						this.ExBrowserControl.CanExecute = (bool)(Rbool)arg;
					});
					return true;
				}
				case "IsMuted(bool)": {
					this.Dispatcher.Invoke(() => {
						this.WebView2.CoreWebView2.IsMuted = (bool)(Rbool)arg;
					});
					return true;
				}
			}
			return false;
		}

		public override Rtype _getter(string signature, VirtualMachine vm)
		{
			switch (signature) {
				case "CanGoBack": {
					return new Rbool(this.Dispatcher.Invoke<bool>(() => {
						return this.WebView2.CanGoBack;
					}));
				}
				case "CanGoForward": {
					return new Rbool(this.Dispatcher.Invoke<bool>(() => {
						return this.WebView2.CanGoForward;
					}));
				}
				case "EnableNavigation": {
					return new Rbool(this.ExBrowserControl.EnableNavigation);
				}
				case "Direction": {
					return new Rbool(this.ExBrowserControl.Direction);
				}
				case "EnablePopup": {
					return new Rbool(this.ExBrowserControl.EnablePopup);
				}
				case "UserAgent": {
					return new Rstring(this.Dispatcher.Invoke<string>(() => {
						return this.WebView2.CoreWebView2.Settings.UserAgent;
					}));
				}
				case "Title": {
					return new Rstring(this.Dispatcher.Invoke<string>(() => {
						return this.WebView2.CoreWebView2.DocumentTitle;
					}));
				}
				case "Url": {
					return new Rstring(this.Dispatcher.Invoke<string>(() => {
						return this.WebView2.Source.AbsoluteUri;
					}));
				}
				// Screen position of the browser's top-left corner, the same point the Top and
				// Left setters align.
				case "Top": {
					var dipScreenCoordinate = this.Dispatcher.Invoke<Point>(() => {
						return this.WebView2.PointToScreen(new Point(0.0, 0.0));
					});
					return new Rreal(dipScreenCoordinate.Y);
				}
				case "Left": {
					var dipScreenCoordinate = this.Dispatcher.Invoke<Point>(() => {
						return this.WebView2.PointToScreen(new Point(0.0, 0.0));
					});
					return new Rreal(dipScreenCoordinate.X);
				}
				case "Height": {
					return new Rreal(this.Dispatcher.Invoke<double>(() => {
						return this.WebView2.ActualHeight;
					}));
				}
				case "Width": {
					return new Rreal(this.Dispatcher.Invoke<double>(() => {
						return this.WebView2.ActualWidth;
					}));
				}
				case "IsMain": {
					return new Rbool(this.ExBrowserControl.IsMain);
				}
				case "JSExecutor": {
					return this.ExBrowserControl.GetRjsexecutor();
				}
				case "AddressBar": {
					return new Rbool(this.Dispatcher.Invoke<bool>(() => {
						return this.ExBrowserControl.AddressBar;
					}));
				}
				case "LoadImages": {
					return new Rbool(this.ExBrowserControl.LoadImages);
				}
				case "CanExecute": {
					return new Rbool(this.ExBrowserControl.CanExecute);
				}
				case "IsMuted": {
					return new Rbool(this.Dispatcher.Invoke<bool>(() => {
						return this.WebView2.CoreWebView2.IsMuted;
					}));
				}
			}
			return null;
		}

		public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
		{
			switch (signature) {
				case "LoadUrl(string)":
				case "LoadUrl(string,bool)": {
					// Uri construction throws for a string that is not an absolute URI, before any
					// flag is read or navigation starts.
					var targetUrl = new Uri((string)(Rstring)argqueue.Dequeue());
					bool wait = false;
					// A remaining argument means the (string,bool) signature was used; that bool
					// asks to block until the navigation completes.
					if (argqueue.Count == 1) {
						wait = (bool)(Rbool)argqueue.Dequeue();
					}
					// EnableNavigation and the completion flag come from the control
					// TargetExBrowserControl picks, while Navigate is called on this instance's
					// WebView2.
					var exb = this.TargetExBrowserControl(this.ExBrowserControl);
					if (exb.EnableNavigation) {
						this.Dispatcher.Invoke(() => {
							// The flag is cleared inside the same UI-thread call that starts
							// Navigate, so a wait afterwards observes this navigation rather than
							// an earlier completed one.
							exb.NavigationCompleted = false;
							this.WebView2.CoreWebView2.Navigate(targetUrl.AbsoluteUri);
						});
						if (wait) {
							exb.WaitNavigationCompleted();
						}
					}
					return new Rvoid();
				}
				case "LoadHtml(string)":
				case "LoadHtml(string,bool)": {
					string html = (string)(Rstring)argqueue.Dequeue();
					// Each call writes a new uniquely named file, so pages written earlier stay on
					// disk.
					string filename = Utility.GetUniqueName("loadhtml_") + ".html";
					bool wait = false;
					if (argqueue.Count == 1) {
						wait = (bool)(Rbool)argqueue.Dequeue();
					}
					// The folder combines the dummies path with the current nonce and is created
					// on first use.
					var dirinfo = new DirectoryInfo(AppStatus.DummiesPath + AppStatus.Nonce.ToString());
					if (!dirinfo.Exists) {
						dirinfo.Create();
					}
					var fileinfo = new FileInfo(dirinfo.FullName + @"\" + filename);

					// FileMode.Create truncates any file of the same name; the HTML is written as
					// UTF-8 without a byte order mark.
					var fs = fileinfo.Open(FileMode.Create, FileAccess.Write);
					var htmlbytes = Encoding.UTF8.GetBytes(html);
					fs.Write(htmlbytes, 0, htmlbytes.Length);
					fs.Close();

					// A Uri built from an absolute path is a file URI, which is then navigated to
					// the same way LoadUrl does.
					var uri = new Uri(fileinfo.FullName);

					var exb = this.TargetExBrowserControl(this.ExBrowserControl);
					if (exb.EnableNavigation) {
						this.Dispatcher.Invoke(() => {
							exb.NavigationCompleted = false;
							this.WebView2.CoreWebView2.Navigate(uri.AbsoluteUri);
						});
						if (wait) {
							exb.WaitNavigationCompleted();
						}
					}
					return new Rvoid();
				}
				case "GoBack()":
				case "GoBack(bool)": {
					bool wait = false;
					if (argqueue.Count == 1) {
						wait = (bool)(Rbool)argqueue.Dequeue();
					}
					var exb = this.TargetExBrowserControl(this.ExBrowserControl);
					if (exb.EnableNavigation) {
						// Marked completed first so that, with no history to go back to, nothing
						// starts and the wait below is skipped instead of blocking; only an actual
						// GoBack clears the flag.
						exb.NavigationCompleted = true;
						this.Dispatcher.Invoke(() => {
							if (this.WebView2.CanGoBack) {
								exb.NavigationCompleted = false;
								this.WebView2.GoBack();
							}
						});
						if (wait && (!exb.NavigationCompleted)) {
							exb.WaitNavigationCompleted();
						}
					}
					return new Rvoid();
				}
				case "GoForward()":
				case "GoForward(bool)": {
					bool wait = false;
					if (argqueue.Count == 1) {
						wait = (bool)(Rbool)argqueue.Dequeue();
					}
					var exb = this.TargetExBrowserControl(this.ExBrowserControl);
					if (exb.EnableNavigation) {
						// Same guard as GoBack, checked against forward history.
						exb.NavigationCompleted = true;
						this.Dispatcher.Invoke(() => {
							if (this.WebView2.CanGoForward) {
								exb.NavigationCompleted = false;
								this.WebView2.GoForward();
							}
						});
						if (wait && (!exb.NavigationCompleted)) {
							exb.WaitNavigationCompleted();
						}
					}
					return new Rvoid();
				}
				case "Reload()":
				case "Reload(bool)": {
					bool wait = false;
					if (argqueue.Count == 1) {
						wait = (bool)(Rbool)argqueue.Dequeue();
					}
					var exb = this.TargetExBrowserControl(this.ExBrowserControl);
					if (exb.EnableNavigation) {
						// Reload has no history check, so when navigation is enabled the flag is
						// cleared and a requested wait happens.
						this.Dispatcher.Invoke(() => {
							exb.NavigationCompleted = false;
							this.WebView2.Reload();
						});
						if (wait) {
							exb.WaitNavigationCompleted();
						}
					}
					return new Rvoid();
				}
				// Converts a point in browser coordinates to screen coordinates, returned as a
				// dictionary keyed ScreenX and ScreenY.
				case "PointToScreen(real,real)": {
					var x = (double)(Rreal)argqueue.Dequeue();
					var y = (double)(Rreal)argqueue.Dequeue();
					var dipScreenCoordinate = new Point(0.0, 0.0);
					this.Dispatcher.Invoke(() => {
						dipScreenCoordinate = this.WebView2.PointToScreen(new Point(x, y));
					});
					
					var dic = new Dictionary<string, Rtype>();
					dic.Add("ScreenX", new Rreal(dipScreenCoordinate.X));
					dic.Add("ScreenY", new Rreal(dipScreenCoordinate.Y));
					return new Rdictionary(dic, "real", true);
				}
				// The inverse of PointToScreen: a screen point becomes browser-relative ClientX
				// and ClientY.
				case "PointFromScreen(real,real)": {
					var x = (double)(Rreal)argqueue.Dequeue();
					var y = (double)(Rreal)argqueue.Dequeue();
					var dipClientCoordinate = new Point(0.0, 0.0);
					this.Dispatcher.Invoke(() => {
						dipClientCoordinate = this.WebView2.PointFromScreen(new Point(x, y));
					});
					
					var dic = new Dictionary<string, Rtype>();
					dic.Add("ClientX", new Rreal(dipClientCoordinate.X));
					dic.Add("ClientY", new Rreal(dipClientCoordinate.Y));
					return new Rdictionary(dic, "real", true);
				}
				case "Capture()": {
					using (MemoryStream ms = new MemoryStream()) {
						
						// CapturePreviewAsync is started on the UI thread, but the returned task
						// is waited on by the calling thread, which blocks until the PNG has been
						// written into ms.
						var task = this.Dispatcher.Invoke<Task>(() => {
							return this.WebView2.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
						});
						task.Wait();
						// The Bitmap gets its own stream copy because a GDI+ Bitmap needs its
						// source stream open for its lifetime, and ms is disposed when the using
						// block ends.
						var bitmap = new Bitmap(new MemoryStream(ms.ToArray()));
						
						return new Rbitmap(bitmap);
					}
				}					
			}
			{
				Rclass Class = null;
				Rstring Method = null;
				// Reached for any signature the switch did not handle: ArgumentCheck fills Class
				// and Method from the arguments, and the signature prefix chooses which load event
				// manager the handler joins.
				if (Utility.ArgumentCheck(argqueue, ref Class, ref Method)) {
					Regex regex = new Regex(@"^LoadCompleted\(", RegexOptions.Compiled);
					if (regex.IsMatch(signature)) {
						var eh = new HandlerExecutor(vm, Class, (string)Method, this.ExBrowserControl.LoadCompletedEventManager);
						return eh.Switch;
					}
					regex = new Regex(@"^LoadStart\(", RegexOptions.Compiled);
					if (regex.IsMatch(signature)) {
						var eh = new HandlerExecutor(vm, Class, (string)Method, this.ExBrowserControl.LoadStartEventManager);
						return eh.Switch;
					}
				}
			}
			// Unmatched signatures, or arguments that ArgumentCheck rejects, give null.
			return null;
		}

		/// <summary>
		/// Direction true makes navigation act on this control; false redirects it to the paired
		/// control.
		/// </summary>
		private ExBrowserControl TargetExBrowserControl(ExBrowserControl current)
		{
			if (current.Direction) {
				return current;
			} else {
				return current.Pair;
			}
		}

	}
}
