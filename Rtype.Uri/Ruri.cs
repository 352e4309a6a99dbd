/*
 * Wraps a System.Uri as a script value of the "uri" type. Instances start with no Uri, whether
 * built by the parameterless constructor, InstanceGetter or _replica, and gain one only through
 * the "uri(string)" fitter; Fitted reports whether that has happened. Read-only Uri properties are
 * exposed by name through _getter, each wrapped as an Rstring, Rbool, Rint or Rlist, and IsBaseOf
 * is the single method. Setters are refused, and unrecognised signatures give false or null.
 */
using Rice;
using System;
using System.Collections.Generic;

/// <summary>
/// a Rice type represented as a URI
/// </summary>
public class Ruri: Rtype
{
    /// name of the type
    public const string TYPENAME = "uri";

    // the represented URI
    private Uri _uri; 
    
    // constructor
    public Ruri()
    {
        _typename = TYPENAME;
    }

    // constructor from Uri object
    public Ruri(Uri uri)
    {
        _typename = TYPENAME;
        _uri = uri;
    }

    // implicit conversion operator
    public static implicit operator Uri(Ruri ru)
    {
        return ru._uri;
    }

    // to be used in the call of RiceManager.AddBuiltIn()
    public static Rtype InstanceGetter()
    {
        return new Ruri();
    }

    // implementation of Rtype::_replica
    public override Rtype _replica(VirtualMachine vm)
    {
        // The copy holds no Uri, so it starts unfitted whatever this instance holds.
        return new Ruri();
    }

    // implementation of Rtype::Fitted
    public override Rbool Fitted(VirtualMachine vm)
    {
        return new Rbool(_uri != null);
    }


    // implementation of Rtype::_fitter
    public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
    {
        switch(signature)
        {
            case "uri(string)": // fitter
                // Dequeues one argument, converts it through Rstring to a string and parses it; a
                // string the Uri constructor cannot parse makes it throw.
                _uri = new Uri((string)(Rstring)argqueue.Dequeue());
                return true;
        }
        // False tells the caller this type has no fitter with that signature.
        return false;
    }


    // implementation setters    
    public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
    {
        // No property is writable, so every setter signature is reported as unhandled.
        return false;
    }

    // implementation getters
    public override Rtype _getter(string signature, VirtualMachine vm)
    {
        switch(signature)
        {
            case "AbsolutePath":
                return new Rstring(_uri.AbsolutePath);
            case "AbsoluteUri":
                return new Rstring(_uri.AbsoluteUri);
            case "Authority":
                return new Rstring(_uri.Authority);
            case "DnsSafeHost":
                return new Rstring(_uri.DnsSafeHost);
            case "Fragment":
                return new Rstring(_uri.Fragment);
            case "Host":
                return new Rstring(_uri.Host);
            case "HostNameType":
                // The enum name is returned as text, e.g. "Dns" or "IPv4".
                return new Rstring(_uri.HostNameType.ToString());
            case "IsAbsoluteUri":
                return new Rbool(_uri.IsAbsoluteUri);
            case "IsDefaultPort":
                return new Rbool(_uri.IsDefaultPort);
            case "IsFile":
                return new Rbool(_uri.IsFile);
            case "IsLoopback":
                return new Rbool(_uri.IsLoopback);
            case "LocalPath":
                return new Rstring(_uri.LocalPath);
            case "OriginalString":
                return new Rstring(_uri.OriginalString);
            case "PathAndQuery":
                return new Rstring(_uri.PathAndQuery);
            case "Port":
                return new Rint(_uri.Port);
            case "Query":
                return new Rstring(_uri.Query);
            case "Scheme":
                return new Rstring(_uri.Scheme);
            case "Segments":
                List<Rtype> tmp = new List<Rtype>();
                foreach(string s in _uri.Segments)
                    tmp.Add(new Rstring(s));
                return new Rlist(tmp, "string", true);
            case "UserInfo":
                return new Rstring(_uri.UserInfo);
        }
        // Null marks a property name this type does not expose.
        return null;
    }


    public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
    {
        switch(signature)
        {
            case "IsBaseOf(uri)":
                // The argument must be an Ruri; it is unwrapped through the implicit conversion to
                // Uri.
                return new Rbool(_uri.IsBaseOf((Uri)(Ruri)argqueue.Dequeue()));
        }
        return null;
    }
}
