using System;
using System.Collections.Generic;
using System.IO;
using Rice;

namespace Cooker.Tests
{
    // Runs a .cook script the way the example host does: Cooker's messages and built-in classes
    // registered as App.Main registers them, the libraries from dlls/, then start().
    public static class Script
    {
        /// <summary>
        /// This runs once, before the first Run, so every test sees the same registrations. The
        /// dlls folder is looked up beside the test assembly.
        /// </summary>
        static Script()
        {
            CookerExample.Program.Register(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dlls"));
        }

        public static string Dir()
        {
            // Each call gets a new folder under a random name, so tests never share files.
            string dir = Path.Combine(Path.GetTempPath(), "cooker-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // The body goes into "open method TYPE start()" of class main; members go beside it.
        public static Rtype Run(string type, string body, string members = "")
        {
            string path = Path.Combine(Dir(), "test.cook");
            // Members go between the class header and start(), so they sit beside the method.
            File.WriteAllText(path, "class main\n" + members + "\nopen method " + type + " start()\n" + body + "\nendmethod\nendclass\n");
            // start() takes no parameters, so the argument queue is empty.
            return new RiceManager(path).Invoke("start()", new Queue<Rtype>());
        }

        public static T Fails<T>(string body, string members = "") where T : Exception
        {
            return Xunit.Assert.Throws<T>(() => Run("void", body, members));
        }

        /// <summary>
        /// Each helper casts to one script type; a result of another type fails the cast.
        /// </summary>
        public static string Text(Rtype r) { return (Rstring)r; }
        public static int Int(Rtype r) { return (Rint)r; }
        public static double Real(Rtype r) { return (Rreal)r; }
        public static bool Bool(Rtype r) { return (Rbool)r; }
        public static List<Rtype> List(Rtype r) { return (List<Rtype>)(Rlist)r; }
        public static Dictionary<string, Rtype> Entries(Rtype r) { return (Rdictionary)r; }
    }
}
