/*
 * Wraps one WebView2 cookie object as a script-visible `cookie` value, and runs every read or
 * write of it on the browser's UI thread through `Browser.Dispatcher.Invoke`. A value starts
 * empty. It becomes usable ("fitted") either through the four-string `cookie(...)` constructor
 * signature, which asks the browser's `CookieManager` to create the object, or by being built
 * around an existing `CoreWebView2Cookie`, as `Rcookiemanager` does. Property setters change only
 * this object; `Set()` writes its current state into the browser's cookie store. `Delete()`
 * removes it and then polls the store until the cookie is gone.
 */
using System;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using Rice;
using System.Collections.Generic;

namespace Cooker
{
    public class Rcookie : Rtype
    {
        public const String  TYPENAME = "cookie";
        /// <summary>
        /// Null until fitted. Every setter, getter and method below dereferences it, so they need a
        /// fitted cookie.
        /// </summary>
        private CoreWebView2Cookie Cookie = null;
        /// <summary>
        /// Taken from the main window when the object is built. Its Dispatcher is the thread every
        /// cookie and CookieManager call below runs on.
        /// </summary>
        private readonly WebView2  Browser = App.MainWindow.MainExBrowser.Browser;

        public Rcookie() : base()
        {
            _typename = TYPENAME;
        }
        public Rcookie(CoreWebView2Cookie cookie) : this()
        {
            Cookie = cookie;
        }

        public static  Rtype InstanceGetter() { return new Rcookie(); }
        /// <summary>
        /// Returns a new empty value, not one that wraps the same cookie.
        /// </summary>
        public override Rtype _replica(VirtualMachine vm) { return new Rcookie(); }
        /// <summary>
        /// True once a cookie object is attached, by either constructor path.
        /// </summary>
        public override Rbool Fitted(VirtualMachine vm) { return new Rbool(Cookie != null); }


        /// <summary>
        /// Lets an `Rcookie` be passed wherever a `CoreWebView2Cookie` is expected, as the cookie
        /// manager's `SetCookie` and `CopyCookie` do.
        /// </summary>
        public static implicit operator CoreWebView2Cookie(Rcookie rc)
        {
            return rc.Cookie;
        }
        public CoreWebView2Cookie Entity
        {
            get
            {
                return Cookie;
            }
        }

        public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            // Invoke runs the switch synchronously on the UI thread and hands its bool back to the
            // caller.
            return Browser.Dispatcher.Invoke(() => {
                switch (signature)
                {
                    case "cookie(string,string,string,string)":
                        {
                            Rstring a = argqueue.Dequeue() as Rstring;
                            Rstring b = argqueue.Dequeue() as Rstring;
                            Rstring c = argqueue.Dequeue() as Rstring;
                            Rstring d = argqueue.Dequeue() as Rstring;
                            string name   = a;
                            string value  = b;
                            string domain = c;
                            string path   = d;
                            // Arguments are read in signature order: name, value, domain, path.
                            // The result is only an object. It enters the store when `Set()` or
                            // the manager's `SetCookie` is called.
                            Cookie = Browser.CoreWebView2.CookieManager.CreateCookie(name, value, domain, path);
                            return true;
                        }

                    default: return false;
                }
            });
        }

