using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using fenrania.logic.BlueOS;
using LogicModule.Hosting;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;

namespace Example {
    /// <summary>
    /// Does the logic engine's part for one BlueSound node: sets parameters and inputs by port
    /// name, runs Execute after each input and prints every output each time it is set.
    /// </summary>
    public sealed class NodeHost : IDisposable {
        public NodeHost(TextWriter output) {
            Node = new BlueSound(new NodeContext());
            foreach (PropertyInfo port in Ports<OutputAttribute>()) {
                string name = port.Name;
                ((IValueObject)port.GetValue(Node)).ValueSet += (sender, e) => {
                    lock (output) {
                        output.WriteLine("{0} = {1}", name, Convert.ToString(e.NewValue, CultureInfo.InvariantCulture));
                    }
                };
            }
        }

        public BlueSound Node { get; }

        /// <summary>
        /// Sets one port from "Name=value"; the value is parsed by the port's type.
        /// </summary>
        public void Set(string assignment) {
            string[] parts = assignment.Split('=', 2);
            PropertyInfo port = typeof(BlueSound).GetProperty(parts[0].Trim());
            object valueObject = port?.GetValue(Node);
            if (valueObject == null || parts.Length < 2) {
                throw new ArgumentException("No port for " + assignment);
            }
            PropertyInfo value = valueObject.GetType().GetProperty("Value");
            value.SetValue(valueObject, Parse(parts[1].Trim(), value.PropertyType));
        }

        /// <summary>
        /// Delivers one input value, executes the node and then clears WasSet on all inputs.
        /// </summary>
        public void Input(string assignment) {
            Set(assignment);
            Node.Execute();
            foreach (PropertyInfo port in Ports<InputAttribute>()) {
                object valueObject = port.GetValue(Node);
                valueObject.GetType().GetProperty("WasSet").SetValue(valueObject, false);
            }
        }

        public void Dispose() {
            Node.Dispose();
        }

        private static object Parse(string text, Type type) {
            if (type == typeof(bool)) {
                return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) ? true
                    : text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase) ? false
                    : throw new FormatException("Not a bool: " + text);
            }
            return type == typeof(object) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private PropertyInfo[] Ports<TAttribute>() where TAttribute : Attribute {
            return typeof(BlueSound).GetProperties().Where(p => p.IsDefined(typeof(TAttribute)) && p.GetValue(Node) != null).ToArray();
        }
    }

    public static class Program {
        /// <summary>
        /// Arguments are parameters "Name=value"; standard input gives one input "Name=value" a line.
        /// </summary>
        public static void Main(string[] args) {
            using (var host = new NodeHost(Console.Out)) {
                foreach (string parameter in args) {
                    host.Set(parameter);
                }
                host.Node.Startup();
                string line;
                while ((line = Console.ReadLine()) != null) {
                    if (line.Trim().Length == 0) {
                        continue;
                    }
                    try {
                        host.Input(line);
                    } catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException) {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
        }
    }
}
