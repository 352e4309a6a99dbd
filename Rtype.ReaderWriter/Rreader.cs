/*
 * Wraps a StreamReader as a script-level "reader" value. _fitter opens the file by the chosen
 * constructor signature, and the getters report end of stream. _method reads a character, a line
 * or the rest of the file until Release disposes the stream and clears the field. Fitted is false
 * again after that.
 */
using System.IO;
using System.Text;
using System.Collections.Generic;
using Rice;

public class Rreader : Rtype
{
	public const string TYPENAME = "reader";

	/// <summary>
	/// Null until a reader(...) signature succeeds in _fitter, and null again after Release();
	/// getters and read methods use it directly.
	/// </summary>
	private StreamReader _sr;

	public Rreader() { _typename = TYPENAME; }
	public static Rtype InstanceGetter() { return new Rreader(); }
	public override Rtype _replica(VirtualMachine vm) { return new Rreader(); }
	public override Rbool Fitted(VirtualMachine vm) { return new Rbool(null != _sr); }

	/// <summary>
	/// Arguments are dequeued in the order the signature lists them; an unmatched signature returns
	/// false without touching the queue.
	/// </summary>
	public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
	{
		switch (signature)
		{
		case "reader(string)":
			{
				string path = (string)((Rstring)argqueue.Dequeue());
				UTF8Encoding utf8 = new UTF8Encoding();
				this._sr = new StreamReader(path, utf8);
				return true;
			}
		case "reader(string,bool)":
			{
				string path = (string)((Rstring)argqueue.Dequeue());
				bool alive = (bool)((Rbool)argqueue.Dequeue());
				FileStream fs = null;
				// When alive is true, FileShare.ReadWrite lets other processes keep writing the
				// file while it is read; otherwise they may only read it.
				if (alive)
				{
					fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				}
				else
				{
					fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
				}
				this._sr = new StreamReader(fs);
				return true;
			}
		case "reader(string,string)":
			{
				string path = (string)((Rstring)argqueue.Dequeue());
				// Encoding.GetEncoding throws on an unknown encoding name, so the reader stays
				// unopened.
				Encoding enc = Encoding.GetEncoding((string)((Rstring)argqueue.Dequeue()));
				this._sr = new StreamReader(path, enc, false);
				return true;
			}
		case "reader(string,string,bool)":
			{
				string path = (string)((Rstring)argqueue.Dequeue());
				Encoding enc = Encoding.GetEncoding((string)((Rstring)argqueue.Dequeue()));
				bool alive = (bool)((Rbool)argqueue.Dequeue());
				FileStream fs = null;
				if (alive)
				{
					fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				}
				else
				{
					fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
				}
				this._sr = new StreamReader(fs, enc);
				return true;
			}
		}
		return false;
	}

	public override bool _setter(string signature, VirtualMachine vm, Rtype arg) { return false; }

	public override Rtype _getter(string signature, VirtualMachine vm)
	{
		switch (signature)
		{
		case "EndOfStream": // .NET プロパティ流
			return new Rbool(this._sr.EndOfStream);
		case "EOF": // Rice 独自名
			return new Rbool(this._sr.EndOfStream);
		}
		return null;
	}

	public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
	{
		switch (signature)
		{
		case "Release()":
		{
			if (null != this._sr)
			{
				this._sr.Dispose();
				this._sr = null;
			}
			return new Rvoid();
		}
		case "Peek()":
		{
			int c = this._sr.Peek();
			// At end of stream this yields a default Rstring instead of throwing, unlike Read()
			// and ReadLine().
			if (-1 == c)
			{
				return new Rstring();
			}
			return new Rstring(((char)c).ToString());
		}
		case "Read()":
		{
			int c = this._sr.Read();
			if (-1 == c)
			{
				throw vm.GetRtypeException(RiceManager.SetMessage("Rise-Rfilereader01", "End of file."));
			}
			// Joins a surrogate pair into one two-char string, e.g. U+1F600 read as D83D then
			// DE00. At end, Peek's -1 casts to U+FFFF, which is no low surrogate, so a lone high
			// surrogate comes back alone.
			if (char.IsHighSurrogate((char)c) && char.IsLowSurrogate((char)this._sr.Peek()))
			{
				return new Rstring(new string(new char[] { (char)c, (char)this._sr.Read() }));
			}
			return new Rstring(((char)c).ToString());
		}
		case "ReadLine()":
		{
			string line = this._sr.ReadLine();
			if (null == line) // EOF
			{
				throw vm.GetRtypeException(RiceManager.SetMessage("Rise-Rfilereader01", "End of file."));
			}
			return new Rstring(line);
		}
		case "ReadToEnd()":
		{
			// Returns whatever remains, possibly nothing, and never throws at end of stream.
			return new Rstring(this._sr.ReadToEnd());
		}
		}
		return null;
	}
}
