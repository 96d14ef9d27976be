/*
 * Compiles user C# source with Roslyn scripting and runs it against the flow context. The context
 * and logger reach the script through a ScriptGlobals instance. The created script is cached in
 * _compiledScript alongside the text it came from, and is recreated only when ScriptText no longer
 * equals _lastScriptText. The script's return value is optionally stored in ResultVariable and
 * becomes the node result. Compilation and runtime errors are caught and returned as failure
 * results, and Validate rejects a blank script before deferring to the base checks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Flow.Script.Nodes
{
    [Transient]
    [FlowNode("CSharpScript", FlowNodeGroup.Action, "C#脚本",
        Icon = "Script",
        IconAsset = "NodeAction.png")]
    public class CSharpScriptNode : FlowNodeBase
    {
        private const string DefaultScript = "// 可用变量: context (流程上下文), logger (日志服务)\r\n// 示例:\r\nvar x = context.GetVariable<int>(\"count\");\r\ncontext.SetVariable(\"result\", x + 1);\r\nreturn true;";

        /// <summary>
        /// Paired with _compiledScript: ExecuteAsync compares it with ScriptText to decide whether
        /// the cached script is still current.
        /// </summary>
        private string _lastScriptText = string.Empty;

        [Param(Label = "脚本", Group = "消息", Order = 0, Required = true, Description = "C# 脚本源码")]
        public string ScriptText { get; set; } = DefaultScript;

        [Param(
            Label = "结果变量",
            Kind = ParamKind.Resource,
            Resource = "Variable",
            Group = "输出",
            Order = 1,
            Description = "脚本返回值写入该变量（可选）")]
        public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

        public CSharpScriptNode(ILogService? logger = null) : base(logger)
        {
            Name = "C#脚本";
        }

        /// <summary>
        /// Null until the first run; it is cached per node instance and reused across executions
        /// while the text is unchanged.
        /// </summary>
        private Script<object>? _compiledScript;

        public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(ScriptText))
            {
                return Failure("脚本内容为空");
            }

            try
            {
                Logger?.Debug("执行C#脚本");

                // A second run with identical text reuses the cached script, while editing
                // ScriptText between runs forces a rebuild.
                if (_compiledScript == null || ScriptText != _lastScriptText)
                {
                    // The references cover core types and the assembly defining IFlowContext. The
                    // imports let scripts use LINQ and generic collections without using
                    // directives.
                    var scriptOptions = ScriptOptions.Default
                        .AddReferences(typeof(object).Assembly)
                        .AddReferences(typeof(IFlowContext).Assembly)
                        .AddImports("System", "System.Linq", "System.Collections.Generic");
                    // globalsType exposes the public members of ScriptGlobals to the script as
                    // top-level names. That is why the script can write context and logger
                    // directly.
                    _compiledScript = CSharpScript.Create<object>(ScriptText, scriptOptions, globalsType: typeof(ScriptGlobals));
                    _lastScriptText = ScriptText;
                }

                // A fresh globals object per run binds the cached script to the current context.
                var globals = new ScriptGlobals { context = context, logger = Logger };
                var result = await _compiledScript.RunAsync(globals, ct);

                // A null return value is never stored, so a script that returns nothing leaves the
                // variable unchanged.
                if (!ResultVariable.IsEmpty && result.ReturnValue != null)
                {
                    context.SetVariable(ResultVariable, result.ReturnValue);
                }

                Logger?.Debug($"C#脚本执行完成: {result.ReturnValue}");
                return Success(result.ReturnValue);
            }
            catch (CompilationErrorException cex)
            {
                // Every diagnostic is logged on its own line, while the failure result carries
                // only the exception message.
                Logger?.Error($"脚本编译错误: {string.Join("\n", cex.Diagnostics)}");
                return Failure($"编译错误: {cex.Message}");
            }
            catch (Exception ex)
            {
                Logger?.Error($"脚本执行错误: {ex.Message}", ex);
                return Failure(ex.Message);
            }
        }

        public override FlowValidationResult Validate()
        {
            if (string.IsNullOrWhiteSpace(ScriptText))
            {
                return new FlowValidationResult { IsValid = false, Errors = new List<string> { "脚本内容不能为空" } };
            }
            return base.Validate();
        }
    }

    /// <summary>
    /// The lowercase property names are exactly the identifiers scripts use. context is marked
    /// null! because ExecuteAsync always sets it before running.
    /// </summary>
    public class ScriptGlobals
    {
        public IFlowContext context { get; set; } = null!;
        public ILogService? logger { get; set; }
    }
}
