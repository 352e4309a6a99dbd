// Stand-in for Rice.dll: the exception classes that Cooker's error lists name. See ../../README.md.
using System;

namespace Rice
{
    public class RiceException : Exception
    {
        public string TypeName { get { return GetType().Name; } }
        public string Name = "";
        public string SourceFile = "";
        public int NumberOfLine;
        public string StringOfLine = "";
        public string ClassName = "";

        public RiceException(string message) : base(message) { }
    }

    public class TokenizerException : RiceException
    {
        public string Val = "";
        public TokenizerException(string message, string val) : base(message) { Val = val; }
    }

    public class InterPreterException : RiceException
    {
        public InterPreterException(string message) : base(message) { }
    }

    public class VirtualMachineException : RiceException
    {
        public VirtualMachineException(string message) : base(message) { }
    }

    public class VirtualMachineNoClassException : RiceException
    {
        public string NoClassName = "";
        public VirtualMachineNoClassException(string message, string noClassName) : base(message) { NoClassName = noClassName; }
    }

    public class RtypeException : RiceException
    {
        public string ObjectType = "";
        public string Context = "";
        public string Signature = "";
        public RtypeException(string message) : base(message) { }
    }

    public class ReplicateException : RiceException
    {
        public string ReplicatedClassName = "";
        public string FieldName = "";
        public string FieldType = "";
        public ReplicateException(string message) : base(message) { }
    }

    public class BreterException : RiceException
    {
        public BreterException(string message) : base(message) { }
    }

    public class UnknownException : RiceException
    {
        public string OriginalExceptionTypeName = "";
        public UnknownException(Exception original) : base(original.Message)
        {
            OriginalExceptionTypeName = original.GetType().Name;
        }
    }

    public class UserException : RiceException
    {
        public UserException(string message) : base(message) { }
    }
}
