/*
 * Evaluates an arithmetic expression with DataTable.Compute after textual substitution of flow
 * variables. Each variable's string form replaces both its ${name} and [name] placeholders, and
 * null values become 0. The computed object is stored in ResultVariable when one is chosen and is
 * returned as the node result. Any exception becomes a failure result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Flow.Script.Nodes
{
    [Transient]
    [FlowNode("Eval", FlowNodeGroup.Action, "表达式求值",
        Icon = "Function",
        IconAsset = "NodeAction.png")]
    public class EvalNode : FlowNodeBase
    {
        [Param(Label = "表达式", Kind = ParamKind.Expression, Group = "消息", Order = 0, Required = true,
            Description = "支持 ${变量名} 或 [变量名] 占位，按四则运算求值")]
        public ExpressionValue Expression { get; set; } = new ExpressionValue();

        [Param(
            Label = "结果变量",
            Kind = ParamKind.Resource,
            Resource = "Variable",
            Group = "输出",
            Order = 1,
            Description = "计算结果写入该变量（可选）")]
        public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

        public EvalNode(ILogService? logger = null) : base(logger)
        {
            Name = "表达式求值";
        }

        public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            if (Expression == null || Expression.IsEmpty)
            {
                return Task.FromResult(Failure("表达式为空"));
            }

            try
            {
                var expr = Expression.Text;
                foreach (var v in context.Variables)
                {
                    // Substitution is plain text replacement in the order the context enumerates
                    // its variables. For example, with count = 4, "${count} * 2" becomes "4 * 2"
                    // and Compute yields 8.
                    expr = expr.Replace("${" + v.Key + "}", v.Value?.ToString() ?? "0");
                    expr = expr.Replace("[" + v.Key + "]", v.Value?.ToString() ?? "0");
                }

                // A new empty table serves only as the expression engine; no rows or filter are
                // involved.
                var result = new DataTable().Compute(expr, null);

                if (!ResultVariable.IsEmpty)
                {
                    // The result is written without any type check, whatever Compute returned.
                    context.SetVariable(ResultVariable, result);
                }

                Logger?.Debug($"表达式计算: {Expression.Text} = {result}");
                return Task.FromResult(Success(result));
            }
            catch (Exception ex)
            {
                Logger?.Error($"表达式求值失败: {ex.Message}");
                return Task.FromResult(Failure(ex.Message));
            }
        }
    }
}
