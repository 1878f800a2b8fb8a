// Does AutoCAD's part for the plug-in: it registers each [LispFunction] method under its name, keeps one
// instance of the declaring class for the drawing, and runs the AutoLISP calls typed on standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace SLSQLite._18.Example
{
    /// <summary>
    /// Main builds a case-insensitive name table from the LispFunction attributes, then handles one
    /// line at a time. Parse splits the line into a name and typed values, and Main packs those
    /// values into a ResultBuffer. Main then invokes the matching method on the cached instance of
    /// its class, and Show turns the result back into text. The instance table lasts across all
    /// lines, so state a call leaves in an instance's fields is seen by later calls to that class.
    /// A failure on one line is printed as an error line, and reading goes on.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (MethodInfo method in typeof(SLSQLite).Assembly.GetTypes().SelectMany(type => type.GetMethods()))
            {
                foreach (LispFunctionAttribute attribute in method.GetCustomAttributes(typeof(LispFunctionAttribute), false))
                {
                    // When two attributes give the same name, the method found last keeps it;
                    // because of the comparer, names differing only in case share one entry.
                    functions[attribute.GlobalName] = method;
                }
            }
            var instances = new Dictionary<Type, object>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                try
                {
                    List<object> call = Parse(line);
                    MethodInfo function;
                    // call[0] is always text, so even a numeric-looking name is looked up rather
                    // than parsed; for the input (), Parse returns no items, call[0] throws, and
                    // the catch below prints the error.
                    if (!functions.TryGetValue(call[0].ToString(), out function))
                    {
                        Console.WriteLine("; error: no function definition: " + call[0]);
                        continue;
                    }
                    // A call with no arguments passes null rather than an empty buffer, so each
                    // function sees null in that case.
                    ResultBuffer arguments = call.Count > 1 ? new ResultBuffer() : null;
                    foreach (object argument in call.Skip(1))
                    {
                        // Parse yields only strings, ints and doubles, so the last branch covers
                        // the doubles: (F "a" 1 2.5) gives Text, Int32 and Double.
                        LispDataType type = argument is string ? LispDataType.Text : argument is int ? LispDataType.Int32 : LispDataType.Double;
                        arguments.Add(new TypedValue((int)type, argument));
                    }
                    object instance;
                    if (!instances.TryGetValue(function.DeclaringType, out instance))
                    {
                        // Created on first use with the parameterless constructor, then reused for
                        // every later line.
                        instance = instances[function.DeclaringType] = Activator.CreateInstance(function.DeclaringType);
                    }
                    // Each registered method receives the buffer as its one argument.
                    Console.WriteLine(Show(function.Invoke(instance, new object[] { arguments })));
                }
                catch (System.Exception ex)
                {
                    // Invoke wraps an exception thrown inside the function in
                    // TargetInvocationException; unwrapping it prints the function's own message
                    // instead of the wrapper's.
                    Console.WriteLine("; error: " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
                }
            }
        }

        /// <summary>Splits a call such as (NAME "text" 1 2.5) into its name and its argument values.</summary>
        private static List<object> Parse(string line)
        {
            // Only the outer parentheses are checked; the loop reads what lies between them, from
            // index 1 to Length - 2.
            if (!line.StartsWith("(") || !line.EndsWith(")"))
            {
                throw new FormatException("malformed list on input");
            }
            var items = new List<object>();
            for (int i = 1; i < line.Length - 1; i++)
            {
                var token = new StringBuilder();
                if (line[i] == '"')
                {
                    // A backslash copies the next character literally, so "a\"b" yields a"b; the
                    // outer loop's i++ then steps past the closing quote.
                    for (i++; line[i] != '"'; i++)
                    {
                        token.Append(line[i] == '\\' ? line[++i] : line[i]);
                    }
                    items.Add(token.ToString());
                    continue;
                }
                for (; i < line.Length - 1 && !char.IsWhiteSpace(line[i]); i++)
                {
                    token.Append(line[i]);
                }
                // Runs of whitespace leave an empty token, which is skipped.
                if (token.Length == 0)
                {
                    continue;
                }
                int integer;
                // The first token is the function name and stays text even if it looks numeric.
                if (items.Count == 0)
                {
                    items.Add(token.ToString());
                }
                else if (int.TryParse(token.ToString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out integer))
                {
                    items.Add(integer);
                }
                else
                {
                    // A token that is not a plain int, such as 2.5, 1e3 or 3000000000, is read as
                    // a double; anything else, such as a bare symbol, makes double.Parse throw
                    // FormatException, which Main reports.
                    items.Add(double.Parse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture));
                }
            }
            return items;
        }

        /// <summary>Writes a result the way AutoLISP prints it.</summary>
        private static string Show(object result)
        {
            if (result is string)
            {
                // Backslashes are doubled before quotes are escaped, so the backslashes added for
                // quotes are not doubled again.
                return "\"" + ((string)result).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }
            if (result is double)
            {
                // At least one decimal is always written, so 3.0 prints as 3.0 rather than 3,
                // which keeps reals apart from integers.
                return ((double)result).ToString("0.0#############", CultureInfo.InvariantCulture);
            }
            var buffer = result as ResultBuffer;
            if (buffer == null)
            {
                // Ints and other non-buffer values use invariant-culture text, and a null result
                // prints as nil.
                return result == null ? "nil" : Convert.ToString(result, CultureInfo.InvariantCulture);
            }
            var text = new StringBuilder();
            foreach (TypedValue value in buffer.AsArray())
            {
                // ListEnd is handled before the spacing check, so no space ever comes before a
                // closing parenthesis.
                if (value.TypeCode == (int)LispDataType.ListEnd)
                {
                    text.Append(')');
                    continue;
                }
                // A space separates items except right after an opening parenthesis: ListBegin,
                // Text a, Int32 1, ListEnd prints ("a" 1).
                if (text.Length > 0 && text[text.Length - 1] != '(')
                {
                    text.Append(' ');
                }
                // Each element goes back through Show, so nested strings and reals get the same
                // quoting and decimals, and a Nil element's null value prints as nil.
                text.Append(value.TypeCode == (int)LispDataType.ListBegin ? "(" : Show(value.Value));
            }
            // An empty buffer prints as nil, just like a null result.
            return text.Length == 0 ? "nil" : text.ToString();
        }
    }
}
