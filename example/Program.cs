// Example host: does App.Main's part for what needs no window (Cooker's messages, the built-in
// classes timer, sleep, bitmap, connection, command, dbreader, transaction, and dlls/), then runs
// the .cook file named on the command line: start(), then end() when the script has one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using Cooker;
using Rice;

namespace CookerExample
{
    public static class Program
    {
        public static void Register(string dllsPath)
        {
            RiceManager.SetFromResource(new ResourceManager("Cooker.Properties.Resources", typeof(Rtimer).Assembly));
            RiceManager.AddBuiltIn("bitmap", Rbitmap.InstanceGetter);
            RiceManager.AddBuiltIn("sleep", Rsleep.InstanceGetter);
            RiceManager.AddBuiltIn("timer", Rtimer.InstanceGetter);
            RiceManager.AddBuiltIn("connection", Rconnection.InstanceGetter);
            RiceManager.AddBuiltIn("command", Rcommand.InstanceGetter);
            RiceManager.AddBuiltIn("dbreader", Rdbreader.InstanceGetter);
            RiceManager.AddBuiltIn("transaction", Rtransaction.InstanceGetter);
            RiceManager.RegisterClasses(dllsPath);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: CookerExample.exe script.cook");
                return 2;
            }
            try
            {
                Register(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dlls"));
                var riceManager = new RiceManager(args[0]);
                riceManager.Invoke("start()", new Queue<Rtype>());
                if (riceManager.IsOpenMethodOfMain("end()"))
                {
                    riceManager.Invoke("end()", new Queue<Rtype>());
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(string.Join(Environment.NewLine, Utility.MakeErrorMessage(e)));
                return 1;
            }
        }
    }
}
