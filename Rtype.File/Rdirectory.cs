/*
 * Wraps a DirectoryInfo so that scripts can use directories as the "directory" type, dispatching
 * on signature strings. A new instance starts unfitted, and "directory(string)" binds it to a
 * path. Until then, every getter, setter and method dereferences a null _di and throws. Queries
 * either return fresh Rstring/Rbool/Rdirectory values or Rlist collections typed "list{directory}"
 * or "list{file}". Operations that change the file system return Rvoid.
 */
using Rice;
using System.Collections.Generic;
using System.IO;

public class Rdirectory : Rtype {
    public const string TYPENAME = "directory";
    /// <summary>
    /// Null until _fitter binds a path or a constructor receives a DirectoryInfo; Fitted reports
    /// exactly this.
    /// </summary>
    DirectoryInfo _di;

    public Rdirectory() { _typename = TYPENAME; }
    public Rdirectory(DirectoryInfo di) { _typename = TYPENAME; _di = di; }

    public static Rtype InstanceGetter() { return new Rdirectory(); }

    /// <summary>
    /// Produces a fresh, unfitted instance; _di is not carried over.
    /// </summary>
    public override Rtype _replica(VirtualMachine vm) { return new Rdirectory(); }

    public override Rbool Fitted(VirtualMachine vm) { return new Rbool(_di != null); }

    public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue) {
        switch (signature) {
        case "directory(string)":
            // Only records the path; the directory need not exist until an operation touches the
            // disk.
            _di = new DirectoryInfo((Rstring)argqueue.Dequeue());
            return true;
        default:
            return false;
        }
    }

    public override bool _setter(string signature, VirtualMachine vm, Rtype arg) {
        switch (signature) {
        case "CreationTime(string)":
            var time = (Rstring)arg;
            // DateTime.Parse uses the current culture and throws FormatException on unparseable
            // text, so the string should match what the getters' ToString output looks like.
            _di.CreationTime = System.DateTime.Parse(time);
            return true;
        case "LastAccessTime(string)":
            var atime = (Rstring)arg;
            _di.LastAccessTime = System.DateTime.Parse(atime);
            return true;
        case "LastWriteTime(string)":
            var mtime = (Rstring)arg;
            _di.LastWriteTime = System.DateTime.Parse(mtime);
            return true;
        default:
            return false;
        }
    }

    public override Rtype _getter(string signature, VirtualMachine vm) {
        switch (signature) {
        case "CreationTime":
            return new Rstring(_di.CreationTime.ToString());
        case "Exists":
            return new Rbool(_di.Exists);
        case "FullName":
            return new Rstring(_di.FullName);
        case "LastAccessTime":
            return new Rstring(_di.LastAccessTime.ToString());
        case "LastWriteTime":
            return new Rstring(_di.LastWriteTime.ToString());
        case "Name":
            return new Rstring(_di.Name);
        case "Parent":
            // For a root directory, DirectoryInfo.Parent is null, so this yields an Rdirectory
            // whose Fitted is false.
            return new Rdirectory(_di.Parent);
        case "Root":
            return new Rdirectory(_di.Root);
        default:
            return null;
        }
    }

    public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue) {
        switch (signature) {
        case "Create()":
            _di.Create();
            return new Rvoid();
        case "CreateSubdirectory(string)":
            return new Rdirectory(_di.CreateSubdirectory(
                                      (Rstring)argqueue.Dequeue()));
        case "Delete()":
            // Throws IOException if the directory is not empty; use Delete(bool) with true to
            // remove contents recursively.
            _di.Delete();
            return new Rvoid();
        case "Delete(bool)":
            _di.Delete((Rbool)argqueue.Dequeue());
            return new Rvoid();
        case "MoveTo(string)":
            // After a successful move, _di refers to the new location.
            _di.MoveTo((Rstring)argqueue.Dequeue());
            return new Rvoid();
        case "GetDirectories()":
            var dininfos = new List<Rtype>();
            const string DIRLISTTYPENAME = "list{directory}";
            foreach (DirectoryInfo di in _di.GetDirectories())
                dininfos.Add(new Rdirectory(di));
            return new Rlist(dininfos, DIRLISTTYPENAME);
        case "GetDirectories(string)":
            // The pattern may use the wildcards * and ?, for example "a*" matches subdirectories
            // whose names start with a.
            var rpattern = (Rstring)argqueue.Dequeue();
            var difiles = new List<Rtype>();
            const string DIRLISTTYPENAME2 = "list{directory}";
            foreach (DirectoryInfo di in _di.GetDirectories(rpattern))
                difiles.Add(new Rdirectory(di));
            return new Rlist(difiles, DIRLISTTYPENAME2);
        case "GetFiles()":
            var filist = new List<Rtype>();
            const string FILELISTTYPENAME = "list{file}";
            // Each FileInfo is wrapped as an already-fitted Rfile, so the list elements are usable
            // without calling file(string).
            foreach (FileInfo fi in _di.GetFiles())
                filist.Add(new Rfile(fi));
            return new Rlist(filist, FILELISTTYPENAME);
        case "GetFiles(string)":
            var gpattern = (Rstring)argqueue.Dequeue();
            var gfist = new List<Rtype>();
            const string FILELISTTYPENAME2 = "list{file}";
            foreach (FileInfo fi in _di.GetFiles(gpattern))
                gfist.Add(new Rfile(fi));
            return new Rlist(gfist, FILELISTTYPENAME2);
        case "Refresh()":
            // DirectoryInfo caches attributes such as Exists and the times; this call re-reads
            // them from disk after external changes.
            _di.Refresh();
            return new Rvoid();
        default:
            return null;
        }
    }
}
