/*
 * Builds a tree of commands from the classes in the running assembly that carry CommandAttribute,
 * then runs a command line through it. ExecuteCommand stores the tree in RootNode and calls the
 * root node's Execute. CreateParamInfo, PopulateNodeOptions and ApplyAttributeRules are helpers
 * that fill option properties by reflection and enforce the Required and VolumeRequired settings.
 * Parse failures surface as CommandTreeParseException subclasses, which ExecuteCommand turns into
 * a specific message followed by help output. GetUsageForTreeNode and BuildSubCommandUsage format
 * the same attribute data as help text, and the exception types and ParamInfo carry details
 * between these stages.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Nordelin.Core.Runtime;

namespace CloudCmd
{
    static class CommandLineParser
    {
        /// <summary>
        /// One-character option aliases take the short prefix and longer aliases take the long
        /// prefix, giving the token that is matched on the command line.
        /// </summary>
        private const String c_long_param_prefix = "--";
        private const String c_short_param_prefix = "-";
        /// <summary>
        /// ExecuteCommand sets this before the root executes, and HelpCommand reads it to copy the
        /// top-level commands, so it is null until ExecuteCommand has run.
        /// </summary>
        internal static CommandTreeNode RootNode { get; private set; }

        /// <summary>
        /// Each concrete type with CommandAttribute becomes a leaf, and its other CommandAttributes
        /// become the branch nodes above it, so commands that share a branch alias share one branch
        /// node. Every alias of one attribute maps to the same node in the parent's Children.
        /// </summary>
        internal static CommandTreeNode CreateCommandTree()
        {
            var root = new CommandTreeNode();

            var executingAssembly = Assembly.GetExecutingAssembly();
            var allTypes = executingAssembly.GetTypes();
            foreach (var t in allTypes)
            {
                if (t.IsAbstract)
                {
                    continue;
                }
                var attributes = t.GetCustomAttributes(typeof(CommandAttribute), true);
                if (attributes != null && attributes.Length > 0)
                {
                    var currentNode = root;
                    // The loop walks from the last attribute down to index 0. Each x above 0 adds
                    // or reuses a branch level, and index 0 places the type's own node, so
                    // attributes [leaf, branch] give root -> branch -> leaf.
                    for (int x = attributes.Length - 1; x >= 0; x--)
                    {
                        var att = (CommandAttribute)attributes[x];
                        CommandTreeNode newNode = null;
                        foreach (var alias in att.Aliases)
                        {
                            // An alias that is already present reuses that node, and any of the
                            // attribute's aliases not yet present are then mapped to the same
                            // node.
                            if (currentNode.Children.ContainsKey(alias))
                            {
                                newNode = currentNode.Children[alias];
                            }
                            else
                            {
                                // Only one node is created per attribute. Further new aliases
                                // point at the node that was made or found for an earlier alias.
                                if(newNode == null)
                                {
                                    // Activator.CreateInstance(t) is used for the leaf, so t must
                                    // derive from CommandTreeNode and have a public parameterless
                                    // constructor.
                                    if(x > 0)
                                    {
                                        // Branch node, use base class
                                        newNode = new CommandTreeNode(att);
                                    }
                                    else
                                    {
                                        // Leaf node, use custom type
                                        newNode = (CommandTreeNode)Activator.CreateInstance(t);
                                        newNode.Attribute = att;
                                    }
                                }
                                currentNode.Children[alias] = newNode;
                            }
                        }
                        // newNode stays null only when the attribute has no aliases, because any
                        // alias either finds a node or creates one.
                        if (newNode == null)
                        {
                            throw new InvalidCommandLineCommand(t);
                        }
                        currentNode = newNode;
                    }
                }
            }
            return root;
        }

        /// <summary>
        /// Scans args from offset and fills each property whose token appears; tokens missing from
        /// paramInfo are skipped, so stray words do not fail here. Bool options are flags with no
        /// value, while int and string options consume the next argument, which is therefore never
        /// checked as a token. Properties of any other type are left untouched. For example,
        /// ["get", "-p", "docs"] with offset 1 sets TargetPath to "docs" and ends with x at 2.
        /// </summary>
        public static void PopulateNodeOptions(Dictionary<string, ParamInfo> paramInfo, CommandTreeNode node, String[] args, int offset)
        {
            for (var x = offset; x < args.Length; ++x)
            {
                if (paramInfo.ContainsKey(args[x]))
                {
                    var pInfo = paramInfo[args[x]];
                    // A read-only option property is reported as a fault in the command type, not
                    // as a user error.
                    if (!pInfo.Info.CanWrite)
                    {
                        throw new InvalidCommandLineCommand(node.GetType());
                    }
                    if (pInfo.Info.PropertyType == typeof(bool))
                    {
                        pInfo.Info.SetValue(node, true, null);
                        pInfo.IsSet = true;
                    }
                    else if (pInfo.Info.PropertyType == typeof(int))
                    {
                        // A value must follow the option token, so "-p" as the last argument
                        // raises MissingParameterValueException.
                        if (x + 1 >= args.Length)
                        {
                            throw new MissingParameterValueException(node, paramInfo, args[x]);
                        }
                        var nextVal = args[++x];
                        int intVal;
                        // x has already been advanced, so args[x-1] is the option token and
                        // nextVal is its text; an int option followed by "abc" reports the option
                        // token.
                        if (!Int32.TryParse(nextVal, out intVal))
                        {
                            throw new MalformedIntegerParamException(node, paramInfo, args[x-1], nextVal);
                        }
                        pInfo.Info.SetValue(node, intVal, null);
                        pInfo.IsSet = true;
                    }
                    else if (pInfo.Info.PropertyType == typeof(string))
                    {
                        if (x + 1 >= args.Length)
                        {
                            throw new MissingParameterValueException(node, paramInfo, args[x]);
                        }
                        var nextVal = args[++x];
                        pInfo.Info.SetValue(node, nextVal, null);
                        pInfo.IsSet = true;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the lookup that PopulateNodeOptions uses, keyed by the prefixed token. All
        /// aliases of one property share a single ParamInfo, so setting it through any alias marks
        /// IsSet under every key, and each call starts with fresh IsSet flags. Properties without
        /// CommandOptionAttribute are ignored, and a later property with the same token replaces an
        /// earlier one.
        /// </summary>
        public static Dictionary<String, ParamInfo> CreateParamInfo(CommandTreeNode node)
        {
            Dictionary<String, ParamInfo> result = new Dictionary<string, ParamInfo>();
            var props = node.GetType().GetProperties();
            foreach (PropertyInfo prop in props)
            {
                var att = System.Attribute.GetCustomAttribute(prop, typeof(CommandOptionAttribute), false);
                if (att != null)
                {
                    var cmdOptionAttr = ((CommandOptionAttribute)(att));
                    var param = new ParamInfo(prop, cmdOptionAttr);
                    foreach (var alias in cmdOptionAttr.Aliases)
                    {
                        var key = GetTokenFromAlias(alias);
                        result[key] = param;
                    }
                }
            }
            return result;
        }

        static string GetTokenFromAlias(string alias)
        {
            // Alias "p" gives "-p" and alias "path" gives "--path".
            return String.Format("{0}{1}", alias.Length == 1 ? c_short_param_prefix : c_long_param_prefix, alias);
        }

        static void ApplyRequiredRule(CommandTreeNode node, Dictionary<string, ParamInfo> paramInfo)
        {
            // Values repeat once per alias; this does no harm because the first unset required
            // option throws.
            foreach (var pInfo in paramInfo.Values)
            {
                if (pInfo.Attribute.Required && !pInfo.IsSet)
                {
                    throw new MissingRequiredPropertyException(node, paramInfo, pInfo);
                }
            }
        }

        static void ApplyMutualExclusionRule(CommandTreeNode node, Dictionary<string, ParamInfo> paramInfo)
        {
        }

        /// <summary>
        /// Nodes without an attribute skip this check. For a VolumeRequired command the volume root
        /// is looked up from the current directory, its cache file is loaded through
        /// NordelinRuntime, and its storage pool is connected, leaving node.VolumeRuntime set.
        /// </summary>
        static void ApplyVolumeRequiredRule(CommandTreeNode node)
        {
            if (node.Attribute == null)
            {
                return;
            }
            if (node.Attribute.VolumeRequired)
            {
                String volumeRootPath = VolumeUtil.FindVolumeRootPath(Environment.CurrentDirectory);
                if (String.IsNullOrEmpty(volumeRootPath))
                {
                    throw new VolumeRootPathNotFoundException();
                }
                String volumeCacheFile = VolumeUtil.GetVolumeCacheHeliumFile(volumeRootPath);
                node.VolumeRuntime = NordelinRuntime.Instance.LoadVolume(volumeCacheFile);
                node.VolumeRuntime.StoragePool.ConnectAll();
            }
        }

        /// <summary>
        /// Required options are checked before any volume is loaded, so a missing option fails
        /// without touching the volume.
        /// </summary>
        static internal void ApplyAttributeRules(CommandTreeNode node, Dictionary<String, ParamInfo> paramInfo)
        {
            ApplyRequiredRule(node, paramInfo);
            ApplyMutualExclusionRule(node, paramInfo);
            ApplyVolumeRequiredRule(node);
        }

        /// <summary>
        /// The tree is rebuilt on every call and stored in RootNode before execution.
        /// </summary>
        internal static void ExecuteCommand(String[] args)
        {
            RootNode = CreateCommandTree();
            try
            {
                // The inner handlers print the specific cause and rethrow. Each of those types
                // derives from CommandTreeParseException, so the outer handler then prints help
                // for the same args. NotImplementedException is reported and swallowed.
                try
                {
                    RootNode.Execute(args, 0);
                }
                catch (MalformedIntegerParamException mipe)
                {
                    System.Console.WriteLine(String.Format("Malformed integer paramter for argument: {0}", mipe.ArgName));
                    System.Console.WriteLine();
                    throw;
                }
                catch (MissingParameterValueException mpve)
                {
                    System.Console.WriteLine(String.Format("Missing parameter value for argument: {0}", mpve.ArgName));
                    System.Console.WriteLine();
                    throw;
                }
                catch (MissingRequiredPropertyException mrpe)
                {
                    System.Console.WriteLine(String.Format("Missing required parameter: {0}", mrpe.MissingInfo.Attribute.Name));
                    System.Console.WriteLine();
                    throw;
                }
                catch (System.NotImplementedException)
                {
                    System.Console.WriteLine("Command not yet implemented.");
                }
            }
            catch (CommandTreeParseException)
            {
                // Any parse error, including one not named above, falls back to HelpCommand from
                // index 0, which prints usage for the deepest command the args match.
                CloudCmd.Commands.HelpCommand help = new Commands.HelpCommand();
                help.Execute(args, 0);
            }
            catch (VolumeRootPathNotFoundException)
            {
                // ApplyVolumeRequiredRule raises this when no volume root is found from the
                // current directory.
                System.Console.WriteLine("Command requires being in a volume directory.");
            }
        }

        /// <summary>
        /// node.Attribute must be set. The first line is the alias list left-aligned in 20 columns
        /// followed by the description; for example, "help" is padded to 20 characters and then " -
        /// Usage information" follows.
        /// </summary>
        public static String GetUsageForTreeNode(CommandTreeNode node)
        {
            StringBuilder sb = new StringBuilder();
            var aliasStr = GetAliasString(node.Attribute.Aliases, false); 
            sb.AppendLine(String.Format("{0,-20} - {1}", aliasStr, node.Attribute.Description));
            sb.AppendLine();
            var paramInfos = CreateParamInfo(node);
            if (paramInfos.Count > 0)
            {
                sb.AppendLine("Options:");
                // paramInfos holds one key per alias, but the aliases of a property share one
                // ParamInfo, so this set keeps each option to a single line.
                HashSet<ParamInfo> printedInfos = new HashSet<ParamInfo>();
                foreach (var paramInfo in paramInfos.Values)
                {
                    if (!printedInfos.Contains(paramInfo))
                    {
                        printedInfos.Add(paramInfo);
                        aliasStr = GetAliasString(paramInfo.Attribute.Aliases, true);
                        sb.AppendFormat(" {0,-20} - {1}{2}", aliasStr, paramInfo.Attribute.Required ? "[REQUIRED] " : string.Empty, paramInfo.Attribute.Description);
                        sb.AppendLine();
                    }
                }
                sb.AppendLine();
            }
            if (node.Children.Count > 0)
            {
                sb.AppendLine("Sub-commands:");
                sb.Append(BuildSubCommandUsage(node));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Joins aliases with "/" in the set's enumeration order, and option aliases are prefixed
        /// first, so "p" then "path" gives "-p/--path".
        /// </summary>
        static String GetAliasString(HashSet<String> aliases, bool isParam)
        {
            StringBuilder sb = new StringBuilder();
            string comma = "";
            foreach (var alias in aliases)
            {
                sb.AppendFormat("{0}{1}", comma, isParam ? GetTokenFromAlias(alias) : alias);
                comma = "/";
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lists each child once even though Children holds one entry per alias, because every
        /// alias of a command points at the same node. Returns an empty string for a node with no
        /// children; otherwise the text ends with a blank line.
        /// </summary>
        public static string BuildSubCommandUsage(CommandTreeNode node)
        {
            if (node.Children.Count == 0)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            HashSet<CommandTreeNode> printedTypes = new HashSet<CommandTreeNode>();
            foreach (var child in node.Children.Values)
            {
                if (!printedTypes.Contains(child))
                {
                    printedTypes.Add(child);
                    // Each child must have an Attribute.
                    var aliasStr = GetAliasString(child.Attribute.Aliases, false);

                    sb.AppendFormat(" {0,-20} - {1}", aliasStr, child.Attribute.Description);
                    sb.AppendLine();
                }
            }
            sb.AppendLine();
            return sb.ToString();
        }
    }

    /// <summary>
    /// Thrown when the current directory is not inside a volume. ExecuteCommand reports it without
    /// showing help.
    /// </summary>
    class VolumeRootPathNotFoundException : Exception
    {
        public VolumeRootPathNotFoundException()
        { }
    }

    /// <summary>
    /// This is not a CommandTreeParseException, so ExecuteCommand's handlers do not catch it.
    /// NodeType holds the command type whose declaration could not be used.
    /// </summary>
    class InvalidCommandLineCommand : Exception
    {
        internal Type NodeType;

        internal InvalidCommandLineCommand(Type type)
        {
            NodeType = type;
        }
    }

    /// <summary>
    /// Pairs an option property with its attribute. IsSet records whether PopulateNodeOptions
    /// assigned the option, and ApplyRequiredRule reads it.
    /// </summary>
    internal class ParamInfo
    {
        internal readonly CommandOptionAttribute Attribute;
        internal readonly PropertyInfo Info;
        internal ParamInfo(PropertyInfo info, CommandOptionAttribute att)
        {
            this.Info = info;
            this.Attribute = att;
        }

        internal bool IsSet { get; set; }
    }

    /// <summary>
    /// Base of the parse errors that ExecuteCommand catches in order to print help. Node and
    /// ParamInfo hold the node and option table that were in use when the error was raised.
    /// </summary>
    class CommandTreeParseException : Exception
    {
        internal CommandTreeParseException(CommandTreeNode node, Dictionary<string, ParamInfo> paramInfo)
        {
            this.Node = node;
            this.ParamInfo = paramInfo;
        }

        internal Dictionary<String, ParamInfo> ParamInfo { get; private set; }
        internal CommandTreeNode Node { get; private set; }
    }

    class MissingRequiredPropertyException : CommandTreeParseException
    {
        /// <summary>
        /// ExecuteCommand prints the Name from this option's attribute.
        /// </summary>
        internal ParamInfo MissingInfo;
        internal MissingRequiredPropertyException(CommandTreeNode node, Dictionary<string, ParamInfo> paramInfo, ParamInfo missingInfo)
            : base(node, paramInfo)
        {
            MissingInfo = missingInfo;
        }
    }

    class CommandLineParameterException : CommandTreeParseException
    {
        internal CommandLineParameterException(CommandTreeNode node, Dictionary<string, ParamInfo> paramInfo)
            : base(node, paramInfo)
        {
        }

        internal CommandLineParameterException(CommandTreeNode node, Dictionary<string, ParamInfo> paramInfo, String argName)
            : this(node, paramInfo)
        {
            ArgName = argName;
        }

        /// <summary>
        /// Holds the option token as typed, such as "--path".
        /// </summary>
        internal String ArgName { get; set; }
    }

    class MissingParameterValueException : CommandLineParameterException
    {
        internal MissingParameterValueException(CommandTreeNode node, Dictionary<string, ParamInfo> paramInfo, String argName)
            : base(node, paramInfo, argName)
        {
        }
    }

    class MalformedParamException : CommandLineParameterException
    {
        internal MalformedParamException(CommandTreeNode node, Dictionary<string, ParamInfo> paramInfo, String argName, String argValue)
            : base(node, paramInfo, argName)
        {
            ArgValue = argValue;
        }
        /// <summary>
        /// Holds the text that failed to convert.
        /// </summary>
        internal String ArgValue { get; set; }
    }

    class MalformedIntegerParamException : MalformedParamException
    {
        internal MalformedIntegerParamException(CommandTreeNode node, Dictionary<string, ParamInfo> paramInfo, String argName, String argValue)
            : base(node, paramInfo, argName, argValue)
        { }
    }
}
