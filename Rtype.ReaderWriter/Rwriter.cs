/*
 * Wraps a StreamWriter as a script-level "writer" value. _fitter opens the file by one of five
 * constructor signatures, and _setter and _getter expose AutoFlush and NewLine. _method writes
 * text until Release disposes the writer, which flushes buffered output, and clears the field.
 */
using System.IO;
using System.Text;
using System.Collections.Generic;
using Rice;

public class Rwriter : Rtype
{
	public const string TYPENAME = "writer";

	/// <summary>
	/// Null until a writer(...) signature succeeds, and null again after Release(); setters,
	/// getters and write methods use it directly.
	/// </summary>
	private StreamWriter _sw;

	public Rwriter() { _typename = TYPENAME; }
	public static Rtype InstanceGetter() { return new Rwriter(); }
	public override Rtype _replica(VirtualMachine vm) { return new Rwriter(); }
	public override Rbool Fitted(VirtualMachine vm) { return new Rbool(null != _sw); }

	public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
	{
		switch (signature)
		{
		// Overwrites any existing file; StreamWriter's default encoding here is UTF-8 without a
		// byte-order mark.
		case "writer(string)":
			{
				string path = (string)((Rstring)argqueue.Dequeue());
				this._sw = new StreamWriter(path);
				return true;
			}
		case "writer(string,bool)":
			{
				string path = (string)((Rstring)argqueue.Dequeue());
				bool append = (bool)((Rbool)argqueue.Dequeue());
				// If append is true, text is added to the end of an existing file; if false, the
				// file is truncated. A missing file is created either way.
				this._sw = new StreamWriter(path, append);
				return true;
			}
		case "writer(string,bool,bool)":
			{
				string path = (string)((Rstring)argqueue.Dequeue());
				bool append = (bool)((Rbool)argqueue.Dequeue());
				// The third argument decides whether a UTF-8 byte-order mark is written at the
				// start of the file.
				Encoding enc = new UTF8Encoding((bool)((Rbool)argqueue.Dequeue()));
				this._sw = new StreamWriter(path, append, enc);
				return true;
			}
		case "writer(string,string)":
			{
				string path = (string)((Rstring)argqueue.Dequeue());
				Encoding enc = Encoding.GetEncoding((string)((Rstring)argqueue.Dequeue()));
				// Passing false means this signature always overwrites the file.
				this._sw = new StreamWriter(path, false, enc);
				return true;
			}
		case "writer(string,bool,string)":
			{
				string path = (string)((Rstring)argqueue.Dequeue());
				bool append = (bool)((Rbool)argqueue.Dequeue());
				Encoding enc = Encoding.GetEncoding((string)((Rstring)argqueue.Dequeue()));
				this._sw = new StreamWriter(path, append, enc);
				return true;
			}
		}
		return false;
	}

	public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
	{
		switch (signature)
		{
		case "AutoFlush(bool)": // .NET プロパティ流
		{
			// With AutoFlush true, each Write is flushed at once; otherwise output may stay
			// buffered until Flush() or Release().
			this._sw.AutoFlush = (bool)(Rbool)arg;
			return true;
		}
		case "NewLine(string)":
		{
			this._sw.NewLine = (string)(Rstring)arg;
			return true;
		}
		}
		return false;
	}

	/// <summary>
	/// Unknown property names return null rather than a value.
	/// </summary>
	public override Rtype _getter(string signature, VirtualMachine vm)
	{
		switch (signature)
		{
		case "AutoFlush": // .NET プロパティ流
			return new Rbool(this._sw.AutoFlush);
		case "NewLine":
			return new Rstring(this._sw.NewLine);
		}
		return null;
	}

	public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
	{
		switch (signature)
		{
		case "Release()":
		{
			if (null != this._sw)
			{
				this._sw.Dispose();
				this._sw = null;
			}
			return new Rvoid();
		}
		case "Flush()":
		{
			this._sw.Flush();
			return new Rvoid();
		}
		case "Write(string)":
		{
			string txt = (string)((Rstring)argqueue.Dequeue());
			this._sw.Write(txt);
			return new Rvoid();
		}
		case "WriteLine()":
		{
			this._sw.WriteLine();
			return new Rvoid();
		}
		case "WriteLine(string)":
		{
			string txt = (string)((Rstring)argqueue.Dequeue());
			this._sw.WriteLine(txt);
			return new Rvoid();
		}
		}
		return null;
	}
}
