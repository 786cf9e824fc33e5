using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using RENMETO.Installer.Customise.IIS;
using SelsaVio;

namespace InstallerToolRun
{
    /// <summary>
    /// Does the setup program's part: creates InstallerTool and calls its public method of the
    /// given name, then prints the return value and each ref value.
    /// Usage: InstallerToolRun &lt;Method&gt; [args...], or &lt;Class&gt;.&lt;Method&gt; [args...] for a public
    /// class of SelsaVio or of the library.
    /// </summary>
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: InstallerToolRun <Method> [args...] | <Class>.<Method> [args...]");
                return 2;
            }

            // LastIndexOf keeps a namespace-qualified class name whole:
            // "SelsaVio.InstallerTool.IsIISInstalled" gives type "SelsaVio.InstallerTool" and
            // method "IsIISInstalled". With no dot, dot is -1, so the whole argument is the method
            // name.
            int dot = args[0].LastIndexOf('.');
            string typeName = dot < 0 ? "InstallerTool" : args[0].Substring(0, dot);
            string methodName = args[0].Substring(dot + 1);
            string[] values = args.Skip(1).ToArray();

            // A short or full name is matched across both assemblies in order, so a short name
            // found in both resolves to the one in InstallerTool's assembly.
            Type type = new[] { typeof(InstallerTool).Assembly, typeof(IISManagerHelper).Assembly }
                .SelectMany(assembly => assembly.GetExportedTypes())
                .FirstOrDefault(item => item.Name == typeName || item.FullName == typeName);
            // A ref parameter left without an argument starts empty.
            MethodInfo method = type == null ? null : type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Where(item => item.Name == methodName && item.GetParameters().Length >= values.Length
                               && item.GetParameters().Skip(values.Length).All(parameter => parameter.ParameterType.IsByRef))
                .OrderBy(item => item.GetParameters().Length)
                .FirstOrDefault();
            // Of the overloads that fit, the one with the fewest parameters is taken. Every
            // parameter past the given values must be by-ref. An unknown class also ends here,
            // with exit code 2.
            if (method == null)
            {
                Console.Error.WriteLine("no public method " + typeName + "." + methodName + " takes " + values.Length + " arguments");
                return 2;
            }

            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                // After Invoke, by-ref results are written back into this array, which is why it
                // is printed below.
                arguments[i] = ToParameterType(i < values.Length ? values[i] : "", parameters[i].ParameterType);
            }

            object result;
            try
            {
                // A fresh instance is made through the parameterless constructor for each run, as
                // the setup program does.
                object target = method.IsStatic ? null : Activator.CreateInstance(type);
                result = method.Invoke(target, arguments);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
                return 1;
            }

            if (method.ReturnType != typeof(void))
            {
                Console.WriteLine("return: " + Format(result));
            }
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType.IsByRef)
                {
                    Console.WriteLine(parameters[i].Name + ": " + Format(arguments[i]));
                }
            }
            return 0;
        }

        /// <summary>
        /// An ArrayList from comma-separated values, an enum by name, else the plain conversion.
        /// </summary>
        static object ToParameterType(string value, Type type)
        {
            if (type.IsByRef)
            {
                type = type.GetElementType();
            }
            if (type == typeof(ArrayList))
            {
                // An empty value gives an empty list rather than one "" item; "a,b" gives two
                // items.
                return new ArrayList(value.Length == 0 ? new string[0] : value.Split(','));
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, value);
            }
            // The invariant culture makes "1.5" convert the same under any machine locale.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        static string Format(object value)
        {
            // A string is excluded because it is itself IEnumerable and would print as
            // comma-separated characters; an ArrayList of "a" and "b" prints "a,b".
            if (value is IEnumerable && !(value is string))
            {
                return string.Join(",", ((IEnumerable)value).Cast<object>());
            }
            // A null value prints as an empty string.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
