/*
 * Exposes HttpUtility's HTML, JavaScript-string and URL encoding helpers, plus query-string
 * parsing, as a built-in runtime type named "encoder". Calls reach _method as a signature string
 * and a queue of arguments. Each case dequeues the arguments in signature order, unwraps them from
 * Rstring or Rbool, and calls the library. Results are wrapped back as an Rstring, or as an
 * Rdictionary for a parsed query. The type holds no state: it accepts no fitting, setting or
 * property reads, and _replica just builds a fresh instance.
 */
using System.Collections.Generic;
using System.Text;
using System.Web;

using Rice;
using System.Collections.Specialized;

//extra reference, System.Web
//extra using, Rice, System.Web

public class Rencoder : Rtype
{
    /// <summary>
    /// This is the key RencoderEmbedder registers the type under, so script code must use this
    /// exact name.
    /// </summary>
    public const string TYPENAME = "encoder";

    public Rencoder()
    {
        _typename = TYPENAME;
    }

    /// <summary>
    /// Static factory handed to PlainProtoTypeGetter at registration; each call returns a new,
    /// independent instance.
    /// </summary>
    public static Rice.Rtype InstanceGetter()
    {
        return new Rencoder();
    }

    //must override replica
    override public Rice.Rtype _replica(VirtualMachine vm)
    {
        return new Rencoder();
    }

    override public Rice.Rbool Fitted(VirtualMachine vm)
    {
        return new Rice.Rbool(true);
    }

    /// <summary>
    /// Rejects every fitting signature, so no argument list can configure this type.
    /// </summary>
    override public bool _fitter(string signature, VirtualMachine vm, Queue<Rice.Rtype> argqueue)
    {
        return false;
    }

    override public bool _setter(string signature, VirtualMachine vm, Rtype arg)
    {
        return false;
    }

    //getter
    override public Rice.Rtype _getter(string signature, VirtualMachine vm)
    {
        // The type has no readable properties, so any property signature yields null.
        return null;
    }


    override public Rtype _method(string signature, VirtualMachine vm, Queue<Rice.Rtype> argqueue)
    {
        // Dispatch is by exact signature text, with parameter types comma-separated and no spaces.
        // Arguments must be Rstring or Rbool in that order, or the cast throws
        // InvalidCastException.
        switch (signature)
        {
            case "HtmlDecode(string)":
                {
                    string encoded = (string)(Rstring)argqueue.Dequeue();
                    string decoded = HttpUtility.HtmlDecode(encoded);
                    return new Rstring(decoded);
                }
            case "HtmlEncode(string)":
                {
                    string decoded = (string)(Rstring)argqueue.Dequeue();
                    string encoded = HttpUtility.HtmlEncode(decoded);
                    return new Rstring(encoded);
                }
            case "JavaScriptStringEncode(string)":
                {
                    string decoded = (string)(Rstring)argqueue.Dequeue();
                    string encoded = HttpUtility.JavaScriptStringEncode(decoded);
                    return new Rstring(encoded);
                }
            case "JavaScriptStringEncode(string,bool)":
                {
                    string decoded = (string)(Rstring)argqueue.Dequeue();
                    Rbool addDoubleQuotes = (Rbool)argqueue.Dequeue();
                    string encoded = HttpUtility.JavaScriptStringEncode(decoded, (bool)addDoubleQuotes);
                    return new Rstring(encoded);
                }
            case "ParseQueryString(string)":
                {
                    string query = (string)(Rstring)argqueue.Dequeue();
                    NameValueCollection nvs = HttpUtility.ParseQueryString(query);
                    Dictionary<string, Rtype> ret = new Dictionary<string, Rtype>();
                    // NameValueCollection merges duplicate names, so "a=1&a=2" gives nvs["a"] ==
                    // "1,2" and each key is added once. A segment with no name, such as the bare
                    // "x" in "x&b=2", has a null key and is stored under "".
                    foreach (string k in nvs)
                    {
                        ret.Add(k ?? "", new Rstring(nvs[k]));
                    }
                    return new Rdictionary(ret, "string", true);
                }
            case "ParseQueryString(string,string)":
                {
                    string query = (string)(Rstring)argqueue.Dequeue();
                    string enc = (string)(Rstring)argqueue.Dequeue();
                    // Encoding.GetEncoding throws ArgumentException for an unrecognised encoding
                    // name, and the exception propagates to the caller.
                    var e = Encoding.GetEncoding(enc);
                    NameValueCollection nvs = HttpUtility.ParseQueryString(query, e);
                    Dictionary<string, Rtype> ret = new Dictionary<string, Rtype>();
                    foreach (string k in nvs)
                    {
                        ret.Add(k ?? "", new Rstring(nvs[k]));
                    }
                    return new Rdictionary(ret, "string", true);
                }

            case "UrlDecode(string)":
                {
                    string val = (string)(Rstring)argqueue.Dequeue();
                    return new Rstring(HttpUtility.UrlDecode(val));
                }
            case "UrlDecode(string,string)":
                {
                    string val = (string)(Rstring)argqueue.Dequeue();
                    string enc = (string)(Rstring)argqueue.Dequeue();
                    var e = Encoding.GetEncoding(enc);
                    return new Rstring(HttpUtility.UrlDecode(val, e));
                }
            case "UrlEncode(string)":
                {
                    string val = (string)(Rstring)argqueue.Dequeue();
                    return new Rstring(HttpUtility.UrlEncode(val));
                }
            case "UrlEncode(string,string)":
                {
                    string val = (string)(Rstring)argqueue.Dequeue();
                    string enc = (string)(Rstring)argqueue.Dequeue();
                    var e = Encoding.GetEncoding(enc);
                    return new Rstring(HttpUtility.UrlEncode(val, e));
                }
            default:
                // An unknown signature, including a known name with the wrong argument count,
                // returns null rather than throwing.
                return null;
        }
    }
} //end of class
