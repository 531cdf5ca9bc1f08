// Stand-in for the Opencoding dev console's command system (Opencoding.CommandHandlerSystem): objects
// register their [CommandHandler] methods and properties, and a typed line runs one. Only the
// members this project calls, plus RunCommand for the host's typed lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Opencoding.Commons;
using UnityEngine;

namespace Opencoding.CommandHandlerSystem
{
    /// <summary>
    /// RegisterCommandHandlers records an object's methods and properties that carry
    /// CommandHandlerAttribute, first dropping that object's earlier entries so that registering
    /// twice adds no duplicates. RunCommand splits a line on whitespace, picks the latest member
    /// whose name matches case-insensitively, converts the remaining words through
    /// ArgumentConverter, and then reads or writes a property or calls a method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class CommandHandlerAttribute : Attribute
    {
    }

    public static class CommandHandlers
    {
        class Command
        {
            public object Owner;
            public MemberInfo Member;
        }

        const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly List<Command> _commands = new List<Command>();

        static CommandHandlers()
        {
            EngineHost.Resetting += () => _commands.Clear();
        }

        public static void RegisterCommandHandlers(object obj)
        {
            UnregisterCommandHandlers(obj);
            foreach (MemberInfo m in obj.GetType().GetMembers(Flags))
            {
                if ((m is MethodInfo || m is PropertyInfo) && m.IsDefined(typeof(CommandHandlerAttribute), true))
                {
                    _commands.Add(new Command { Owner = obj, Member = m });
                }
            }
        }

        public static void UnregisterCommandHandlers(object obj)
        {
            _commands.RemoveAll(c => ReferenceEquals(c.Owner, obj));
        }

        /// <summary>
        /// Runs a typed line `Name arg arg` (name case-insensitive; the latest registration wins) and
        /// returns what it printed. Errors run nothing and go through Debug.LogError.
        /// </summary>
        public static string RunCommand(string line)
        {
            string[] parts = (line ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return Error("Empty command");
            }
            Command cmd = _commands.FindLast(c => string.Equals(c.Member.Name, parts[0], StringComparison.OrdinalIgnoreCase));
            if (cmd == null)
            {
                return Error("Unknown command: " + parts[0]);
            }
            string[] args = parts.Skip(1).ToArray();
            try
            {
                return cmd.Member is PropertyInfo p ? RunProperty(cmd.Owner, p, args) : RunMethod(cmd.Owner, (MethodInfo)cmd.Member, args);
            }
            catch (TargetInvocationException e)
            {
                return Error(cmd.Member.Name + " failed: " + e.InnerException);
            }
        }

        static string RunProperty(object owner, PropertyInfo p, string[] args)
        {
            object target = (p.GetMethod ?? p.SetMethod).IsStatic ? null : owner;
            string usage = "usage: " + p.Name + " [" + ArgumentConverter.TypeName(p.PropertyType) + "]";
            // A property read takes no argument and a write takes one; a write-only property given
            // no argument, or any property given two, only logs the usage.
            if (args.Length > 1 || (args.Length == 0 && !p.CanRead) || (args.Length == 1 && !p.CanWrite))
            {
                return Error(usage);
            }
            if (args.Length == 1)
            {
                if (!ArgumentConverter.TryConvert(args[0], p.PropertyType, out object value))
                {
                    return Error("Bad value '" + args[0] + "' for " + p.Name + "; " + usage);
                }
                p.SetValue(target, value);
                if (!p.CanRead)
                {
                    return Print(p.Name + " set to " + Format(value));
                }
            }
            return Print(p.Name + " = " + Format(p.GetValue(target)));
        }

        static string RunMethod(object owner, MethodInfo m, string[] args)
        {
            ParameterInfo[] ps = m.GetParameters();
            string usage = "usage: " + m.Name + string.Concat(ps.Select(q => " " + (q.HasDefaultValue ? "[" : "") + q.Name + ":" + ArgumentConverter.TypeName(q.ParameterType) + (q.HasDefaultValue ? "]" : "")));
            if (args.Length > ps.Length)
            {
                return Error("Too many arguments; " + usage);
            }
            object[] values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                if (i >= args.Length)
                {
                    if (!ps[i].HasDefaultValue)
                    {
                        return Error("Missing argument " + ps[i].Name + "; " + usage);
                    }
                    values[i] = ps[i].DefaultValue;
                }
                else if (!ArgumentConverter.TryConvert(args[i], ps[i].ParameterType, out values[i]))
                {
                    return Error("Bad value '" + args[i] + "' for " + ps[i].Name + "; " + usage);
                }
            }
            object result = m.Invoke(m.IsStatic ? null : owner, values);
            return m.ReturnType == typeof(void) ? string.Empty : Print(m.Name + " returned " + Format(result));
        }

        static string Format(object value)
        {
            return value == null ? "null" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static string Print(string text)
        {
            Debug.Log(text);
            return text;
        }

        static string Error(string text)
        {
            Debug.LogError(text);
            return text;
        }
    }
}
