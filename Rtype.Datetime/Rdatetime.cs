/*
 * Wraps a .NET DateTime as the script-visible "datetime" value, and scripts reach it only through
 * string signatures. _fitter sets the wrapped value from constructor arguments taken off the
 * argument queue. _getter maps property names to new wrapped ints, longs, strings or datetimes.
 * _method runs formatting, date arithmetic, comparisons and differences. Add calls and Now return
 * new instances and leave this one unchanged, and _setter rejects every signature.
 */
using System;
using System.Collections.Generic;

using Rice;

public class Rdatetime : Rtype {
    public const string TYPENAME = "datetime";
	DateTime _dt = new DateTime();

	/****************************************************************************/

	public Rdatetime() {
		_typename = TYPENAME;
		// A datetime built with no arguments holds the current local time until _fitter overwrites
		// it.
		_dt = DateTime.Now;
	}

	public Rdatetime(DateTime dt) {
		_typename = TYPENAME;
		_dt = dt;
	}

	/// <summary>
	/// This conversion lets the comparison and difference cases below cast a dequeued argument back
	/// to DateTime.
	/// </summary>
	public static implicit operator DateTime(Rdatetime dt) {
		return dt._dt;
	}

	public static Rtype InstanceGetter() {
		return new Rdatetime();
	}

	/// <summary>
	/// Returns a fresh instance holding the current time, not a copy of this instance's _dt.
	/// </summary>
	public override Rtype _replica(VirtualMachine vm) {
		return new Rdatetime();
	}

	public override Rbool Fitted(VirtualMachine vm) {
		return new Rbool(true);
	}

	/****************************************************************************/
	
	public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue) {
		switch (signature) {
		// Arguments are dequeued in signature order: year first, second last. Out-of-range values
		// such as month 13 make the DateTime constructor throw.
		case "datetime(int,int,int,int,int,int)":
			var year = (Rint) argqueue.Dequeue();
			var month = (Rint) argqueue.Dequeue();
			var day = (Rint) argqueue.Dequeue();
			var hour = (Rint) argqueue.Dequeue();
			var minute = (Rint) argqueue.Dequeue();
			var second = (Rint) argqueue.Dequeue();
			_dt = new DateTime(year, month, day, hour, minute, second);
			return true;
		case "datetime(string)":
			// Parse uses the current culture, and text it cannot read throws instead of returning
			// false.
			_dt = DateTime.Parse((Rstring) argqueue.Dequeue());
			return true;
		}

		// False tells the caller that this type does not handle the constructor signature.
		return false;
	}

	public override bool _setter(string signature, VirtualMachine vm, Rtype arg) {
		return false;
	}

	public override Rtype _getter(string signature, VirtualMachine vm) {
		switch (signature) {
		case "Now":
			// Now reads the clock afresh and ignores _dt.
			return new Rdatetime(DateTime.Now);
		case "Year":
			return new Rint(_dt.Year);
		case "Month":
			return new Rint(_dt.Month);
		case "Day":
			return new Rint(_dt.Day);
		case "Hour":
			return new Rint(_dt.Hour);
		case "Minute":
			return new Rint(_dt.Minute);
		case "Second":
			return new Rint(_dt.Second);
		case "ShortDate":
			return new Rstring(_dt.ToShortDateString());
		case "LongDate":
			return new Rstring(_dt.ToLongDateString());
		case "ShortTime":
			return new Rstring(_dt.ToShortTimeString());
		case "LongTime":
			return new Rstring(_dt.ToLongTimeString());
		case "Ticks":
			return new Rlong(_dt.Ticks);
		case "Millisecond":
			return new Rint(_dt.Millisecond);
		case "DayOfWeek":
			// The enum cast numbers Sunday as 0 through Saturday as 6.
			return new Rint((Int32)_dt.DayOfWeek);
		case "DayOfYear":
			return new Rint(_dt.DayOfYear);
		}

		// Null signals an unknown property name.
		return null;
	}

	public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue) {
		switch (signature) {
		case "ToString()":
			return new Rstring(_dt.ToString());
		case "ToString(string)":
			return new Rstring(_dt.ToString((Rstring) argqueue.Dequeue()));
        case "AddYears(int)":
            return new Rdatetime(_dt.AddYears((Rint)argqueue.Dequeue()));
        case "AddMonths(int)":
            return new Rdatetime(_dt.AddMonths((Rint)argqueue.Dequeue()));
        case "AddDays(int)":
            return new Rdatetime(_dt.AddDays((Rint)argqueue.Dequeue()));
        case "AddHours(int)":
            return new Rdatetime(_dt.AddHours((Rint)argqueue.Dequeue()));
        case "AddMinutes(int)":
            return new Rdatetime(_dt.AddMinutes((Rint)argqueue.Dequeue()));
        case "AddSeconds(int)":
            return new Rdatetime(_dt.AddSeconds((Rint)argqueue.Dequeue()));
        case "Less(datetime)":
            return new Rbool(_dt < (DateTime)(Rdatetime) argqueue.Dequeue());
        case "Equal(datetime)":
            return new Rbool(_dt == (DateTime)(Rdatetime) argqueue.Dequeue());
        case "Greater(datetime)":
            return new Rbool(_dt > (DateTime)(Rdatetime) argqueue.Dequeue());
        case "TicksDiff(datetime)":
            // Each difference is this value minus the argument, so an earlier argument gives a
            // positive result. For example, 10:00 minus 09:30 gives MinDiff 30.0.
            return new Rlong((_dt - (DateTime)(Rdatetime) argqueue.Dequeue()).Ticks);
        case "MsecDiff(datetime)":
            return new Rreal((_dt - (DateTime)(Rdatetime) argqueue.Dequeue()).TotalMilliseconds);
        case "SecDiff(datetime)":
            return new Rreal((_dt - (DateTime)(Rdatetime) argqueue.Dequeue()).TotalSeconds);
        case "MinDiff(datetime)":
            return new Rreal((_dt - (DateTime)(Rdatetime) argqueue.Dequeue()).TotalMinutes);
        case "HourDiff(datetime)":
            return new Rreal((_dt - (DateTime)(Rdatetime) argqueue.Dequeue()).TotalHours);
        case "DayDiff(datetime)":
            return new Rreal((_dt - (DateTime)(Rdatetime) argqueue.Dequeue()).TotalDays);
		}

		return null;
	}
}
