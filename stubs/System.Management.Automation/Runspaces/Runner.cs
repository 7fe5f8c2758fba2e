// Stand-in for the PowerShell host and pipeline: no PowerShell engine runs on Mono for net48. The
// runner loads a binary module's cmdlets (Import), runs script text in one session (variables
// persist between calls) and gives back what the last command of each pipeline writes.
// The script language is a small part of PowerShell's:
//   statement; statement          (a new line also ends a statement)
//   $name = pipeline              (stores the output: one object, or an array)
//   Verb-Noun -Name value -Switch -Name:value positional ... | Verb-Noun ...
// Values: 'text', "text", words, integers, $true, $false, $null, $variable, a,b,c (an array),
// @{ Key = value; ... } (a hashtable). A cmdlet's named parameters are bound, including those its
// IDynamicParameters object offers, then positional ones by Position; each value goes through the
// parameter's transformation attributes, is converted to the parameter's type and is checked by
// its validation attributes. The parameter set is resolved from the bound parameters. For each
// pipeline the runner calls BeginProcessing of every command, ProcessRecord of the first once,
// and ProcessRecord of a later command for each object the one before writes (bound to its
// ValueFromPipeline parameter by type, by property name, or converted), then EndProcessing in
// order, then Dispose. -Verbose shows WriteVerbose text. ShouldContinue and the password of a
// [Credential] parameter are asked on the host's input.
// Output is shown as PowerShell shows it (Format): by the view of the module's format data
// (<module>.format.ps1xml beside the module, PowerShell's format: table and list views whose items
// are properties or script blocks $_.Member.Method()...), else by the object's public properties,
// a table for up to four and a list for more; text where it has none.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace System.Management.Automation.Runspaces
{
    public sealed class Runner
    {
        private readonly Dictionary<string, Type> m_commands = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The views of the format data by type name.</summary>
        private readonly Dictionary<string, View> m_views = new Dictionary<string, View>();

        internal readonly SessionState SessionState = new SessionState();

        internal readonly EngineIntrinsics Engine;

        public Runner(params Assembly[] modules)
        {
            Engine = new EngineIntrinsics(this);
            Host = Console.Error;
            Input = Console.In;
            Import(typeof(Runner).Assembly);
            foreach (Assembly module in modules)
                Import(module);
        }

        /// <summary>Errors written or raised by the commands run so far.</summary>
        public readonly List<ErrorRecord> Errors = new List<ErrorRecord>();

        /// <summary>Progress the commands reported: status and percent.</summary>
        public readonly List<string> Progress = new List<string>();

        /// <summary>Where warnings, verbose text, errors and prompts are shown.</summary>
        public TextWriter Host { get; set; }

        /// <summary>Where the answers to prompts are read.</summary>
        public TextReader Input { get; set; }

        public void Import(Assembly module)
        {
            foreach (Type type in module.GetTypes())
            {
                var cmdlet = (CmdletAttribute)Attribute.GetCustomAttribute(type, typeof(CmdletAttribute));
                if (cmdlet != null && !type.IsAbstract && typeof(Cmdlet).IsAssignableFrom(type))
                    m_commands[cmdlet.VerbName + "-" + cmdlet.NounName] = type;
            }
            // Where the module was loaded from (its code base: a test runner runs a shadow copy).
            string formatData = Path.ChangeExtension(new Uri(module.CodeBase).LocalPath, ".format.ps1xml");
            if (File.Exists(formatData))
                ImportFormatData(formatData);
        }

        private void ImportFormatData(string file)
        {
            foreach (XElement view in XDocument.Load(file).Descendants("View"))
            {
                XElement table = view.Element("TableControl");
                List<string> headers = table == null ? null : table.Descendants("TableColumnHeader").Select(h => (string)h.Element("Label")).ToList();
                List<XElement> items = (table ?? view.Element("ListControl")).Descendants(table != null ? "TableColumnItem" : "ListItem").ToList();
                var columns = items.Select((item, i) => new Column((headers != null ? headers[i] : (string)item.Element("Label")) ?? (string)item.Element("PropertyName"), Item(item))).ToList();
                foreach (XElement type in view.Element("ViewSelectedBy").Elements("TypeName"))
                    m_views[type.Value] = new View { Columns = columns, IsTable = table != null, HideHeaders = table != null && table.Element("HideTableHeaders") != null };
            }
        }

        /// <summary>
        /// A view item's value: its property, or its script block $_.Member.Member()... of
        /// properties and methods without arguments.
        /// </summary>
        private static Func<object, object> Item(XElement item)
        {
            string script = ((string)item.Element("ScriptBlock") ?? "$_." + (string)item.Element("PropertyName")).Trim();
            string[] members = script.Substring(2).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            return value => members.Aggregate(value, (target, member) => target == null ? null : member.EndsWith("()")
                ? target.GetType().GetMethod(member.Substring(0, member.Length - 2), Type.EmptyTypes).Invoke(target, null)
                : target.GetType().GetProperty(member).GetValue(target, null));
        }

        public void SetVariable(string name, object value)
        {
            SessionState.PSVariable.Set(name, value);
        }

        /// <summary>
        /// Runs the script; an error ends its statement, the next one runs.
        /// </summary>
        public List<object> Invoke(string script)
        {
            return Invoke(script, CommandOrigin.Runspace);
        }

        internal List<object> Invoke(string script, CommandOrigin origin)
        {
            var output = new List<object>();
            var parser = new Parser(script, SessionState);
            while (true)
            {
                string assignTo;
                List<Parser.Command> pipeline;
                try
                {
                    pipeline = parser.NextStatement(out assignTo);
                }
                catch (FormatException ex)
                {
                    // Statements before the parse error have already run and their effects stay.
                    // PowerShell parses the whole script first and runs none of it when any part
                    // fails to parse.
                    WriteError(new ErrorRecord(ex, "ParseError", ErrorCategory.InvalidArgument, script));
                    break;
                }
                if (pipeline == null)
                    break;
                var result = new List<object>();
                RunPipeline(pipeline, result, origin);
                // A pipeline that wrote nothing stores an empty array here, where PowerShell would
                // store $null.
                if (assignTo != null)
                    SessionState.PSVariable.Set(assignTo, result.Count == 1 ? result[0] : result.ToArray());
                else
                    output.AddRange(result);
            }
            return output;
        }

        private void RunPipeline(List<Parser.Command> pipeline, List<object> output, CommandOrigin origin)
        {
            var processors = new List<CommandProcessor>();
            try
            {
                for (int i = 0; i < pipeline.Count; i++)
                {
                    Type type;
                    // Only cmdlets registered by Import are found. Aliases, functions and external
                    // programs are never looked up.
                    if (!m_commands.TryGetValue(pipeline[i].Name, out type))
                        throw new ParameterBindingException("The term '" + pipeline[i].Name + "' is not recognized as the name of a cmdlet.");
                    processors.Add(new CommandProcessor(this, type, pipeline[i], i + 1, origin));
                    if (i > 0)
                        processors[i - 1].Next = processors[i];
                }
                processors[processors.Count - 1].Output = output;
                foreach (CommandProcessor processor in processors)
                    processor.Begin();
                processors[0].Process(null, false);
                foreach (CommandProcessor processor in processors)
                    processor.End();
            }
            catch (Exception ex)
            {
                var terminating = ex as TerminatingErrorException;
                WriteError(terminating != null ? terminating.ErrorRecord
                    : new ErrorRecord(ex, ex is ParameterBindingException ? "ParameterBindingFailed" : ex.GetType().Name,
                        ex is ParameterBindingException ? ErrorCategory.InvalidArgument : ErrorCategory.NotSpecified, null));
            }
            finally
            {
                foreach (CommandProcessor processor in processors)
                {
                    var disposable = processor.Command as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                }
            }
        }

        internal void WriteError(ErrorRecord error)
        {
            lock (Errors)
                Errors.Add(error);
            WriteHost("ERROR: " + error.Exception.Message + " (" + error.FullyQualifiedErrorId + ")");
        }

        internal void WriteHost(string text)
        {
            lock (this)
                Host.WriteLine(text);
        }

        internal string Prompt(string text)
        {
            lock (this)
            {
                Host.Write(text + ": ");
                Host.Flush();
                return Input.ReadLine();
            }
        }

        internal bool Confirm(string text)
        {
            string answer = Prompt(text + Environment.NewLine + "[Y] Yes  [N] No");
            // An empty answer or the end of input counts as No. In PowerShell's ShouldContinue
            // prompt Yes is the default choice, so an empty answer confirms.
            return answer != null && answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the output as the host shows it: collections item by item; strings, primitives
        /// and objects without properties as text; others by their type's view, one table for each
        /// run of objects of the same type, or a list.
        /// </summary>
        public void Format(IEnumerable<object> output, TextWriter writer)
        {
            var items = new List<object>();
            Unroll(output, items);
            for (int first = 0, next; first < items.Count; first = next)
            {
                Type type = items[first].GetType();
                next = first + 1;
                while (next < items.Count && items[next].GetType() == type)
                    next++;
                List<object> run = items.GetRange(first, next - first);
                View view;
                // Views are looked up by the object's exact type name only. PowerShell also uses a
                // view selected for a base type of the object.
                if (!m_views.TryGetValue(type.FullName, out view))
                {
                    var columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0)
                        .Select(p => new Column(p.Name, value => p.GetValue(value, null))).ToList();
                    view = new View { Columns = columns, IsTable = columns.Count <= 4 };
                }
                if (type.IsPrimitive || type == typeof(string) || view.Columns.Count == 0)
                    run.ForEach(writer.WriteLine);
                else if (view.IsTable)
                    WriteTable(view, run, writer);
                else
                    foreach (object value in run)
                    {
                        foreach (Column column in view.Columns)
                            writer.WriteLine(column.Label.PadRight(view.Columns.Max(c => c.Label.Length)) + " : " + Text(column.Value(value)));
                        writer.WriteLine();
                    }
            }
        }

        private static void Unroll(object value, List<object> items)
        {
            if (value is IEnumerable && !(value is string) && !(value is IDictionary))
                foreach (object item in (IEnumerable)value)
                    Unroll(item, items);
            else if (value != null)
                items.Add(value);
        }

        private static void WriteTable(View view, List<object> values, TextWriter writer)
        {
            List<string[]> rows = values.Select(value => view.Columns.Select(c => Text(c.Value(value))).ToArray()).ToList();
            string[] headers = view.Columns.Select(c => c.Label).ToArray();
            int[] widths = headers.Select((header, i) => rows.Select(row => row[i].Length).Concat(new[] { view.HideHeaders ? 0 : header.Length }).Max()).ToArray();
            // Every cell is left-aligned and nothing is cut to the window width. PowerShell
            // right-aligns numbers and truncates columns that do not fit.
            Func<IEnumerable<string>, string> line = cells => string.Join(" ", cells.Select((cell, i) => cell.PadRight(widths[i]))).TrimEnd();
            if (!view.HideHeaders)
            {
                writer.WriteLine(line(headers));
                writer.WriteLine(line(headers.Select(h => new string('-', h.Length))));
            }
            rows.ForEach(row => writer.WriteLine(line(row)));
            writer.WriteLine();
        }

        /// <summary>A value in a view: a collection as {first four items...}.</summary>
        private static string Text(object value)
        {
            if (value is IEnumerable && !(value is string))
            {
                List<string> items = ((IEnumerable)value).Cast<object>().Select(Text).ToList();
                return "{" + string.Join(", ", items.Take(4)) + (items.Count > 4 ? "..." : "") + "}";
            }
            return value == null ? "" : value.ToString();
        }

        /// <summary>How objects of a type are shown: a table or a list of its columns.</summary>
        private sealed class View
        {
            internal List<Column> Columns;
            internal bool IsTable;
            internal bool HideHeaders;
        }

        private sealed class Column
        {
            internal readonly string Label;
            internal readonly Func<object, object> Value;

            internal Column(string label, Func<object, object> value)
            {
                Label = label;
                Value = value;
            }
        }
    }

    /// <summary>
    /// The engine's own command that scripts run through InvokeScript call.
    /// </summary>
    [Cmdlet("Write", "Warning")]
    internal sealed class WriteWarningCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true)]
        public string Message { get; set; }

        protected override void ProcessRecord()
        {
            WriteWarning(Message);
        }
    }

    /// <summary>
    /// One command of a running pipeline: its cmdlet, its parameters and what is bound to them.
    /// </summary>
    internal sealed class CommandProcessor
    {
        private sealed class Parameter
        {
            internal object Target;
            internal PropertyInfo Property;
            internal ParameterAttribute[] Attributes;
            internal string[] Names;

            internal bool IsSwitch
            {
                get { return Property.PropertyType == typeof(SwitchParameter); }
            }

            internal ParameterAttribute For(string set)
            {
                return Attributes.FirstOrDefault(a => a.ParameterSetName == set || a.ParameterSetName == ParameterAttribute.AllParameterSets);
            }
        }

        internal readonly Runner Runner;
        internal readonly Cmdlet Command;
        internal CommandProcessor Next;
        internal List<object> Output;
        internal bool Verbose;

        private readonly List<Parameter> m_parameters = new List<Parameter>();
        private readonly HashSet<Parameter> m_bound = new HashSet<Parameter>();
        private readonly HashSet<Parameter> m_piped = new HashSet<Parameter>();
        private readonly string m_defaultSet;

        internal CommandProcessor(Runner runner, Type type, Parser.Command command, int position, CommandOrigin origin)
        {
            Runner = runner;
            Command = (Cmdlet)Activator.CreateInstance(type, true);
            Command.Processor = this;
            Command.MyInvocation = new InvocationInfo(command.Name, position, origin);
            m_defaultSet = ((CmdletAttribute)Attribute.GetCustomAttribute(type, typeof(CmdletAttribute))).DefaultParameterSetName;
            Collect(Command);
            var dynamic = Command as IDynamicParameters;
            if (dynamic != null)
            {
                // Only [Parameter] properties of the returned object become parameters. A
                // RuntimeDefinedParameterDictionary, which PowerShell also accepts here, adds
                // none.
                object parameters = dynamic.GetDynamicParameters();
                if (parameters != null)
                    Collect(parameters);
            }
            BindArguments(command.Arguments);
        }

        private void Collect(object target)
        {
            foreach (PropertyInfo property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attributes = (ParameterAttribute[])Attribute.GetCustomAttributes(property, typeof(ParameterAttribute));
                if (attributes.Length == 0)
                    continue;
                var alias = (AliasAttribute)Attribute.GetCustomAttribute(property, typeof(AliasAttribute));
                m_parameters.Add(new Parameter
                {
                    Target = target,
                    Property = property,
                    Attributes = attributes,
                    Names = new[] { property.Name }.Concat(alias != null ? alias.AliasNames : new string[0]).ToArray()
                });
            }
        }

        private void BindArguments(List<Parser.Argument> arguments)
        {
            var positional = new List<object>();
            for (int i = 0; i < arguments.Count; i++)
            {
                Parser.Argument argument = arguments[i];
                if (argument.Name == null)
                {
                    positional.Add(argument.Value);
                    continue;
                }
                // -Verbose is the only common parameter handled. -Debug, -ErrorAction,
                // -WarningAction and the other common parameters fail below as unknown names.
                if (string.Equals(argument.Name, "Verbose", StringComparison.OrdinalIgnoreCase))
                {
                    Verbose = !argument.HasValue || (bool)Convert(argument.Value, typeof(bool));
                    continue;
                }
                // A name must equal the property name or one of its aliases, ignoring case.
                // PowerShell also accepts any unambiguous prefix, such as -Comp for -ComputerName.
                Parameter parameter = m_parameters.FirstOrDefault(p => p.Names.Contains(argument.Name, StringComparer.OrdinalIgnoreCase));
                if (parameter == null)
                    throw new ParameterBindingException("A parameter cannot be found that matches parameter name '" + argument.Name + "'.");
                object value;
                if (argument.HasValue)
                    value = argument.Value;
                else if (parameter.IsSwitch)
                    value = true;
                else if (i + 1 < arguments.Count && arguments[i + 1].Name == null)
                    value = arguments[++i].Value;
                else
                    throw new ParameterBindingException("Missing an argument for parameter '" + parameter.Property.Name + "'.");
                Bind(parameter, value, true);
                m_bound.Add(parameter);
            }

            // Each positional value goes to the lowest Position not bound by name; among parameters
            // of the same Position (other parameter sets) to the first that takes it.
            var positions = m_parameters.Where(p => !m_bound.Contains(p)).SelectMany(p => p.Attributes.Select(a => a.Position))
                .Where(p => p >= 0).Distinct().OrderBy(p => p).ToList();
            for (int i = 0; i < positional.Count; i++)
            {
                if (i >= positions.Count)
                    throw new ParameterBindingException("A positional parameter cannot be found that accepts argument '" + positional[i] + "'.");
                var candidates = m_parameters.Where(p => !m_bound.Contains(p) && p.Attributes.Any(a => a.Position == positions[i])).ToList();
                Parameter bound = candidates.FirstOrDefault(p => Bind(p, positional[i], false));
                if (bound == null)
                    Bind(candidates[0], positional[i], true);
                m_bound.Add(bound ?? candidates[0]);
            }
        }

        /// <summary>
        /// Transforms, converts and validates the value, then sets the parameter; false (or a
        /// ParameterBindingException when asked to throw) when the value is refused.
        /// </summary>
        private bool Bind(Parameter parameter, object value, bool throwOnFailure)
        {
            try
            {
                foreach (ArgumentTransformationAttribute transformation in Attribute.GetCustomAttributes(parameter.Property, typeof(ArgumentTransformationAttribute)))
                    value = transformation.Transform(Runner.Engine, value);
                value = Convert(value, parameter.Property.PropertyType);
                foreach (ValidateArgumentsAttribute validation in Attribute.GetCustomAttributes(parameter.Property, typeof(ValidateArgumentsAttribute)))
                    validation.InternalValidate(value, Runner.Engine);
                parameter.Property.SetValue(parameter.Target, value, null);
                return true;
            }
            catch (Exception ex)
            {
                if (!throwOnFailure)
                    return false;
                Exception cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                throw new ParameterBindingException("Cannot bind parameter '" + parameter.Property.Name + "'. " + cause.Message, cause);
            }
        }

        internal static object Convert(object value, Type type)
        {
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                var items = value is IEnumerable && !(value is string) ? ((IEnumerable)value).Cast<object>().ToArray() : new[] { value };
                Array array = Array.CreateInstance(element, items.Length);
                for (int i = 0; i < items.Length; i++)
                    array.SetValue(Convert(items[i], element), i);
                return array;
            }
            if (type == typeof(SwitchParameter))
                return new SwitchParameter((bool)Convert(value, typeof(bool)));
            if (value is SwitchParameter)
                return Convert(((SwitchParameter)value).IsPresent, type);
            if (type == typeof(string))
                return value.ToString();
            if (type.IsEnum)
                return Enum.Parse(type, value.ToString(), true);
            // Conversion stops at IConvertible types, enums, strings, switches and arrays.
            // PowerShell also uses a target type's Parse method or constructor, so a string bound
            // to a Guid parameter ends in InvalidCastException here, while PowerShell parses it.
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
            throw new InvalidCastException("Cannot convert '" + value + "' of type " + value.GetType().Name + " to " + type.Name + ".");
        }

        private string ResolveParameterSet()
        {
            var declared = m_parameters.SelectMany(p => p.Attributes).Select(a => a.ParameterSetName)
                .Where(s => s != ParameterAttribute.AllParameterSets).Distinct().ToList();
            if (declared.Count == 0)
                return m_defaultSet ?? ParameterAttribute.AllParameterSets;
            IEnumerable<string> candidates = declared;
            foreach (Parameter parameter in m_bound.Concat(m_piped))
            {
                var sets = parameter.Attributes.Select(a => a.ParameterSetName).ToList();
                if (!sets.Contains(ParameterAttribute.AllParameterSets))
                    candidates = candidates.Intersect(sets);
            }
            var resolved = candidates.ToList();
            if (resolved.Count == 0)
                throw new ParameterBindingException("Parameter set cannot be resolved using the specified named parameters.");
            // When several sets remain and the default set is not among them, the first candidate
            // in declaration order is taken. PowerShell first narrows by mandatory parameters and
            // otherwise reports the parameter set as ambiguous.
            return resolved.Count == 1 || !resolved.Contains(m_defaultSet) ? resolved[0] : m_defaultSet;
        }

        /// <summary>
        /// Resolves the parameter set and checks that its mandatory parameters are bound; those
        /// that take pipeline input are checked only when withPipeline is set.
        /// </summary>
        private void Prepare(bool withPipeline)
        {
            string set = ResolveParameterSet();
            Command.ParameterSetName = set;
            var missing = m_parameters.Where(p => !m_bound.Contains(p) && !m_piped.Contains(p))
                .Where(p =>
                {
                    ParameterAttribute attribute = p.For(set);
                    return attribute != null && attribute.Mandatory
                        && (withPipeline || !(attribute.ValueFromPipeline || attribute.ValueFromPipelineByPropertyName));
                })
                .Select(p => p.Property.Name).ToList();
            // Missing mandatory parameters end the command with an error here. PowerShell would
            // prompt the host for their values.
            if (missing.Count > 0)
                throw new ParameterBindingException("Cannot process command because of one or more missing mandatory parameters: " + string.Join(" ", missing) + ".");
        }

        internal void Begin()
        {
            Prepare(Command.MyInvocation.PipelinePosition == 1);
            Command.DoBegin();
        }

        internal void Process(object input, bool hasInput)
        {
            if (hasInput)
            {
                m_piped.Clear();
                if (!BindPipelineInput(input))
                {
                    Runner.WriteError(new ErrorRecord(new ParameterBindingException("The input object cannot be bound to any parameters for the command."),
                        "InputObjectNotBound", ErrorCategory.InvalidArgument, input));
                    return;
                }
            }
            Prepare(true);
            Command.DoProcess();
        }

        internal void End()
        {
            Command.DoEnd();
        }

        /// <summary>
        /// By type to a ValueFromPipeline parameter, else by property name, else converted.
        /// </summary>
        private bool BindPipelineInput(object input)
        {
            var free = m_parameters.Where(p => !m_bound.Contains(p)).ToList();
            foreach (Parameter parameter in free.Where(p => p.Attributes.Any(a => a.ValueFromPipeline)))
            {
                Type type = parameter.Property.PropertyType;
                if (input != null && (type.IsInstanceOfType(input) || (type.IsArray && type.GetElementType().IsInstanceOfType(input))) && Bind(parameter, input, false))
                    return m_piped.Add(parameter);
            }
            foreach (Parameter parameter in free.Where(p => p.Attributes.Any(a => a.ValueFromPipelineByPropertyName)))
            {
                PropertyInfo property = input == null ? null : parameter.Names.Select(n => input.GetType().GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)).FirstOrDefault(p => p != null);
                if (property != null && Bind(parameter, property.GetValue(input, null), false))
                    m_piped.Add(parameter);
            }
            if (m_piped.Count > 0)
                return true;
            foreach (Parameter parameter in free.Where(p => p.Attributes.Any(a => a.ValueFromPipeline)))
                if (Bind(parameter, input, false))
                    return m_piped.Add(parameter);
            return false;
        }

        internal void Emit(object value)
        {
            if (Next != null)
                Next.Process(value, true);
            else
                lock (Output)
                    Output.Add(value);
        }
    }

    /// <summary>
    /// Reads the script one statement at a time; variables are read when their statement is read.
    /// </summary>
    internal sealed class Parser
    {
        internal sealed class Argument
        {
            internal string Name;
            internal bool HasValue;
            internal object Value;
        }

        internal sealed class Command
        {
            internal string Name;
            internal readonly List<Argument> Arguments = new List<Argument>();
        }

        private readonly string m_text;
        private readonly SessionState m_session;
        private int m_pos;

        internal Parser(string text, SessionState session)
        {
            m_text = text;
            m_session = session;
        }

        private char Peek
        {
            get { return m_pos < m_text.Length ? m_text[m_pos] : '\0'; }
        }

        private void SkipBlanks()
        {
            while (Peek == ' ' || Peek == '\t' || Peek == '\r')
                m_pos++;
        }

        /// <summary>
        /// The next pipeline, or null at the end of the script.
        /// </summary>
        internal List<Command> NextStatement(out string assignTo)
        {
            assignTo = null;
            while (true)
            {
                SkipBlanks();
                if (Peek == ';' || Peek == '\n')
                    m_pos++;
                else
                    break;
            }
            if (Peek == '\0')
                return null;
            if (Peek == '$')
            {
                int start = m_pos++;
                string name = ReadWord();
                SkipBlanks();
                if (Peek == '=')
                {
                    m_pos++;
                    assignTo = name;
                }
                else
                {
                    // Without '=' the statement is read again from the '$' as a command. This
                    // fails with a FormatException, since '$' cannot begin a command name;
                    // PowerShell would write the variable's value.
                    m_pos = start;
                }
            }
            var pipeline = new List<Command>();
            while (true)
            {
                SkipBlanks();
                var command = new Command { Name = ReadWord() };
                if (command.Name.Length == 0)
                    throw new FormatException("A command name is expected at position " + m_pos + ".");
                pipeline.Add(command);
                while (true)
                {
                    SkipBlanks();
                    char c = Peek;
                    if (c == '\0' || c == ';' || c == '\n' || c == '|')
                        break;
                    if (c == '-' && m_pos + 1 < m_text.Length && char.IsLetter(m_text[m_pos + 1]))
                    {
                        m_pos++;
                        var argument = new Argument { Name = ReadWord() };
                        if (Peek == ':')
                        {
                            m_pos++;
                            argument.HasValue = true;
                            argument.Value = ReadValue();
                        }
                        command.Arguments.Add(argument);
                    }
                    else
                    {
                        command.Arguments.Add(new Argument { HasValue = true, Value = ReadValue() });
                    }
                }
                if (Peek != '|')
                    return pipeline;
                m_pos++;
            }
        }

        private string ReadWord()
        {
            int start = m_pos;
            while (Peek != '\0' && (char.IsLetterOrDigit(Peek) || Peek == '-' || Peek == '_' || Peek == '.' || Peek == '@'))
                m_pos++;
            return m_text.Substring(start, m_pos - start);
        }

        /// <summary>
        /// One element, or several separated by commas as an array.
        /// </summary>
        private object ReadValue()
        {
            var items = new List<object> { ReadElement() };
            while (true)
            {
                SkipBlanks();
                if (Peek != ',')
                    break;
                m_pos++;
                SkipBlanks();
                items.Add(ReadElement());
            }
            return items.Count == 1 ? items[0] : items.ToArray();
        }

        private object ReadElement()
        {
            char c = Peek;
            // Both quote kinds are read alike, with a doubled quote standing for one. Unlike in
            // PowerShell, "..." does not expand $variables or backtick escapes.
            if (c == '\'' || c == '"')
            {
                var text = new StringBuilder();
                m_pos++;
                while (true)
                {
                    if (Peek == '\0')
                        throw new FormatException("The string is missing its terminator " + c + ".");
                    if (Peek == c && (m_pos + 1 >= m_text.Length || m_text[m_pos + 1] != c))
                        break;
                    if (Peek == c)
                        m_pos++;
                    text.Append(m_text[m_pos++]);
                }
                m_pos++;
                return text.ToString();
            }
            if (c == '$')
            {
                m_pos++;
                // Dots belong to the name here, so $a.Name reads a variable called a.Name (null
                // unless set) rather than the Name member of $a.
                string name = ReadWord();
                if (name.Equals("true", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (name.Equals("false", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (name.Equals("null", StringComparison.OrdinalIgnoreCase))
                    return null;
                return m_session.PSVariable.GetValue(name, null);
            }
            if (c == '@' && m_pos + 1 < m_text.Length && m_text[m_pos + 1] == '{')
            {
                m_pos += 2;
                var table = new Hashtable(StringComparer.OrdinalIgnoreCase);
                while (true)
                {
                    while (Peek == ' ' || Peek == '\t' || Peek == '\r' || Peek == '\n' || Peek == ';')
                        m_pos++;
                    if (Peek == '}')
                        break;
                    object key = ReadElement();
                    SkipBlanks();
                    if (Peek != '=')
                        throw new FormatException("'=' is expected after the key '" + key + "' in the hash literal.");
                    m_pos++;
                    SkipBlanks();
                    table[key] = ReadValue();
                }
                m_pos++;
                return table;
            }
            int start = m_pos;
            while (Peek != '\0' && " \t\r\n;|,}=".IndexOf(Peek) < 0)
                m_pos++;
            string word = m_text.Substring(start, m_pos - start);
            if (word.Length == 0)
                throw new FormatException("A value is expected at position " + m_pos + ".");
            int number;
            // Only words that parse as int become numbers, so 3.5, 3000000000, 0x10 or 1KB stay
            // strings here. PowerShell reads all of them as numbers.
            return int.TryParse(word, out number) ? (object)number : word;
        }
    }
}
