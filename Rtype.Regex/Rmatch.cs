using Rice;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

///<summary>Match type</summary>
public class Rmatch : Rtype
{
	private Match _match;

	/// <summary>
	/// Gives the wrapped Match, or null for an unfitted instance.
	/// </summary>
	public static implicit operator Match(Rmatch rmh)
	{
		return rmh._match;
	}

	public const string TYPENAME = "match";

	///<summary>This is not to be used</summary>
	public Rmatch()
	{
		// Script code cannot fit this instance, since _fitter accepts no signature. Fitted
		// instances only come from the Rmatch(Match) constructor.
		_typename = TYPENAME;
	}

	/// <summary>Used by match methods</summary>
	public Rmatch(Match ma)
	{
		_typename = TYPENAME;
		_match = ma;
	}
	#region "Rice/prototype bureaucracy"

	/// <summary>InstanceGetter method for prototype system.</summary>
	public static Rtype InstanceGetter()
	{
		return new Rmatch();
	}

	/// <summary>Creates an uninitialized (unfitted) replica of an instance</summary>
	public override Rtype _replica(VirtualMachine vm)
	{
		return new Rmatch();
	}

	///<summary>Mostly low-level query</summary>
	public override Rbool Fitted(VirtualMachine vm)
	{
		// Even a failed match is fitted. Check Success to tell whether anything matched.
		return new Rbool(_match != null);
	}

	/// <summary>
	/// Called when proto is fitting a match
	/// </summary>
	/// <param name="signature">match signature</param>
	/// <param name="vm">Rice virtual machine</param>
	/// <param name="argqueue">constructor arguments</param>
	public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
	{
		// no constructor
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
		// no setters
		return false;

	}

	/// <summary>
	/// Called when proto is getting a property
	/// </summary>
	/// <param name="signature">getter signature</param>
	/// <param name="vm">Rice virtual machine</param>
	public override Rtype _getter(string signature, VirtualMachine vm)
	{
		switch (signature)
		{
			case "GroupCount":
				// The count includes group 0, the whole match. For example, "(a)(b)" gives 3.
				return new Rint(_match.Groups.Count);
			case "Index":
				return new Rint(_match.Index);
			case "Length":
				return new Rint(_match.Length);
			case "Success":
				// On a failed match Success is false, Value is "", and Index and Length are 0.
				return new Rbool(_match.Success);
			case "Value":
				return new Rstring(_match.Value);
		}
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
			case "Groups()":
				{
					var lst = new List<Rtype>();
					// Group 0 comes first, then the groups in the order of Match.Groups. A group
					// that took no part in the match gives "".
					foreach (Group item in _match.Groups)
					{
						lst.Add(new Rstring(item.Value));
					}
					return new Rlist(lst, "string", true);
				}
			case "Group(int)":
				{
					var pos = (Rint)argqueue.Dequeue();
					// An index beyond GroupCount gives "" instead of throwing.
					return new Rstring(_match.Groups[pos].Value);
				}
			case "Group(string)":
				{
					var sid = (Rstring)argqueue.Dequeue();
					// An unknown group name gives "" instead of throwing.
					return new Rstring(_match.Groups[sid].Value);
				}
		}
		return null;
	}
	#endregion
}
