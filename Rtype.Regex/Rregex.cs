using Rice;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

///<summary>Regex type</summary>
public class Rregex : Rtype
{
	/// <summary>
	/// A "regex" script object. The pattern is compiled once, when regex(string) fits it.
	/// </summary>
	private Regex _pattern;
	public static implicit operator Regex(Rregex rex)
	{
		return rex._pattern;
	}

	public const string TYPENAME = "regex";

	public Rregex()
	{
		_typename = TYPENAME;
	}

	#region "Rice/prototype bureaucracy"

	/// <summary>InstanceGetter method for prototype system.</summary>
	public static Rtype InstanceGetter()
	{
		return new Rregex();
	}

	/// <summary>Creates an uninitialized (unfitted) replica of an instance</summary>
	public override Rtype _replica(VirtualMachine vm)
	{
		return new Rregex();
	}

	///<summary>Mostly low-level query</summary>
	public override Rbool Fitted(VirtualMachine vm)
	{
		return new Rbool(_pattern != null);
	}

	/// <summary>
	/// Called when proto is fitting an regex
	/// </summary>
	/// <param name="signature">constructor signature</param>
	/// <param name="vm">Rice virtual machine</param>
	/// <param name="argqueue">constructor arguments</param>
	public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
	{
		switch (signature)
		{
			case "regex(string)":
				// An invalid pattern throws ArgumentException here. No options are set, so
				// matching is case-sensitive.
				_pattern = new Regex((Rstring)argqueue.Dequeue());
				return true;
		}
		return false;
	}

	/// <summary>
	/// Called when proto is setting a property
	/// </summary>
	/// <param name="signature">setter signature</param>
	/// <param name="vm">Rice virtual machine</param>
	/// <param name="arg">property value</param>
	public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
	{
		// Has no setters or getters; everything goes through methods.
		return false;
	}

	/// <summary>
	/// Called when proto is getting a property
	/// </summary>
	/// <param name="signature">getter signature</param>
	/// <param name="vm">Rice virtual machine</param>
	public override Rtype _getter(string signature, VirtualMachine vm)
	{
		return null;
	}

	/// <summary>
	/// Called when proto is invoking a method
	/// </summary>
	/// <param name="signature">method signature</param>
	/// <param name="vm">Rice virtual machine</param>
	/// <param name="argqueue">method arguments</param>
	public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
	{
		switch (signature)
		{
			case "IsMatch(string)":
				{
					var ss = (Rstring)argqueue.Dequeue();
					return new Rbool(_pattern.IsMatch(ss));
				}
			case "Match(string)":
				{
					var ss = (Rstring)argqueue.Dequeue();
					// Returns only the first match's text. No match gives "", which cannot be told
					// apart from an empty match, so use MatchM for Success.
					return new Rstring(_pattern.Match(ss).Value);
				}
			case "MatchM(string)":
				{
					var ss = (Rstring)argqueue.Dequeue();
					return new Rmatch(_pattern.Match(ss));
				}
			case "Matches(string)":
				{
					var ss = (Rstring)argqueue.Dequeue();
					// Collects all non-overlapping matches from left to right.
					var mc = _pattern.Matches(ss);
					var lst = new List<Rtype>();
					foreach (Match item in mc)
					{
						lst.Add(new Rstring(item.Value));
					}
					return new Rlist(lst, "string", true);
				}
			case "MatchesM(string)":
				{
					var ss = (Rstring)argqueue.Dequeue();
					var mc = _pattern.Matches(ss);
					var lst = new List<Rtype>();
					foreach (Match item in mc)
					{
						lst.Add(new Rmatch(item));
					}
					return new Rlist(lst, Rmatch.TYPENAME, true);
				}
			case "Delete(string)":
				{
					var ss = (Rstring)argqueue.Dequeue();
					// Removes every match. For example, "[0-9]" on "a1b22" gives "ab".
					return new Rstring(_pattern.Replace(ss, ""));
				}
			case "Replace(string,string)":
				{
					var ss = (Rstring)argqueue.Dequeue();
					var repl = (Rstring)argqueue.Dequeue();
					// repl uses .NET substitutions: $1, ${name}, and $$ for a literal dollar. For
					// example, "(\w+)@" on "ab@x" with "$1#" gives "ab#x".
					return new Rstring(_pattern.Replace(ss, repl));
				}
			case "Split(string)":
				{
					var ss = (Rstring)argqueue.Dequeue();
					// Adjacent separators give empty items, and captured groups are included. For
					// example, "," on "a,,b" gives "a", "", "b", while "(,)" on "a,b" gives "a",
					// ",", "b".
					var arr = _pattern.Split(ss);
					var lst = new List<Rtype>();
					foreach (var item in arr)
					{
						lst.Add(new Rstring(item));
					}
					return new Rlist(lst, "string", true);
				}
		}
		return null;
	}
	#endregion
}
