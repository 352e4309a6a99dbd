// Stand-in for Rice.dll: RiceManager, the entry point that Cooker and the libraries call
// (class registry, messages, loading of Rtype.*.dll, running a program). See ../../README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;

namespace Rice
{
    public class RiceManager
    {
        static readonly Dictionary<string, PlainProtoTypeGetter> BuiltIns = new Dictionary<string, PlainProtoTypeGetter>();
        static readonly Dictionary<string, PlainProtoTypeGetter> Consts = new Dictionary<string, PlainProtoTypeGetter>();
        static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "RiceManager_exception", "Exception: " },
            { "RiceManager_name", "Name: " },
            { "RiceManager_message", "Message: " },
            { "RiceManager_souce", "Source: " },
            { "RiceManager_line_number", "Line number: " },
            { "RiceManager_line_string", "Line: " },
            { "RiceManager_occurred_class", "Occurred in class: " },
            { "RiceManager_cause_class", "Cause class: " },
            { "RiceManager_cause_fieldname", "Cause field name: " },
            { "RiceManager_cause_fieldtype", "Cause field type: " },
            { "RiceManager_cause_objecttype", "Cause object type: " },
            { "RiceManager_context", "Context: " },
            { "RiceManager_signature", "Signature: " },
            { "RiceManager_no_class", "No such class: " },
            { "RiceManager_original_exception", "Original exception: " },
            { "RiceManager_error_value", "Error value: " },
        };

        readonly VirtualMachine _vm;

        public RiceManager(string path)
        {
            _vm = new VirtualMachine(Path.GetFullPath(path), File.ReadAllText(path, Encoding.UTF8));
        }

        public RiceManager(VirtualMachine vm)
        {
            _vm = vm;
        }

        public Rtype Invoke(string signature, Queue<Rtype> args)
        {
            return _vm.Invoke(_vm.Main, signature, args);
        }

        public Rtype Invoke(Rclass target, string signature, Queue<Rtype> args)
        {
            return _vm.Invoke(target, signature, args);
        }

        public bool IsOpenMethodOfMain(string signature)
        {
            return _vm.Main.ExistOpenMethod(signature);
        }

        public static void AddBuiltIn(string className, PlainProtoTypeGetter getter)
        {
            lock (BuiltIns) BuiltIns[className] = getter;
        }

        internal static PlainProtoTypeGetter BuiltIn(string className)
        {
            PlainProtoTypeGetter getter;
            lock (BuiltIns) return BuiltIns.TryGetValue(className, out getter) ? getter : null;
        }

        public static void RegisterConst(string name, PlainProtoTypeGetter getter)
        {
            lock (Consts) Consts[name] = getter;
        }

        internal static PlainProtoTypeGetter Const(string name)
        {
            PlainProtoTypeGetter getter;
            lock (Consts) return Consts.TryGetValue(name, out getter) ? getter : null;
        }

        public static void RegisterClasses(string directory)
        {
            foreach (string file in Directory.GetFiles(directory, "Rtype.*.dll", SearchOption.AllDirectories))
            {
                string path = Path.GetFullPath(file);
                foreach (Type type in Assembly.LoadFrom(path).GetExportedTypes())
                {
                    if (typeof(IEmbedPrototype).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
                    {
                        ((IEmbedPrototype)Activator.CreateInstance(type)).Embed(path);
                    }
                }
            }
        }

        public static string GetMessage(string key)
        {
            lock (Messages) return Messages[key];
        }

        public static string SetMessage(string key, string body)
        {
            lock (Messages) Messages[key] = body;
            return body;
        }

        public static void SetFromResource(ResourceManager resourceManager)
        {
            ResourceSet set = resourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true);
            foreach (DictionaryEntry entry in set)
            {
                if (entry.Value is string body)
                {
                    SetMessage((string)entry.Key, body);
                }
            }
        }

        public static void SetFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int at = line.IndexOf(":::", StringComparison.Ordinal);
                if (at > 0)
                {
                    SetMessage(line.Substring(0, at), line.Substring(at + 3));
                }
            }
        }
    }
}
