/*
 * Lets scripts run JavaScript inside the WebView2 browser of one ExBrowserControl, as type
 * "jsexecutor". Instances are bound to a control and handed out by its GetRjsexecutor, defaulting
 * to the main window's main browser. Scripts are sent through JSExecute, which runs
 * ExecuteScriptAsync on the WebView's dispatcher and returns the unescaped JSON result.
 * SyncJSExecute also waits until the page sets the ObjForScripting Done flag, or until a timeout.
 * Script text and data are placed in the ObjForScripting store under the AppStatus.Unique token,
 * and the injected code receives that token as its argument. Signatures that no case handles go on
 * to Notice registration, CallJSFunction, or a call of a page function with the same name.
 */
using Rice;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.Web.WebView2.Wpf;

namespace Cooker
{
    public class Rjsexecutor : Rtype
    {
        public const string TYPENAME = "jsexecutor";

        /// <summary>
        /// Captured when the instance is constructed; the parameterless constructor takes its main
        /// browser from here.
        /// </summary>
        private readonly MainWindow MainWindow = App.MainWindow;

        private readonly WebView2 WebView2 = null;
        private readonly ExBrowserControl ExBrowserControl = null;


        /// <summary>
        /// Binds to the main window's main browser.
        /// </summary>
        public Rjsexecutor()
        {
            _typename = TYPENAME;
            ExBrowserControl = MainWindow.MainExBrowser;
            WebView2 = ExBrowserControl.Browser;
        }

        /// <summary>
        /// Binds to a given browser control, so scripts can target browsers other than the main
        /// one.
        /// </summary>
        public Rjsexecutor(ExBrowserControl ebc)
        {
            _typename = TYPENAME;
            ExBrowserControl = ebc;
            WebView2 = ExBrowserControl.Browser;
        }

        /// <summary>
        /// Asks the main browser control for its executor rather than building one here.
        /// </summary>
        public static Rtype InstanceGetter()
        {
            return App.MainWindow.MainExBrowser.GetRjsexecutor();
        }

        /// <summary>
        /// Obtains the replica from the same browser control, so the copy targets the same browser.
        /// </summary>
        public override Rtype _replica(VirtualMachine vm)
        {
            return ExBrowserControl.GetRjsexecutor();
        }

        public override Rbool Fitted(VirtualMachine vm)
        {
            return new Rbool(ExBrowserControl != null);
        }

        public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            return false;
        }

        public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
        {
            return false;
        }

        public override Rtype _getter(string signature, VirtualMachine vm)
        {
            switch (signature)
            {
                case "ParentBrowser":
                    {
                        return ExBrowserControl.GetRbrowser();
                    }
                case "IsMain":
                    {
                        return new Rbool(ExBrowserControl.IsMain);
                    }
                // Exposes the same token that injected code receives and that keys the
                // ObjForScripting store.
                case "Token":
                    {
                        return new Rstring(AppStatus.Unique);
                    }
            }
            return null;
        }

