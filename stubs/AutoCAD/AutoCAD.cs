// A stand-in for AutoCAD's .NET API, which loads only inside AutoCAD: just the types and members
// that the plug-in and the example host call, so that the plug-in builds and runs outside it.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Marks a method that the host makes callable from AutoLISP under GlobalName.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    /// <summary>The type codes of the values that pass between AutoLISP and the plug-in.</summary>
    public enum LispDataType
    {
        Text,
        Int32,
        Double,
        ListBegin,
        ListEnd,
        Nil
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>One value with its type code.</summary>
    public struct TypedValue
    {
        public TypedValue(int typeCode) : this(typeCode, null)
        {
        }

        public TypedValue(int typeCode, object value)
        {
            TypeCode = typeCode;
            Value = value;
        }

        public int TypeCode { get; }

        public object Value { get; }
    }

    /// <summary>The list of typed values that a Lisp function takes and returns.</summary>
    public class ResultBuffer
    {
        private readonly List<TypedValue> values = new List<TypedValue>();

        public void Add(TypedValue value)
        {
            values.Add(value);
        }

        public TypedValue[] AsArray()
        {
            return values.ToArray();
        }
    }
}
