/*
 * Drives a driver class from the command line. FindDriver picks a type out of the ASCOM.PWI4
 * assembly by ProgId or full name, and Main creates one instance of it. Main then passes each
 * later argument to Run, which reads a property, sets one or invokes a method by reflection and
 * returns text for one output line. Run turns failures into text, so later calls still run and the
 * exit code stays 0. Only a missing argument (2) or an unknown id (1) changes the exit code.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AscomClient
{
    /// <summary>
    /// Plays an ASCOM client's part: creates a driver by its ProgId and calls its members.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// AscomClient &lt;ProgId&gt; &lt;call&gt;...: each call is Name (read), Name=value (set) or
        /// Name(a,b) (call), and prints one line.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: AscomClient <ProgId> <call>...");
                return 2;
            }
            Type driverType = FindDriver(args[0]);
            if (driverType == null)
            {
                Console.Error.WriteLine("No driver has the ProgId " + args[0]);
                return 1;
            }
            object driver = Activator.CreateInstance(driverType);
            foreach (string call in args.Skip(1))
            {
                Console.WriteLine(call + " -> " + Run(driver, call));
            }
            driverType.GetMethod("Dispose", Type.EmptyTypes).Invoke(driver, null);
            return 0;
        }

        /// <summary>
        /// As COM does: the class whose ProgId is the id, or, for a class without one, whose full
        /// name is.
        /// </summary>
        static Type FindDriver(string id)
        {
            return Assembly.Load("ASCOM.PWI4").GetTypes().FirstOrDefault(type =>
            {
                var progId = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute), false);
                // Only an attribute declared on the type itself counts, since inherit is false;
                // the first matching type in GetTypes order wins.
                return (progId != null ? progId.Value : type.FullName) == id;
            });
        }

        static string Run(object driver, string call)
        {
            try
            {
                Type type = driver.GetType();
                int paren = call.IndexOf('(');
                int equals = call.IndexOf('=');
                // This is tested before '=', so "Name(a=b)" is treated as a method call.
                if (paren > 0 && call.EndsWith(")"))
                {
                    string name = call.Substring(0, paren);
                    // For "Move(100)": the length is 9 and paren is 4, so 3 characters from index
                    // 5 give "100". Arguments split at every comma, so one argument can't hold a
                    // comma.
                    string inner = call.Substring(paren + 1, call.Length - paren - 2);
                    string[] texts = inner.Length == 0 ? new string[0] : inner.Split(',');
                    // Overloads are chosen by GetMethods order, taking the first one with at least
                    // as many parameters; an unknown name makes First throw, and the catch reports
                    // it.
                    MethodInfo method = type.GetMethods().First(m => m.Name == name && m.GetParameters().Length >= texts.Length);
                    // A parameter left out takes its type's default, as ASCOM's optional Raw does.
                    object[] arguments = method.GetParameters()
                        .Select((parameter, i) => i < texts.Length ? Convert(texts[i], parameter.ParameterType) : Default(parameter.ParameterType))
                        .ToArray();
                    object result = method.Invoke(driver, arguments);
                    return method.ReturnType == typeof(void) ? "OK" : Format(result);
                }
                if (equals > 0)
                {
                    PropertyInfo property = type.GetProperty(call.Substring(0, equals));
                    property.SetValue(driver, Convert(call.Substring(equals + 1), property.PropertyType));
                    return "OK";
                }
                // Text without either form is a property name; an unknown name makes GetProperty
                // return null, and the access then throws into the catch.
                return Format(type.GetProperty(call).GetValue(driver));
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions thrown inside the driver in
                // TargetInvocationException; unwrapping prints the driver's own type and message.
                Exception cause = e is TargetInvocationException ? e.InnerException : e;
                return cause.GetType().FullName + ": " + cause.Message;
            }
        }

        static object Convert(string text, Type type)
        {
            text = text.Trim();
            // Enums parse by member name or number; other types use the invariant culture, so the
            // decimal point is always '.'.
            return type.IsEnum ? Enum.Parse(type, text) : System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        static object Default(Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        static string Format(object result)
        {
            // Strings are sequences of chars, so they are excluded here to print whole; arrays and
            // other sequences print as [a, b], with nested items formatted the same way.
            if (result is IEnumerable && !(result is string))
            {
                return "[" + string.Join(", ", ((IEnumerable)result).Cast<object>().Select(Format)) + "]";
            }
            return result == null ? "null" : System.Convert.ToString(result, CultureInfo.InvariantCulture);
        }
    }
}