        public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
        {
            return Browser.Dispatcher.Invoke(()=> {
                switch (signature)
                {
                    case "Expires(string)":
                        // Parses with the current culture, so an unparsable string throws
                        // `FormatException`.
                        Cookie.Expires  = DateTime.Parse((Rstring)arg);
                        return true;

                    case "IsHttpOnly(bool)":
                        Cookie.IsHttpOnly = (Rbool)arg;
                        return true;

                    case "IsSecure(bool)":
                        Cookie.IsSecure = (Rbool)arg;
                        return true;


                    case "SameSite(string)":
                        // The accepted names match the enum names that the `SameSite` getter
                        // returns, so reading "Lax" and writing it back round-trips. Any other
                        // string raises the `Cooker_Rcookie01` error.
                        switch ((Rstring)arg)
                        {
                            case "Lax"   : Cookie.SameSite = CoreWebView2CookieSameSiteKind.Lax   ; break;
                            case "None"  : Cookie.SameSite = CoreWebView2CookieSameSiteKind.None  ; break;
                            case "Strict": Cookie.SameSite = CoreWebView2CookieSameSiteKind.Strict; break;
                            default:
                                throw vm.GetRtypeException(RiceManager.GetMessage("Cooker_Rcookie01"), "Cooker_Rcookie01");
                        }
                        return true;

                    case "Value(string)":
                        Cookie.Value = (Rstring)arg;
                        return true;

                    default: return false;
                }
            });
        }

        public override Rtype _getter(string signature, VirtualMachine vm)
        {
            return Browser.Dispatcher.Invoke<Rtype>(() => {
                switch (signature)
                {
                    case "Domain"     : return new Rstring(Cookie.Domain);
                    // Formats with `DateTime.ToString()`, in the current culture, which the
                    // `Expires` setter can parse back.
                    case "Expires"    : return new Rstring(Cookie.Expires.ToString());
                    case "IsHttpOnly" : return new Rbool  (Cookie.IsHttpOnly);
                    case "IsSecure"   : return new Rbool  (Cookie.IsSecure);
                    case "IsSession"  : return new Rbool  (Cookie.IsSession);
                    case "Name"       : return new Rstring(Cookie.Name);
                    case "Path"       : return new Rstring(Cookie.Path);
                    case "SameSite"   : return new Rstring(Cookie.SameSite.ToString());
                    case "Value"      : return new Rstring(Cookie.Value);
                    default: return null;
                }
            });
        }

        public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            // The lambda is async, so Invoke returns its Task once the lambda finishes or reaches
            // its first await. `.Result` then blocks the caller until the whole case completes.
            return Browser.Dispatcher.Invoke<System.Threading.Tasks.Task<Rtype>>(async () => {
                switch (signature)
                {
                    case "ToSession()":
                        // Changes only this object; the browser sees it after `Set()`.
                        Cookie.Expires = DateTime.MinValue;
                        return new Rvoid();

                    case "Set()":
                        Browser.CoreWebView2.CookieManager.AddOrUpdateCookie(Cookie);
                        return new Rvoid();

                    case "Delete()":
                        Browser.CoreWebView2.CookieManager.DeleteCookie(Cookie);
                        // Deletion is followed by polling, so the call returns only once the store
                        // no longer lists this cookie.
                        await ConfirmCookieDeletion(Cookie);
                        return new Rvoid();

                    case "Copy()":
                        // Wraps a separate copy, so later setters on the result leave this value
                        // unchanged.
                        return new Rcookie(Browser.CoreWebView2.CookieManager.CopyCookie(Cookie));

                    default: return null;
                }
            }).Result;
        }
        //---------------------------------------------------------------------

        private async System.Threading.Tasks.Task ConfirmCookieDeletion(CoreWebView2Cookie cwv2c)
        {
            // Matches by domain, path and name, not by object identity. Each pass reads every
            // cookie in the store (a null URL). The loop ends when the store is empty or no cookie
            // matches. Otherwise it calls `Utility.Delay(1)` and tries again, with no limit on
            // passes.
            for (; ; )
            {
                var lc = await Browser.CoreWebView2.CookieManager.GetCookiesAsync(null);
                if (0 == lc.Count) return;
                    
                bool deleted = true;
                foreach (var cookie in lc)
                {
                    if (
                        (cwv2c.Domain == cookie.Domain) &&
                        (cwv2c.Path   == cookie.Path  ) &&
                        (cwv2c.Name   == cookie.Name  )
                        )
                    {
                        deleted = false;
                        break;
                    }
                }
                if (deleted) return;
                Utility.Delay(1);
            }
        }
    }
}
