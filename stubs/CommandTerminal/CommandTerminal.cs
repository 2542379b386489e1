// Stand-in for CommandTerminal, the game's console: finds the [RegisterCommand] methods of the loaded assemblies, fills their typed parameters (the [TerminalArg] generators first, then the typed words) and keeps the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CommandTerminal
{
	[AttributeUsage(AttributeTargets.Method)]
	public class RegisterCommandAttribute : Attribute
	{
		public RegisterCommandAttribute() { }
		public string Name { get; set; }
		public string Help { get; set; }
		public string Hint { get; set; }
		public int MinArgCount { get; set; } = 0;
		public int MaxArgCount { get; set; } = -1;
	}

	public struct CommandArg
	{
		public string String { get; set; }
		/// <summary>
		/// This stub offers only Int; CommandTerminal's CommandArg also has Float and Bool, which
		/// are parsed and reported the same way.
		/// </summary>
		public int Int => Parse(int.TryParse(String, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v), v, "int");
		T Parse<T>(bool ok, T value, string type)
		{
			if (ok) return value;
			Terminal.Shell.IssueErrorMessage("Incorrect type for {0}, expected <{1}>", String, type);
			return default;
		}
		public override string ToString() => String;
	}

	public enum TerminalLogType { Error, Assert, Warning, Message, Exception, Input, ShellMessage }
	public struct LogItem { public TerminalLogType type; public string message; }

	public class CommandLog
	{
		public List<LogItem> Logs { get; } = new List<LogItem>();
		/// <summary>Raised for each line logged (the start prints them).</summary>
		public event Action<LogItem> Logged;
		/// <summary>
		/// This stub keeps every line; CommandTerminal's CommandLog drops the oldest lines once it
		/// holds its maximum count.
		/// </summary>
		public void HandleLog(string message, TerminalLogType type)
		{
			var item = new LogItem { message = message, type = type };
			Logs.Add(item);
			Logged?.Invoke(item);
		}
	}

	public class CommandInfo
	{
		public string name, help;
		public int minArgs, maxArgs;
		public MethodInfo method;
	}

	public class CommandShell
	{
		static readonly Regex words = new Regex("\"([^\"]*)\"|(\\S+)");
		public Dictionary<string, CommandInfo> Commands { get; } = new Dictionary<string, CommandInfo>(StringComparer.OrdinalIgnoreCase);
		public string IssuedErrorMessage { get; private set; }

		public void IssueErrorMessage(string format, params object[] message)
		{
			IssuedErrorMessage = message.Length == 0 ? format : string.Format(format, message);
		}

		/// <summary>Registers every [RegisterCommand] method of the loaded assemblies that use this library.</summary>
		public void RegisterCommands()
		{
			var own = typeof(RegisterCommandAttribute).Assembly.GetName().Name;
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(r => r.Name == own)))
			{
				Type[] types;
				try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
				foreach (var type in types)
					foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
					{
						var attr = m.GetCustomAttribute<RegisterCommandAttribute>();
						if (attr == null) continue;
						var name = attr.Name ?? m.Name;
						Commands[name] = new CommandInfo { name = name, help = attr.Help, minArgs = attr.MinArgCount, maxArgs = attr.MaxArgCount, method = m };
					}
			}
			Commands["help"] = new CommandInfo { name = "help", help = "List the commands, or show one command's help", maxArgs = 1, method = typeof(CommandShell).GetMethod(nameof(Help), BindingFlags.NonPublic | BindingFlags.Static) };
		}

		static void Help(CommandArg[] args)
		{
			if (args.Length == 1)
			{
				if (!Terminal.Shell.Commands.TryGetValue(args[0].String, out var c)) { Terminal.Shell.IssueErrorMessage("Command {0} could not be found.", args[0].String); return; }
				Terminal.Log("{0}: {1}", c.name, Usage(c));
				return;
			}
			foreach (var c in Terminal.Shell.Commands.Values.OrderBy(c => c.name, StringComparer.OrdinalIgnoreCase))
				Terminal.Log("{0}: {1}", c.name.ToUpperInvariant(), Usage(c));
		}

		static string Usage(CommandInfo c)
		{
			var typed = TypedParameters(c.method).Select(p => p.IsOptional ? $"[{p.Name}]" : $"<{p.Name}>");
			return string.Join(" ", new[] { c.help ?? "" }.Concat(typed)).Trim();
		}

		/// <summary>The parameters that words fill: those after the ones the [TerminalArg] generators fill.</summary>
		static IEnumerable<ParameterInfo> TypedParameters(MethodInfo m)
		{
			var ps = m.GetParameters();
			if (ps.Length == 1 && ps[0].ParameterType == typeof(CommandArg[])) return Enumerable.Empty<ParameterInfo>();
			return ps.Skip(Generators(m).Count());
		}

		static IEnumerable<(MethodInfo method, bool notNull, string name)> Generators(MethodInfo m)
		{
			foreach (var a in m.GetCustomAttributes(true).Where(a => a.GetType().Name == "TerminalArgAttribute"))
			{
				var t = a.GetType();
				var name = (string)t.GetProperty("GeneratorName").GetValue(a);
				var notNull = (bool)t.GetProperty("NotNull").GetValue(a);
				var owner = (Type)t.GetProperty("type")?.GetValue(a) ?? m.DeclaringType;
				yield return (owner.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static), notNull, name);
			}
		}

		public void RunCommand(string line)
		{
			IssuedErrorMessage = null;
			var parts = words.Matches(line ?? "").Cast<Match>().Select(w => w.Groups[1].Success ? w.Groups[1].Value : w.Groups[2].Value).ToList();
			if (parts.Count == 0) return;
			RunCommand(parts[0], parts.Skip(1).Select(s => new CommandArg { String = s }).ToArray());
		}

		public void RunCommand(string commandName, CommandArg[] args)
		{
			IssuedErrorMessage = null;
			if (!Commands.TryGetValue(commandName, out var command)) { IssueErrorMessage("Command {0} could not be found", commandName); return; }
			var m = command.method;
			var ps = m.GetParameters();
			if (ps.Length == 1 && ps[0].ParameterType == typeof(CommandArg[]))
			{
				if (args.Length < command.minArgs || (command.maxArgs >= 0 && args.Length > command.maxArgs)) { WrongCount(command, args.Length); return; }
				Invoke(command, new object[] { args });
				return;
			}

			// Typed parameters and [TerminalArg] generators are filled only in this stub;
			// CommandTerminal registers only methods that take a single CommandArg[] and rejects
			// the others.
			var values = new object[ps.Length];
			var next = 0;
			var index = 0;
			foreach (var (gen, notNull, name) in Generators(m))
			{
				if (gen == null) { IssueErrorMessage("Command {0}: argument generator {1} not found", command.name, name); return; }
				object value;
				if (gen.GetParameters().Length == 1)
				{
					if (next >= args.Length) { WrongCount(command, args.Length); return; }
					value = gen.Invoke(null, new object[] { args[next++] });
				}
				else value = gen.Invoke(null, null);
				if (IssuedErrorMessage != null) return;
				if (value == null && notNull) { IssueErrorMessage("Command {0}: {1} found nothing", command.name, name); return; }
				values[index++] = value;
			}
			var rest = args.Length - next;
			var required = ps.Skip(index).Count(p => !p.IsOptional);
			if (rest < required || rest > ps.Length - index) { WrongCount(command, rest); return; }
			for (var i = index; i < ps.Length; i++)
			{
				if (next >= args.Length) { values[i] = ps[i].DefaultValue; continue; }
				var word = args[next++];
				if (!TryConvert(word.String, ps[i].ParameterType, out values[i])) { IssueErrorMessage("Command {0}: '{1}' is not a {2} for {3}", command.name, word.String, ps[i].ParameterType.Name, ps[i].Name); return; }
			}
			Invoke(command, values);
		}

		void WrongCount(CommandInfo command, int given) => IssueErrorMessage("Command {0}: wrong number of arguments ({1}). {2}", command.name, given, Usage(command));

		static void Invoke(CommandInfo command, object[] values)
		{
			try { command.method.Invoke(null, values); }
			catch (TargetInvocationException e) { Terminal.Shell.IssueErrorMessage("Command {0} failed: {1}", command.name, e.InnerException?.Message); Debug.LogException(e.InnerException ?? e); }
		}

		static bool TryConvert(string word, Type type, out object value)
		{
			value = null;
			var ci = CultureInfo.InvariantCulture;
			if (type == typeof(string)) { value = word; return true; }
			if (type == typeof(int)) { var ok = int.TryParse(word, NumberStyles.Integer, ci, out var v); value = v; return ok; }
			if (type == typeof(long)) { var ok = long.TryParse(word, NumberStyles.Integer, ci, out var v); value = v; return ok; }
			if (type == typeof(float)) { var ok = float.TryParse(word, NumberStyles.Float, ci, out var v); value = v; return ok; }
			if (type == typeof(bool))
			{
				if (word == "1" || string.Equals(word, "true", StringComparison.OrdinalIgnoreCase)) { value = true; return true; }
				if (word == "0" || string.Equals(word, "false", StringComparison.OrdinalIgnoreCase)) { value = false; return true; }
				return false;
			}
			if (type.IsEnum) { var ok = Enum.TryParse(type, word, true, out var v); value = v; return ok; }
			return false;
		}
	}

	/// <summary>
	/// This stub has no window, input or history; CommandTerminal's Terminal draws the console with
	/// OnGUI and opens it with its toggle key.
	/// </summary>
	public class Terminal : MonoBehaviour
	{
		public static CommandShell Shell { get; } = new CommandShell();
		public static CommandLog Buffer { get; } = new CommandLog();
		public static bool IssuedError => Shell.IssuedErrorMessage != null;

		public static void Log(string format, params object[] message) => Log(TerminalLogType.ShellMessage, format, message);
		public static void Log(TerminalLogType type, string format, params object[] message) => Buffer.HandleLog(message.Length == 0 ? format : string.Format(format, message), type);

		/// <summary>Runs one typed line, as the console does on Enter: the line is echoed, an error is logged.</summary>
		public static void Run(string line)
		{
			Log(TerminalLogType.Input, "{0}", line);
			Shell.RunCommand(line);
			if (IssuedError) Log(TerminalLogType.Error, "Error: {0}", Shell.IssuedErrorMessage);
		}
	}
}
