/*
 * Exposes parsed JSON to scripts run by the VirtualMachine as the type "json". The "json(string)"
 * fitter or the DynamicJson constructor supplies the parsed value in _dj. Getters and methods then
 * read that value, first checking whether it is an array or an object and throwing a localized
 * message when it is the wrong kind. Every value read out goes through _returnValue, which turns
 * it into the matching Rtype.
 */
using System;
using System.Collections.Generic;
using Rice;

public class Rjson : Rtype {
    public const string TYPENAME = "json";

    public Rjson() {
        _typename = TYPENAME;
    }

    public Rjson(Codeplex.Data.DynamicJson dj) {
        _typename = TYPENAME;
        _dj = dj;
    }

    public static Rtype InstanceGetter() {
        return (new Rjson());
    }
    /// <summary>
    /// Typed as dynamic, so IsArray, IsDefined and the indexers are resolved at run time. It stays
    /// null until fitted, and Fitted reports whether it has been set.
    /// </summary>
    dynamic _dj = null;

    /// <summary>
    /// The replica is a new, unfitted instance, so it does not get this instance's parsed data.
    /// </summary>
    public override Rtype _replica(VirtualMachine vm) {
        return (new Rjson());
    }

    public override Rbool Fitted(VirtualMachine vm) {
        return new Rbool(_dj != null);
    }

    public override bool _fitter(string signature, VirtualMachine vm,
        Queue<Rtype> argqueue) {
        switch (signature) {
        case "json(string)":
            var inputStr = (string)(Rstring)argqueue.Dequeue();
            // Parse replaces any earlier value, and any exception it throws on bad text is not
            // caught here.
            _dj = Codeplex.Data.DynamicJson.Parse(inputStr);
            return (true);
        default:
            return (false);
        }
    }

    public override bool _setter(string signature, VirtualMachine vm,
        Rtype arg) {
        // No signature can be assigned, so every write is refused.
        return (false);
    }

    public override Rtype _getter(string signature, VirtualMachine vm) {
        switch (signature) {
        case "IsArray":
            return (new Rbool((bool)_dj.IsArray));
        case "Count": {
                var cnt = 0;
                // Count comes from enumerating _dj rather than from a stored length. An array such
                // as [1,2,3] gives 3.
                foreach (var _ in (System.Collections.IEnumerable)_dj)
                    cnt++;
                return (new Rint(cnt));
            }
        default:
            // Any other property name is treated as an object key, so reading "name" looks up
            // _dj["name"]. Arrays have no named members, so they throw instead.
            if (!_dj.IsArray) {
                return _returnValue((_dj)[signature]);
            } else {
                throw (new Exception(RiceManager.GetMessage("Rjson-array")));
            }
        }
    }


    public override Rtype _method(string signature, VirtualMachine vm,
        Queue<Rtype> argqueue) {
        switch (signature) {
        case "Keys()":
            if (!_dj.IsArray) {
                // Keys are returned in the order GetDynamicMemberNames yields them, wrapped as a
                // list of strings.
                IEnumerable<string> keys = _dj.GetDynamicMemberNames();
                var ret = new List<Rtype>();
                foreach (var key in keys) {
                    ret.Add(new Rstring(key));
                }
                return (new Rlist(ret, "string", true));
            } else {
                throw (new Exception(RiceManager.GetMessage("Rjson-array")));
            }
        case "IsDefined(int)": {
                var idx = (int)(Rint)argqueue.Dequeue();
                if (_dj.IsArray) {
                    return new Rbool(_dj.IsDefined(idx));
                } else {
                    throw (new Exception(RiceManager.GetMessage("Rjson-noarray")));
                }
            }
        case "IsDefined(string)": {
                var key = (string)(Rstring)argqueue.Dequeue();
                if (!_dj.IsArray) {
                    return (new Rbool(_dj.IsDefined(key)));
                } else {
                    throw (new Exception(RiceManager.GetMessage("Rjson-array")));
                }
            }
        case "IsNull(int)": {
                var idx = (int)(Rint)argqueue.Dequeue();
                if (_dj.IsArray) {
                    // An element counts as null when the indexer returns null.
                    return new Rbool(_dj[idx] == null);
                } else {
                    throw (new Exception(RiceManager.GetMessage("Rjson-noarray")));
                }
            }
        case "IsNull(string)": {
                var key = (string)(Rstring)argqueue.Dequeue();
                if (!_dj.IsArray) {
                    return new Rbool(_dj[key] == null);
                } else {
                    throw (new Exception(RiceManager.GetMessage("Rjson-array")));
                }
            }
        case "Get(int)": {
                var idx = (int)(Rint)argqueue.Dequeue();
                if (_dj.IsArray) {
                    return _returnValue((_dj)[idx]);
                } else {
                    throw (new Exception(RiceManager.GetMessage("Rjson-noarray")));
                }
            }
        case "Get(string)": {
                var key = (string)(Rstring)argqueue.Dequeue();
                if (!_dj.IsArray) {
                    return _returnValue((_dj)[key]);
                } else {
                    throw (new Exception(RiceManager.GetMessage("Rjson-array")));
                }
            }
        case "ToString()":
            // The text is whatever _dj.ToString produces.
            return (new Rstring(_dj.ToString()));
        }
        // Any signature not listed here, including ToString with arguments, gets null instead of
        // an exception.
        return (null);
    }

    /// <summary>
    /// The type checks run in order and the first match wins. Every numeric kind becomes an Rreal,
    /// so an int 3 comes back as Rreal 3. A nested object or array becomes a new Rjson that shares
    /// the same DynamicJson. A null value, or any type not listed, matches no check and becomes an
    /// Rjsonnull.
    /// </summary>
    private Rtype _returnValue(object val) {
        if (val is int) {
            return (new Rreal((int)val));
        }
        if (val is long) {
            return (new Rreal((long)val));
        }
        if (val is float) {
            return (new Rreal((float)val));
        }
        if (val is double) {
            return (new Rreal((double)val));
        }
        if (val is bool) {
            return (new Rbool((bool)val));
        }
        if (val is string) {
            return (new Rstring((string)val));
        }
        if (val is Codeplex.Data.DynamicJson) {
            return (new Rjson((Codeplex.Data.DynamicJson)val));
        }
        return (new Rjsonnull());
    }

}
