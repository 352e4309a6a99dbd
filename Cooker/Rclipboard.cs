/*
 * Gives scripts one shared clipboard object that reads and writes text and images through the WPF
 * Clipboard class. Clipboard calls are marshalled onto the main window's UI thread with
 * Dispatcher.Invoke, since WPF clipboard access needs an STA thread. Images cross between the
 * System.Drawing Bitmap that scripts hold and the WPF BitmapSource the clipboard uses, via
 * GetBitmap and ToWPFBitmap. Image writes are retried until a timeout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Rice;

namespace Cooker
{
	public class Rclipboard : Rtype
	{
        public const string TYPENAME = "clipboard";

        /// <summary>
        /// Created lazily by GetSingleton; InstanceGetter and _replica both return this one object,
        /// so every script reference shares it.
        /// </summary>
        private static Rclipboard Singleton;

        private Rclipboard()
		{
			this._typename = TYPENAME;
		}

        public static Rclipboard GetSingleton()
        {
            if (Singleton == null) {
                Singleton = new Rclipboard();
            }
            return Singleton;
        }

        public static Rtype InstanceGetter()
        {
            return GetSingleton();
        }

        public override Rtype _replica(VirtualMachine vm)
        {
            return GetSingleton();

        }

        /// <summary>
        /// Always fitted, since there is no state to set up.
        /// </summary>
        public override Rbool Fitted(VirtualMachine vm)
        {
            return new Rbool(true);
        }

		public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
		{
            return false;
        }

        /// <summary>
        /// No properties are writable, and only ContainsText and ContainsImage can be read.
        /// </summary>
        public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
        {
            return false;
        }

        public override Rtype _getter(string signature, VirtualMachine vm)
        {
            switch (signature)
            {
                case "ContainsText":
                    return new Rbool(App.MainWindow.Dispatcher.Invoke<bool>(() => Clipboard.ContainsText()));
                case "ContainsImage":
                    return new Rbool(App.MainWindow.Dispatcher.Invoke<bool>(() => Clipboard.ContainsImage()));
                default: break;
            }
            return null;
        }

        public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
		{
            switch (signature) {
                case "Clear()": {
                    App.MainWindow.Dispatcher.Invoke(() => {
                        Clipboard.Clear();
                    });
                    return new Rvoid();
                }
                case "GetText()": {
                    // Text is checked first, so an empty clipboard or non-text content yields an
                    // empty Rstring instead of a failed read; the check and the read are two
                    // separate UI-thread calls.
                    if (App.MainWindow.Dispatcher.Invoke<bool>(() => Clipboard.ContainsText()))
                    {
                        string res = App.MainWindow.Dispatcher.Invoke<string>(() => {
                            return Clipboard.GetText();
                        });
                        return new Rstring(res);
                    }
                    return new Rstring();
                }
                case "SetText(string)": {
                    string text = (string)(Rstring)argqueue.Dequeue();
                    // An empty string is ignored, so setting "" leaves the clipboard unchanged
                    // rather than clearing it.
                    if (text.Length > 0) {
                        Utility.SetClipboardText(text, vm);
                    }
                    return new Rvoid();
                }
                case "GetImage()": {
                    // Without image content an empty Rbitmap is returned.
                    if (App.MainWindow.Dispatcher.Invoke<bool>(() => Clipboard.ContainsImage())) {
                        Bitmap res = App.MainWindow.Dispatcher.Invoke<Bitmap>(() => {
                            return this.GetBitmap(Clipboard.GetImage());
                        });
                        return new Rbitmap(res);
                    }
                    return new Rbitmap();
                }
                case "SetImage(bitmap)": {
                    var bmp = (Bitmap)(Rbitmap)argqueue.Dequeue();
                    // A null bitmap is skipped, leaving the clipboard unchanged.
                    if (bmp != null) {
                        App.MainWindow.Dispatcher.Invoke(() => {
                            this.SetClipboardImage(this.ToWPFBitmap(bmp), vm);
                        });
                    }
                    return new Rvoid();
                }
			}
			return null;
		}

        private Bitmap GetBitmap(BitmapSource source)
        {
            // Copies the WPF pixels straight into a 32-bit premultiplied ARGB Bitmap of the same
            // pixel size.
            var bmp = new Bitmap(
              source.PixelWidth,
              source.PixelHeight,
              System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            var data = bmp.LockBits(
              new System.Drawing.Rectangle(System.Drawing.Point.Empty, bmp.Size),
              System.Drawing.Imaging.ImageLockMode.WriteOnly,
              System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            // Int32Rect.Empty copies the whole image, and the buffer size is rows times stride:
            // 100 by 50 pixels at 4 bytes each gives a stride of 400 and 20000 bytes.
            source.CopyPixels(
              Int32Rect.Empty,
              data.Scan0,
              data.Height * data.Stride,
              data.Stride);

            bmp.UnlockBits(data);

            return bmp;
        }

        private BitmapSource ToWPFBitmap(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap creates a GDI bitmap handle that garbage collection does not free; the
            // finally block releases it with DeleteObject even when the conversion throws.
            var hBitmap = bitmap.GetHbitmap();

            BitmapSource source;
            try {
                source = Imaging.CreateBitmapSourceFromHBitmap(
                               hBitmap,
                               IntPtr.Zero,
                               Int32Rect.Empty,
                               BitmapSizeOptions.FromEmptyOptions());
            } finally {
                Win32Api.DeleteObject(hBitmap);
            }

            return source;
        }

        /// <summary>
        /// Retries SetImage after any exception, such as another process holding the clipboard
        /// open, until ClipboardTimeOut milliseconds have passed since the first attempt, then
        /// raises a script exception with the Cooker_CLIPBOARDTimeOut message.
        /// </summary>
        private void SetClipboardImage(BitmapSource bmpsrc, VirtualMachine vm)
        {
            DateTime start = DateTime.Now;

            while (true) {
                try {
                    Clipboard.SetImage(bmpsrc);
                }
                catch {
                    if ((DateTime.Now - start).TotalMilliseconds > AppStatus.ClipboardTimeOut) {
                        throw vm.GetRtypeException(
                            RiceManager.GetMessage("Cooker_CLIPBOARDTimeOut"),
                            "Cooker_CLIPBOARDTimeOut");
                    } else {
                        continue;
                    }
                }
                // Reached only after SetImage succeeds.
                break;
            }
        }
    }
}
