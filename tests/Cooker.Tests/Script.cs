using System;
using System.Collections.Generic;
using System.IO;
using Rice;

namespace Cooker.Tests
{
    // Runs a .cook script the way Cooker does: libraries registered from dlls/, then start().
    public static class Script
    {
        static Script()
        {
            RiceManager.RegisterClasses(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dlls"));
        }

        public static string Dir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cooker-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // The body goes into "open method TYPE start()" of class main.
        public static Rtype Run(string type, string body, string members = "")
        {
            string path = Path.Combine(Dir(), "test.cook");
            File.WriteAllText(path, "class main\n" + members + "\nopen method " + type + " start()\n" + body + "\nendmethod\nendclass\n");
            return new RiceManager(path).Invoke("start()", new Queue<Rtype>());
        }

        public static T Fails<T>(string body) where T : Exception
        {
            return Xunit.Assert.Throws<T>(() => Run("void", body));
        }
    }
}