        public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            switch (signature)
            {
                case "SetJS(string,string)":
                    {
                        // Stores the script text in ObjForScripting under the token. It then runs
                        // the jsc_setjs resource, with the first X3Patt match replaced by
                        // funcName, inside an async function that receives the token. The wait in
                        // SyncJSExecute lets that page code finish before the call returns.
                        string js = (Rstring)argqueue.Dequeue();
                        string funcName = (Rstring)argqueue.Dequeue();
                        if (string.IsNullOrEmpty(js))
                        {
                            throw vm.GetRtypeException(RiceManager.GetMessage("Cooker_EmptyJavaScript"), "Cooker_EmptyJavaScript");
                        }
                        ExBrowserControl.ObjForScripting.SetData(AppStatus.Unique, js);

                        string jsCodeEx = AppStatus.X3Patt.Replace(Resources.jsc_setjs, funcName, 1);

                        string jsCode = "(async function(token) {" + jsCodeEx + "}(\"" + AppStatus.Unique + "\"));";

                        SyncJSExecute(jsCode);

                        return new Rvoid();
                    }

                case "SetJSFromFile(string,string)":
                    {
                        string pathName = (Rstring)argqueue.Dequeue();
                        string funcName = (Rstring)argqueue.Dequeue();

                        // Reads the whole file as UTF-8, then follows the same steps as SetJS.
                        StreamReader sr = new StreamReader(pathName, System.Text.Encoding.UTF8);
                        string js = sr.ReadToEnd();
                        sr.Dispose();

                        if (string.IsNullOrEmpty(js))
                        {
                            throw vm.GetRtypeException(RiceManager.GetMessage("Cooker_EmptyJavaScript"), "Cooker_EmptyJavaScript");
                        }
                        ExBrowserControl.ObjForScripting.SetData(AppStatus.Unique, js);

                        string jsCodeEx = AppStatus.X3Patt.Replace(Resources.jsc_setjs, funcName, 1);

                        string jsCode = "(async function(token) {" + jsCodeEx + "}(\"" + AppStatus.Unique + "\"));";

                        SyncJSExecute(jsCode);

                        return new Rvoid();
                    }

                case "SetSRC(string,string,string)":
                    {
                        string jsId = (Rstring)argqueue.Dequeue();
                        string jsBaseName = (Rstring)argqueue.Dequeue();
                        string pathName = (Rstring)argqueue.Dequeue();

                        // Fills three placeholders of the jsc_setsrc resource. Each Replace call
                        // with count 1 changes only the first match of its pattern. The result is
                        // run without waiting for the page to signal completion.
                        string jsCode = Resources.jsc_setsrc;
                        jsCode = AppStatus.Z3Patt.Replace(jsCode, pathName, 1);
                        jsCode = AppStatus.Y3Patt.Replace(jsCode, jsBaseName, 1);
                        jsCode = AppStatus.X3Patt.Replace(jsCode, jsId, 1);

                        JSExecute(jsCode);

                        return new Rvoid();
                    }

                case "Execute(string)":
                case "Execute(string,bool)":
                    {
                        string js = (Rstring)argqueue.Dequeue();
                        // The second argument is optional and defaults to true; after js is
                        // dequeued, one remaining item means it was supplied.
                        bool embedded = true;
                        if (argqueue.Count == 1)
                        {
                            embedded = (Rbool)argqueue.Dequeue();
                        }
                        if (string.IsNullOrEmpty(js))
                        {
                            throw vm.GetRtypeException(RiceManager.GetMessage("Cooker_EmptyJavaScript"), "Cooker_EmptyJavaScript");
                        }
                        // When Utility.ComplementJS returns false, which may also rewrite js
                        // through ref, embedded code is wrapped in a plain function called with
                        // the token. For example, "return 1+1;" becomes "(function(token) {return
                        // 1+1;}(\"...\"));", and its return value becomes the result.
                        if (Utility.ComplementJS(ref js) == false)
                        {
                            if (embedded == true)
                            {
                                js = "(function(token) {" + js + "}(\"" + AppStatus.Unique + "\"));";
                            }
                        }
                        string ret = JSExecute(js);
                        return new Rstring(ret);
                    }

                case "ExecuteFromFile(string)":
                case "ExecuteFromFile(string,bool)":
                    {
                        string pathName = (Rstring)argqueue.Dequeue();
                        // Reads the whole file as UTF-8, then follows the same steps as Execute.
                        StreamReader sr = new StreamReader(pathName, System.Text.Encoding.UTF8);
                        string js = sr.ReadToEnd();
                        sr.Dispose();

                        bool embedded = true;
                        if (argqueue.Count == 1)
                        {
                            embedded = (Rbool)argqueue.Dequeue();
                        }
                        if (string.IsNullOrEmpty(js))
                        {
                            throw vm.GetRtypeException(RiceManager.GetMessage("Cooker_EmptyJavaScript"), "Cooker_EmptyJavaScript");
                        }
                        if (Utility.ComplementJS(ref js) == false)
                        {
                            if (embedded == true)
                            {
                                js = "(function(token) {" + js + "}(\"" + AppStatus.Unique + "\"));";
                            }
                        }
                        string ret = JSExecute(js);
                        return new Rstring(ret);
                    }

                case "ExistsId(string)":
                    {
                        string id = (Rstring)argqueue.Dequeue();
                        if (string.IsNullOrEmpty(id))
                        {
                            return new Rbool(false);
                        }
                        // The resource with the id put into its first placeholder must evaluate to
                        // true for this to return true; any other result text gives false.
                        string ret = JSExecute(AppStatus.X3Patt.Replace(Resources.jsc_existsid, id, 1));

                        return new Rbool(ret == "true");
                    }

                case "SetData(string)":
                    {
                        // The data travels through the ObjForScripting store rather than being
                        // written into the script text. The jsc_setdata resource then runs with
                        // the token and is awaited like SetJS.
                        string data = (Rstring)argqueue.Dequeue();
                        ExBrowserControl.ObjForScripting.SetData(AppStatus.Unique, data);

                        string jsCode = "(async function(token) {" + Resources.jsc_setdata + "}(\"" + AppStatus.Unique + "\"));";
                        SyncJSExecute(jsCode);

                        return new Rvoid();
                    }

                case "GetData()":
                    {
                        // Reads the store under the token directly, without running any script.
                        return new Rstring(ExBrowserControl.ObjForScripting.GetData(AppStatus.Unique));
                    }
                case "TrimDQ(string)":
                    {
                        string arg = (Rstring)argqueue.Dequeue();
                        if (arg.Length >= 2)
                        {
                            if (arg.StartsWith("\"") && arg.EndsWith("\""))
                            {
                                return new Rstring(arg.Substring(1, arg.Length - 2));
                            }
                        }
                        return new Rstring(arg);
                    }
                case "IsString(string)":
                    {
                        string arg = (Rstring)argqueue.Dequeue();
                        if (arg.Length >= 2)
                        {
                            if (arg.StartsWith("\"") && arg.EndsWith("\""))
                            {
                                return new Rbool(true);
                            }
                        }
                        return new Rbool(false);
                    }
                case "GetTypeName(string)":
                    {
                        string arg = (Rstring)argqueue.Dequeue();
                        // Checks run in order int, long, real, bool, quoted string, and the first
                        // match wins. So "5" is int, "3000000000" is long, "1.5" is real and
                        // "true" is bool.
                        if (int.TryParse(arg, out int _))
                        {
                            return new Rstring("int");
                        }
                        if (long.TryParse(arg, out long _))
                        {
                            return new Rstring("long");
                        }
                        if (double.TryParse(arg, out double _))
                        {
                            return new Rstring("real");
                        }
                        if (bool.TryParse(arg, out bool _))
                        {
                            return new Rstring("bool");
                        }
                        if (arg.StartsWith("\"") && arg.EndsWith("\""))
                        {
                            return new Rstring("string");
                        }
                        return new Rstring("null");
                    }
                case "Parse(string)":
                    {
                        string arg = (Rstring)argqueue.Dequeue();
                        Rpair pair = new Rpair();
                        // Uses the same order as GetTypeName but also returns the parsed value.
                        // The double parse uses the invariant culture, so "1.5" is always read
                        // with a decimal point. For a quoted string the quotes are removed, so
                        // "\"\"" gives an empty string.
                        if (int.TryParse(arg, out int tmpInt))
                        {
                            pair.First = new Rstring("int");
                            pair.Second = new Rint(tmpInt);
                        }
                        else if (long.TryParse(arg, out long tmpLong))
                        {
                            pair.First = new Rstring("long");
                            pair.Second = new Rlong(tmpLong);
                        }
                        else if (double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double tmpDouble))
                        {
                            pair.First = new Rstring("real");
                            pair.Second = new Rreal(tmpDouble);
                        }
                        else if (bool.TryParse(arg, out bool tmpBool))
                        {
                            pair.First = new Rstring("bool");
                            pair.Second = new Rbool(tmpBool);
                        }
                        else if (arg.Length > 1 && arg.StartsWith("\"") && arg.EndsWith("\""))
                        {
                            pair.First = new Rstring("string");
                            pair.Second = new Rstring(arg.Substring(1, arg.Length - 2));
                        }
                        else
                        {
                            pair.First = new Rstring("null");
                            pair.Second = new Rdummy();
                        }
                        return pair;
                    }
            }
            // Any signature starting with "Notice(" registers a script handler with this browser's
            // NoticeEventManager. This is done only when Utility.ArgumentCheck fills in both the
            // class and the string from the arguments; otherwise the result is null.
            var regex1 = new Regex(@"^Notice\(", RegexOptions.Compiled);
            if (regex1.IsMatch(signature) == true)
            {
                Rclass rc = null;
                Rstring rs = null;
                if (Utility.ArgumentCheck(argqueue, ref rc, ref rs) == true)
                {
                    var exec = new HandlerExecutor(vm, rc, rs, ExBrowserControl.NoticeEventManager);
                    return exec.Switch;
                }
                return null;
            }

            // The first argument names the page function, and the remaining arguments become
            // JavaScript literals. For example, "f", 2 and true produce "f(2,true);".
            var regex2 = new Regex(@"^CallJSFunction\(string(,|\))", RegexOptions.Compiled);
            if (regex2.IsMatch(signature) == true)
            {
                string strFuncName = (Rstring)argqueue.Dequeue();
                if (strFuncName.Length == 0)
                {
                    throw vm.GetRtypeException(RiceManager.GetMessage("Cooker_NoJSFuncName"), "Cooker_NoJSFuncName");
                }
                string strArg = MakeJSArg(argqueue, vm);
                string strJS = strFuncName + "(" + strArg + ");";
                string ret = JSExecute(strJS);
                return new Rstring(ret);
            }

            // Any other signature is treated as a call to a page function named by the text before
            // the "(": "foo(int,string)" calls foo with the two arguments encoded by MakeJSArg.
            var regex3 = new Regex(@"^(?<funcname>.+)\(", RegexOptions.Compiled);
            var m = regex3.Match(signature);
            string strJSFuncName = m.Groups["funcname"].Value;
            string strJSArg = MakeJSArg(argqueue, vm);
            string strJSExecute = strJSFuncName + "(" + strJSArg + ");";
            string strResult = JSExecute(strJSExecute);
            return new Rstring(strResult);
        }

        private void SyncJSExecute(string jsCode)
        {
            // Resets Done first, so a flag left true by an earlier call cannot end this wait at
            // once.
            ExBrowserControl.ObjForScripting.Done = false;
            JSExecute(jsCode);

            var current = DateTime.Now;

            while (true)
            {
                // Polls the flag with Utility.Delay between checks. Once
                // AppStatus.JavaScriptTimeOut milliseconds have passed, the loop ends without an
                // error, whether or not the page finished.
                Utility.Delay(1);
                if (ExBrowserControl.ObjForScripting.Done == true)
                {
                    break;
                }

                if ((DateTime.Now - current).TotalMilliseconds > AppStatus.JavaScriptTimeOut)
                {
                    break;
                }
            }
        }

        private string JSExecute(string jsCode)
        {
            // Dispatcher.Invoke runs the async lambda on the WebView's thread and returns its
            // Task, and .Result blocks until the script's JSON-encoded result arrives.
            var tmp = WebView2.Dispatcher.Invoke(async () => await WebView2.ExecuteScriptAsync(jsCode));
            var result = Regex.Unescape(tmp.Result);

            // Object and array results are reported as "null", while strings keep their
            // surrounding double quotes, which TrimDQ and IsString work with.
            if (result.StartsWith("{") || result.StartsWith("["))
            {
                return "null";
            }
            return result;
        }

        /// <summary>
        /// Turns every remaining argument into a JavaScript literal and joins them with commas.
        /// Reals use the invariant culture, strings are encoded with JavaScriptStringEncode inside
        /// single quotes, and bools are lowercased: 2, 1.5, "x", true gives "2,1.5,'x',true". An
        /// empty queue gives "", and any other argument type throws a script exception.
        /// </summary>
        private static string MakeJSArg(Queue<Rtype> argqueue, VirtualMachine vm)
        {
            string strResult = "";
            while (argqueue.Count > 0)
            {
                Rtype obj = argqueue.Dequeue();
                if (obj is Rint)
                {
                    int tmp = (Rint)obj;
                    strResult += tmp.ToString() + ",";
                }
                else if (obj is Rlong)
                {
                    long tmp = (Rlong)obj;
                    strResult += tmp.ToString() + ",";
                }
                else if (obj is Rreal)
                {
                    double tmp = (Rreal)obj;
                    strResult += tmp.ToString(CultureInfo.InvariantCulture) + ",";
                }
                else if (obj is Rstring)
                {
                    string tmp = (Rstring)obj;
                    tmp = HttpUtility.JavaScriptStringEncode(tmp);
                    strResult += "'" + tmp + "',";
                }
                else if (obj is Rbool)
                {
                    bool tmp = (Rbool)obj;
                    strResult += tmp.ToString().ToLower() + ",";
                }
                else
                {
                    throw vm.GetRtypeException(RiceManager.GetMessage("Cooker_UnsupportedTypePassed"), "Cooker_UnsupportedTypePassed");
                }
            }
            // Drops the trailing comma added after the last argument.
            if (strResult.Length > 0)
            {
                strResult = strResult.Substring(0, strResult.Length - 1);
            }
            return strResult;
        }
    }
}
