/*
 * Exposes the browser's cookie store to scripts as one shared `cookiemanager` value. All calls
 * arrive through `_method`, keyed by signature, and read their arguments from the queue in
 * signature order. URL and name arguments are checked first, and a bad one raises a script error.
 * The store is then queried or changed inside `Dispatcher.Invoke` on the browser's UI thread, and
 * the caller blocks on the result. The delete operations then poll the store through
 * `ConfirmDeletion` or `ConfirmCookieDeletion`, so they return only after the browser no longer
 * reports the removed cookies. Cookies returned to scripts are wrapped as `Rcookie` values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Rice;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System.Collections;

namespace Cooker
{
    public class Rcookiemanager : Rtype
    {
        public const String     TYPENAME  = "cookiemanager";
        /// <summary>
        /// The one instance handed out by `InstanceGetter` and `_replica`, created lazily by
        /// `GetSingleton`.
        /// </summary>
        private static Rcookiemanager Singleton;
        private readonly        WebView2        WebView2   = null;
        /// <summary>
        /// Both come from the main window's browser control. Every `CookieManager` call below is
        /// marshalled through this Dispatcher.
        /// </summary>
        private readonly        Dispatcher      Dispatcher = null;

        public Rcookiemanager() : base()
        {
            _typename       = TYPENAME; 
            WebView2        = App.MainWindow.MainExBrowser.Browser;
            Dispatcher      = App.MainWindow.MainExBrowser.Dispatcher;
        }

        /// <summary>
        /// Each request for a new value returns the same shared instance, so the object holds no
        /// per-script state.
        /// </summary>
        public static Rtype InstanceGetter() { return GetSingleton(); }
        public override Rtype _replica(VirtualMachine vm) { return GetSingleton(); }
        public override Rbool Fitted(VirtualMachine vm) { return new Rbool(true); }

        /// <summary>
        /// No constructor, setter or getter signatures are defined, so each of these three reports
        /// no match.
        /// </summary>
        public override bool  _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            switch (signature)
            {
                default: return false;
            }
        }
        public override bool  _setter(string signature, VirtualMachine vm,  Rtype arg)
        {
            switch (signature)
            {
                default: return false;
            }
        }

        public override Rtype _getter(string signature, VirtualMachine vm)
        {
            switch (signature)
            {
                default: return null;
            }
        }

        public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            switch (signature)
            {
                //-----------------------------------
                case "ContainsCookie(string,string)":
                    {
                        // Arguments are URL then name. Both are validated before anything reaches
                        // the UI thread.
                        Rstring a = argqueue.Dequeue() as Rstring;
                        Rstring n = argqueue.Dequeue() as Rstring;
                        string url = a;
                        string name = n;
                        ConfirmUrl(url, vm);
                        ConfirmCookieName(name, vm);

                        // `GetCookiesAsync(url)` returns the cookies that apply to that URL. The
                        // async lambda gives back a Task, and `.Result` below blocks until the
                        // search ends.
                        var task = Dispatcher.Invoke(async () => {
                            var lc = await WebView2.CoreWebView2.CookieManager.GetCookiesAsync(url);
                            foreach (var cookie in lc)
                            {
                                // The name comparison is exact and case-sensitive. It stops at the
                                // first match.
                                if (name == cookie.Name) return new Rbool(true);
                            }
                            return new Rbool(false);
                        });
                        return task.Result;
                    }

                //-----------------------------------
                case "CookieKeys(string)":
                    {
                        Rstring a = argqueue.Dequeue() as Rstring;
                        string  url = a;
                        ConfirmUrl(url, vm);

                        var task = Dispatcher.Invoke(async () => {
                            var result = new List<Rtype>();
                            var lc = await WebView2.CoreWebView2.CookieManager.GetCookiesAsync(url);
                            foreach (var cookie in lc)
                            {
                                // One entry is added per cookie, so a name set on several paths or
                                // domains appears more than once.
                                result.Add(new Rstring(cookie.Name));
                            }
                            return result;
                        });
                        return new Rlist(task.Result, "string", true);
                    }

                //-----------------------------------
                case "SetCookie(cookie)":
                    {
                        Rcookie cookie = argqueue.Dequeue() as Rcookie;
                        Dispatcher.Invoke(() => {
                            // Nothing is polled afterwards; the call returns once
                            // AddOrUpdateCookie has been issued.
                            WebView2.CoreWebView2.CookieManager.AddOrUpdateCookie(cookie);
                        });
                        return new Rvoid();
                    }

                //-----------------------------------
                case "CopyCookie(cookie)":
                    {
                        Rcookie cookie = argqueue.Dequeue() as Rcookie;
                        var task = Dispatcher.Invoke(() => {
                            // The `Rcookie` argument converts implicitly to its wrapped cookie.
                            // The result is a separate object and is not added to the store.
                            return WebView2.CoreWebView2.CookieManager.CopyCookie(cookie);
                        });
                        return new Rcookie(task);
                    }

                //-----------------------------------
                case "CreateCookie(string,string,string,string)":
                    {
                        Rstring nm = argqueue.Dequeue() as Rstring;
                        Rstring vl = argqueue.Dequeue() as Rstring;
                        Rstring dm = argqueue.Dequeue() as Rstring;
                        Rstring pt = argqueue.Dequeue() as Rstring;
                        string name   = nm;
                        string value  = vl;
                        string domain = dm;
                        string path   = pt;
                        var task = Dispatcher.Invoke(() => {
                            // Order is name, value, domain, path. The cookie exists only as an
                            // object until it is passed to `SetCookie` or its own `Set()`.
                            return WebView2.CoreWebView2.CookieManager.CreateCookie(name, value, domain, path);
                        });
                        return new Rcookie(task);
                    }

                //-----------------------------------
                case "DeleteAllCookies()":
                    {
                        Dispatcher.Invoke(()=> {
                            WebView2.CoreWebView2.CookieManager.DeleteAllCookies();
                        });
                        // With no URL and no name, this waits until the store reports no cookies
                        // at all.
                        ConfirmDeletion();
                        return new Rvoid();
                    }


                //-----------------------------------
                case "DeleteCookies(string)":
                    {
                        Rstring a = argqueue.Dequeue() as Rstring;
                        string uri = a;
                        ConfirmUrl(uri, vm);
                        var task = Dispatcher.Invoke(async () => {
                            // Deletes every cookie that applies to the URL. `task.Wait()` blocks
                            // until the loop has run, and `ConfirmDeletion(uri)` then waits until
                            // none remain for that URL.
                            var lc = await WebView2.CoreWebView2.CookieManager.GetCookiesAsync(uri);
                            foreach (var cookie in lc)
                            {
                                WebView2.CoreWebView2.CookieManager.DeleteCookie(cookie);
                            }
                        });
                        task.Wait();
                        ConfirmDeletion(uri);
                        return new Rvoid();
                    }

                //-----------------------------------
                case "DeleteCookie(cookie)":
                    {
                        Rcookie argCookie = argqueue.Dequeue() as Rcookie;

                        var task = Dispatcher.Invoke(async () => {
                            // Searches the whole store for a cookie with the same domain, path and
                            // name as the argument. The one found is deleted, so a value built
                            // with `CreateCookie` but never set still finds its stored
                            // counterpart.
                            var lc = await WebView2.CoreWebView2.CookieManager.GetCookiesAsync(null);
                            CoreWebView2Cookie cwv2c = (CoreWebView2Cookie)argCookie;
                            foreach (var cookie in lc)
                            {
                                if (
                                    (cwv2c.Domain == cookie.Domain) &&
                                    (cwv2c.Path   == cookie.Path  ) &&
                                    (cwv2c.Name   == cookie.Name  )
                                    )
                                {
                                    WebView2.CoreWebView2.CookieManager.DeleteCookie(cookie);
                                    // Only the first match is deleted.
                                    return true;
                                }
                            }
                            return false;
                        });
                        // Polling happens only when something was deleted. Otherwise the script
                        // gets false immediately.
                        if (task.Result)
                        {
                            ConfirmCookieDeletion((CoreWebView2Cookie)argCookie);
                        }
                        return new Rbool(task.Result);
                    }

                //-----------------------------------
                case "DeleteCookies(string,string)":
                    {
                        Rstring a  = argqueue.Dequeue() as Rstring;
                        Rstring nm = argqueue.Dequeue() as Rstring;
                        string uri  = a;
                        string name = nm;
                        ConfirmUrl(uri, vm);
                        ConfirmCookieName(name, vm);
                        // Same as the one-argument form, but only cookies with this exact name are
                        // deleted. The poll waits only for that name to disappear from the URL's
                        // cookies.
                        var task = Dispatcher.Invoke(async () => {
                            var lc = await WebView2.CoreWebView2.CookieManager.GetCookiesAsync(uri);
                            foreach (var cookie in lc)
                            {
                                if (name == cookie.Name)
                                {
                                    WebView2.CoreWebView2.CookieManager.DeleteCookie(cookie);
                                }
                            }
                        });
                        task.Wait();
                        ConfirmDeletion(uri, name);
                        return new Rvoid();
                    }

                //-----------------------------------
                case "GetAllCookies()":
                    {
                        var task = Dispatcher.Invoke(async () => {
                            // A null URL returns every cookie in the store. Each one is wrapped as
                            // a fitted `Rcookie`.
                            var lc = await WebView2.CoreWebView2.CookieManager.GetCookiesAsync(null);
                            var lr = new List<Rtype>();
                            foreach (var cookie in lc) { lr.Add(new Rcookie(cookie)); }
                            return lr;
                        });
                        return new Rlist(task.Result, "cookie", true);
                    }

                //-----------------------------------
                case "GetCookies(string)":
                    {
                        Rstring a = argqueue.Dequeue() as Rstring;
                        string uri = a;
                        ConfirmUrl(uri, vm);

                        var task = Dispatcher.Invoke(async () => {
                            // Returns every cookie that applies to the URL, or an empty list when
                            // none do.
                            var lc = await WebView2.CoreWebView2.CookieManager.GetCookiesAsync(uri);
                            var lr = new List<Rtype>();
                            foreach (var cookie in lc) { lr.Add(new Rcookie(cookie)); }
                            return lr;
                        });
                        return new Rlist(task.Result, "cookie", true);
                    }

                //-----------------------------------
                case "GetCookies(string,string)":
                    {
                        Rstring a  = argqueue.Dequeue() as Rstring;
                        Rstring nm = argqueue.Dequeue() as Rstring;
                        string uri  = a;
                        string name = nm;
                        ConfirmUrl(uri, vm);
                        ConfirmCookieName(name, vm);

                        var task = Dispatcher.Invoke(async () => {
                            var lc = await WebView2.CoreWebView2.CookieManager.GetCookiesAsync(uri);
                            var lr = new List<Rtype>();
                            foreach (var cookie in lc)
                            {
                                // Keeps every cookie with this exact name. Several can match when
                                // paths or domains differ.
                                if (name == cookie.Name)
                                {
                                    lr.Add(new Rcookie(cookie));
                                }
                            }
                            return lr;
                        });
                        return new Rlist(task.Result, "cookie", true);
                    }

                //-----------------------------------
                default: return null;
            }
        }

        //---------------------------------------------------------------------

        private void ConfirmUrl(string uri, VirtualMachine vm)
        {
            try
            {
                // `new Uri` throws for relative or malformed strings; for example, "example.com"
                // without a scheme fails. Any such exception becomes the
                // `Cooker_CookiemanagerNotUrl` script error.
                Uri tmp = new Uri(uri);
            }
            catch
            {
                throw vm.GetRtypeException(RiceManager.GetMessage("Cooker_CookiemanagerNotUrl"), "Cooker_CookiemanagerNotUrl");
            }
        }

        private void ConfirmCookieName(string name, VirtualMachine vm)
        {
            // Null or empty names are rejected. Names made only of spaces pass.
            if (string.IsNullOrEmpty(name))
            {
                throw vm.GetRtypeException(RiceManager.GetMessage("Cooker_CookiemanagerNotName"), "Cooker_CookiemanagerNotName");
            }
        }

        private void ConfirmDeletion(string uri = null, string name = null)
        {
            // Polls until the deletion shows. An empty result always ends the wait. Without a
            // name, any remaining cookie keeps it waiting. With a name, only a cookie of that name
            // does: a URL left with cookies "a" and "b" passes when waiting on "sid". Between
            // passes it calls `Utility.Delay(1)`, with no limit on passes.
            for (; ; ) {
                var task = Dispatcher.Invoke(async ()=> 
                {
                    var lc = await WebView2.CoreWebView2.CookieManager.GetCookiesAsync(uri);
                    if (0 == lc.Count) return true;

                    if (string.IsNullOrEmpty(name)) return false;


                    foreach (var cookie in lc)
                    {
                        if (name == cookie.Name) return false;
                    }
                    return true;
                });
                if (task.Result)return;
                Utility.Delay(1);
            }
        }
        private void ConfirmCookieDeletion(CoreWebView2Cookie cwv2c)
        {
            for (; ; )
            {
                // Same domain, path and name test as in `DeleteCookie`, run over the whole store.
                // It repeats until no cookie matches or the store is empty.
                var task = Dispatcher.Invoke(async () => {
                    var lc = await WebView2.CoreWebView2.CookieManager.GetCookiesAsync(null);
                    if (0 == lc.Count) return true;
                    
                    foreach (var cookie in lc)
                    {
                        if (
                            (cwv2c.Domain == cookie.Domain) &&
                            (cwv2c.Path   == cookie.Path  ) &&
                            (cwv2c.Name   == cookie.Name  )
                            )
                        {
                            return false;
                        }
                    }
                    return true;
                });
                if (task.Result)return;
                Utility.Delay(1);
            }
        }

        //---------------------------------------------------------------------
        private static Rcookiemanager GetSingleton()
        {
            // Created on first use, after the main window's browser exists, because the
            // constructor reads it.
            if (Singleton == null)
            {
                Singleton = new Rcookiemanager();
            }
            return Singleton;
        }
    }
}
