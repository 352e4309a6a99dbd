/*
 * Wraps a FileInfo so that scripts can use files as the "file" type, following the same
 * signature-dispatch pattern as Rdirectory. A new instance is unfitted until "file(string)"
 * supplies a path, and members used before that throw on the null _fi. Rdirectory builds fitted
 * instances directly from FileInfo objects when listing files. Time properties cross the script
 * boundary as strings.
 */
using Rice;
using System.Collections.Generic;
using System.IO;

public class Rfile : Rtype {
    public const string TYPENAME = "file";
    FileInfo _fi;
    public Rfile() { _typename = TYPENAME; }
    public Rfile(FileInfo fi) { _typename = TYPENAME; _fi = fi; }

    public static Rtype InstanceGetter() { return new Rfile(); }

    /// <summary>
    /// Returns a fresh, unfitted file; the wrapped path is not copied.
    /// </summary>
    public override Rtype _replica(VirtualMachine vm) { return new Rfile(); }

    public override Rbool Fitted(VirtualMachine vm) { return new Rbool(_fi != null); }

    /// <summary>
    /// Gives other native code direct access to the wrapped FileInfo, which may be null when
    /// unfitted.
    /// </summary>
    public FileInfo Info { get { return _fi; } }

    public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue) {
        switch (signature) {
        case "file(string)":
            _fi = new FileInfo((Rstring)argqueue.Dequeue());
            return true;
        default:
            return false;
        }
    }

    public override bool _setter(string signature, VirtualMachine vm, Rtype arg) {
        switch (signature) {
        case "CreationTime(string)":
            var time = (Rstring)arg;
            _fi.CreationTime = System.DateTime.Parse(time);
            return true;
        case "IsReadOnly(bool)":
            // Setting read-only changes the file's attributes on disk immediately.
            _fi.IsReadOnly = (Rbool)arg;
            return true;
        case "LastAccessTime(string)":
            var atime = (Rstring)arg;
            _fi.LastAccessTime = System.DateTime.Parse(atime);
            return true;
        case "LastWriteTime(string)":
            var mtime = (Rstring)arg;
            _fi.LastWriteTime = System.DateTime.Parse(mtime);
            return true;
        default:
            return false;
        }
    }

    public override Rtype _getter(string signature, VirtualMachine vm) {
        switch (signature) {
        case "CreationTime":
            return new Rstring(_fi.CreationTime.ToString());
        case "Directory":
            // Wraps the containing directory as an already-fitted Rdirectory.
            return new Rdirectory(_fi.Directory);
        case "DirectoryName":
            return new Rstring(_fi.DirectoryName);
        case "Exists":
            return new Rbool(_fi.Exists);
        case "Extension":
            return new Rstring(_fi.Extension);
        case "FullName":
            return new Rstring(_fi.FullName);
        case "IsReadOnly":
            return new Rbool(_fi.IsReadOnly);
        case "LastAccessTime":
            return new Rstring(_fi.LastAccessTime.ToString());
        case "LastWriteTime":
            return new Rstring(_fi.LastWriteTime.ToString());
        case "Length":
            // FileInfo.Length throws FileNotFoundException when the file does not exist.
            return new Rlong(_fi.Length);
        case "Name":
            return new Rstring(_fi.Name);
        default:
            return null;
        }
    }

    public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue) {
        {
            switch (signature) {
            case "CopyTo(string)":
                return new Rfile(_fi.CopyTo(
                                     (Rstring)argqueue.Dequeue()));
            case "CopyTo(string,bool)":
                // Arguments are dequeued in parameter order: destination path first, then the
                // overwrite flag.
                var pfname = (Rstring)argqueue.Dequeue();
                var poverw = (Rbool)argqueue.Dequeue();
                return new Rfile(_fi.CopyTo(pfname, poverw));
            case "Create()":
                // Create returns an open FileStream; disposing it at once releases the handle so
                // that later operations on the file are not blocked.
                _fi.Create().Dispose();
                return new Rvoid();
            case "Delete()":
                _fi.Delete();
                return new Rvoid();
            case "MoveTo(string)":
                _fi.MoveTo((Rstring)argqueue.Dequeue());
                return new Rvoid();
            case "Refresh()":
                _fi.Refresh();
                return new Rvoid();
            default:
                return null;
            }
        }
    }
}
