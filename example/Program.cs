// A short example host: does the host program's part for this plug-in on the stand-ins in stubs/.
// Usage: <node key> <text> [name=value ...] [--result NAME]
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Flow.Script;
using Plugin.Flow.Script.Nodes;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Exits with 2 for a usage error or an unknown node key, 1 when validation or execution
        /// fails, and 0 on success. The node is resolved only after the module has registered and
        /// initialized its types in the container.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: <Eval|CSharpScript|STScript> <text> [name=value ...] [--result NAME]");
                return 2;
            }

            var types = typeof(ScriptModule).Assembly.GetTypes();
            // First throws if the plug-in assembly holds no type that both implements IModule and
            // carries AutoRegisterAttribute. When several match, the first in GetTypes order is
            // used. The module is built through its parameterless constructor.
            var moduleType = types.First(t => typeof(IModule).IsAssignableFrom(t) && t.IsDefined(typeof(AutoRegisterAttribute)));
            var module = (IModule)Activator.CreateInstance(moduleType)!;

            var container = new ServiceContainer();
            // The console logger is added before the module registers its types, so anything the
            // container builds that asks for an ILogService can be given one.
            container.Populate(new ServiceCollection().AddSingleton<ILogService, ConsoleLogService>());
            module.RegisterTypes(container);
            module.OnInitialized(container);

            // The first argument must equal a FlowNodeAttribute key exactly, case included, for
            // example Eval. Types without the attribute give null here and never match.
            var nodeType = types.FirstOrDefault(t => t.GetCustomAttribute<FlowNodeAttribute>()?.Key == args[0]);
            if (nodeType == null)
            {
                Console.Error.WriteLine($"no node with the key {args[0]}");
                return 2;
            }
            // Resolving through the container, rather than with new, lets the node get its
            // constructor dependencies from the registrations above.
            var node = (FlowNodeBase)container.Resolve(nodeType);

            var context = new FlowContext();
            var result = ResourceValue.Empty;
            // Arguments after the text are read left to right. --result followed by a name sets
            // the result variable and skips that name. Split with a limit of 2 keeps later equals
            // signs in the value, so x=a=b gives x the string a=b. An argument with no equals sign
            // sets a null variable, and a trailing --result with nothing after it is stored the
            // same way.
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i] == "--result" && i + 1 < args.Length)
                {
                    result = new ResourceValue(args[++i]);
                    continue;
                }
                var pair = args[i].Split('=', 2);
                context.SetVariable(pair[0], pair.Length < 2 ? null : ParseValue(pair[1]));
            }

            // Only these three node types are given the text. STScriptNode gets no result
            // variable, and any other node runs with its properties as built.
            switch (node)
            {
                case EvalNode eval:
                    eval.Expression = new ExpressionValue { Text = args[1] };
                    eval.ResultVariable = result;
                    break;
                case CSharpScriptNode csharp:
                    csharp.ScriptText = args[1];
                    csharp.ResultVariable = result;
                    break;
                case STScriptNode st:
                    st.ScriptText = args[1];
                    break;
            }

            // When validation fails, each error goes to standard output and the node is never run.
            var validation = node.Validate();
            if (!validation.IsValid)
            {
                foreach (var error in validation.Errors)
                {
                    Console.WriteLine(error);
                }
                return 1;
            }

            // Main is not async, so the run is waited on synchronously.
            var outcome = node.ExecuteAsync(context).GetAwaiter().GetResult();
            Console.WriteLine(outcome.IsSuccess ? $"OK {outcome.Output}" : $"FAILED {outcome.Message}");
            // After the run, every variable in the context is printed, the command-line inputs as
            // well as any the node wrote.
            foreach (var variable in context.Variables)
            {
                Console.WriteLine($"{variable.Key} = {variable.Value}");
            }
            return outcome.IsSuccess ? 0 : 1;
        }

        /// <summary>
        /// Tries int, then double, then bool, and falls back to the raw string, with the invariant
        /// culture for numbers. So 42 gives int 42, 3000000000 overflows int and gives a double,
        /// and 2.5 and 1e3 give doubles. 2,5 stays a string, and true or False give bools because
        /// bool parsing ignores case.
        /// </summary>
        private static object ParseValue(string text)
        {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            if (bool.TryParse(text, out var b)) return b;
            return text;
        }
    }

    /// <summary>Writes one line to stderr per message, with its level.</summary>
    public class ConsoleLogService : ILogService
    {
        /// <summary>
        /// Every level writes to standard error, which leaves standard output to the node's outcome
        /// and variables. The overload with an exception prints only its Message, not its stack
        /// trace.
        /// </summary>
        public void Debug(string message) => Console.Error.WriteLine($"[DEBUG] {message}");

        public void Warn(string message) => Console.Error.WriteLine($"[WARN] {message}");

        public void Error(string message) => Console.Error.WriteLine($"[ERROR] {message}");

        public void Error(string message, Exception exception) => Console.Error.WriteLine($"[ERROR] {message}: {exception.Message}");
    }
}
