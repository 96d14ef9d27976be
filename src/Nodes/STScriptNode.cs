/*
 * Interprets a small subset of IEC 61131-3 Structured Text against the flow context. STScriptNode
 * builds a fresh STInterpreter on each run, so locals from a VAR block never persist between runs.
 * The interpreter strips comments, seeds locals from the VAR ... END_VAR block, removes that
 * block, splits the rest into top-level statements and executes them in order. IF, FOR and WHILE
 * recurse into their bodies, while assignments evaluate text in which variable values have been
 * substituted. Values are written to a declared local if one exists, and otherwise to a flow
 * variable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Core.Diagnostics;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Models;

namespace Plugin.Flow.Script.Nodes
{
    [Transient]
    [FlowNode("STScript", FlowNodeGroup.Action, "ST脚本",
        Icon = "Script",
        IconAsset = "NodeAction.png")]
    public class STScriptNode : FlowNodeBase
    {
        private const string DefaultScript = "(* ST脚本示例 *)\r\nVAR\r\n    result : INT := 0;\r\nEND_VAR\r\n\r\nresult := count + 1;\r\ncount := result;";

        [Param(Label = "脚本", Group = "消息", Order = 0, Required = true, Description = "IEC 61131-3 结构化文本脚本")]
        public string ScriptText { get; set; } = DefaultScript;

        public STScriptNode(ILogService? logger = null) : base(logger)
        {
            Name = "ST脚本";
        }

        public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(ScriptText))
            {
                return Task.FromResult(Failure("脚本内容为空"));
            }

            try
            {
                Logger?.Debug("执行ST脚本");

                new STInterpreter(context, Logger).Execute(ScriptText);

                Logger?.Debug("ST脚本执行完成");
                return Task.FromResult(Success());
            }
            catch (Exception ex)
            {
                Logger?.Error($"ST脚本执行错误: {ex.Message}");
                return Task.FromResult(Failure(ex.Message));
            }
        }
    }

    internal class STInterpreter
    {
        private readonly IFlowContext _context;
        private readonly ILogService? _logger;
        /// <summary>
        /// Its key set decides where SetVariable writes: names declared in VAR stay local, and all
        /// other names go to the flow context.
        /// </summary>
        private readonly Dictionary<string, object> _localVars = new();
        /// <summary>
        /// Consulted with the error message and expression before each DataTable compute-failure
        /// warning.
        /// </summary>
        private readonly FailureLogGate _logGate = new();

        public STInterpreter(IFlowContext context, ILogService? logger)
        {
            _context = context;
            _logger = logger;
        }

        public void Execute(string script)
        {
            // Comments go first so that keywords or ';' inside them cannot affect statement
            // splitting.
            script = RemoveComments(script);
            ParseVarBlock(script);

            foreach (var stmt in ExtractStatements(script))
            {
                ExecuteStatement(stmt.Trim());
            }
        }

        private string RemoveComments(string script)
        {
            // The lazy match keeps two (* *) comments from merging, and Singleline lets one
            // comment span lines.
            script = Regex.Replace(script, @"\(\*.*?\*\)", "", RegexOptions.Singleline);
            script = Regex.Replace(script, @"//.*$", "", RegexOptions.Multiline);
            return script;
        }

        private void ParseVarBlock(string script)
        {
            // Only the first VAR ... END_VAR block is read.
            var varMatch = Regex.Match(script, @"VAR\s+(.*?)END_VAR", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!varMatch.Success) return;

            string varBlock = varMatch.Groups[1].Value;
            var lines = varBlock.Split(';');

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                // Splits at the first ':' only. For example, "result : INT := 0" gives "result"
                // and "INT := 0", whose initializer "0" parses to int 0.
                var parts = trimmed.Split(':', 2);
                if (parts.Length < 2) continue;

                string varName = parts[0].Trim();
                string varDecl = parts[1].Trim();

                // The type name is ignored, and a declaration without ":=" starts as int 0.
                object defaultValue = 0;
                var defaultMatch = Regex.Match(varDecl, @":=\s*(.+)$");
                if (defaultMatch.Success)
                {
                    string defVal = defaultMatch.Groups[1].Value.Trim();
                    defaultValue = ParseValue(defVal);
                }

                _localVars[varName] = defaultValue;
            }
        }

        private List<string> ExtractStatements(string script)
        {
            // Removing the VAR block keeps its initializers from running as assignments.
            script = Regex.Replace(script, @"VAR\s+.*?END_VAR", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return SplitStatements(script);
        }

        private static List<string> SplitStatements(string block)
        {
            // Splits on ';' only outside IF/FOR/WHILE ... END_* blocks, so a block stays one
            // statement together with the ';'-separated statements of its body.
            var statements = new List<string>();
            int depth = 0, start = 0;
            // The appended ';' closes a final statement that has no terminator.
            block += ";";
            foreach (Match token in Regex.Matches(block, @";|\b(END_)?(IF|FOR|WHILE)\b", RegexOptions.IgnoreCase))
            {
                if (token.Value != ";")
                {
                    // Opening keywords raise the depth and END_ forms lower it, never below 0. In
                    // "IF a > 1 THEN b := 2; END_IF; c := 3", the ';' after "b := 2" sits at depth
                    // 1 and is skipped. The one after END_IF ends the IF statement, and the
                    // appended ';' ends "c := 3".
                    depth = token.Groups[1].Success ? Math.Max(depth - 1, 0) : depth + 1;
                }
                else if (depth == 0)
                {
                    var trimmed = block.Substring(start, token.Index - start).Trim();
                    if (!string.IsNullOrEmpty(trimmed))
                    {
                        statements.Add(trimmed);
                    }
                    start = token.Index + 1;
                }
            }

            return statements;
        }

        private void ExecuteStatement(string stmt)
        {
            if (string.IsNullOrWhiteSpace(stmt)) return;

            // Dispatch is by leading keyword. A statement that is not a block or a "name := expr"
            // assignment is skipped silently.
            if (Regex.IsMatch(stmt, @"^IF\b", RegexOptions.IgnoreCase))
            {
                ExecuteIfStatement(stmt);
                return;
            }

            if (Regex.IsMatch(stmt, @"^FOR\b", RegexOptions.IgnoreCase))
            {
                ExecuteForStatement(stmt);
                return;
            }

            if (Regex.IsMatch(stmt, @"^WHILE\b", RegexOptions.IgnoreCase))
            {
                ExecuteWhileStatement(stmt);
                return;
            }

            var assignMatch = Regex.Match(stmt, @"^(\w+)\s*:=\s*(.+)$");
            if (assignMatch.Success)
            {
                string varName = assignMatch.Groups[1].Value;
                string expression = assignMatch.Groups[2].Value;
                object value = EvaluateExpression(expression);
                SetVariable(varName, value);
            }
        }

        private void ExecuteIfStatement(string stmt)
        {
            // The condition is lazily matched up to the first THEN, and the body greedily up to
            // the last END_IF, so nested blocks stay inside the body. The body is re-split so its
            // own statements and blocks run in order.
            var match = Regex.Match(stmt, @"IF\s+(.+?)\s+THEN\s+(.+)\s+END_IF", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success) return;

            string condition = match.Groups[1].Value;
            string thenBlock = match.Groups[2].Value;

            if (EvaluateCondition(condition))
            {
                foreach (var s in SplitStatements(thenBlock))
                {
                    ExecuteStatement(s.Trim());
                }
            }
        }

        private void ExecuteForStatement(string stmt)
        {
            // Both bounds must be unsigned integer literals, and the range is inclusive. FOR i :=
            // 1 TO 3 runs the body with i = 1, 2 and 3, while a start above the end runs it zero
            // times. The loop variable goes through SetVariable, so an undeclared one becomes a
            // flow variable.
            var match = Regex.Match(stmt, @"FOR\s+(\w+)\s*:=\s*(\d+)\s+TO\s+(\d+)\s+DO\s+(.+)\s+END_FOR", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success) return;

            string varName = match.Groups[1].Value;
            int start = int.Parse(match.Groups[2].Value);
            int end = int.Parse(match.Groups[3].Value);
            string doBlock = match.Groups[4].Value;

            for (int i = start; i <= end; i++)
            {
                SetVariable(varName, i);
                foreach (var s in SplitStatements(doBlock))
                {
                    ExecuteStatement(s.Trim());
                }
            }
        }

        private void ExecuteWhileStatement(string stmt)
        {
            var match = Regex.Match(stmt, @"WHILE\s+(.+?)\s+DO\s+(.+)\s+END_WHILE", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success) return;

            string condition = match.Groups[1].Value;
            string doBlock = match.Groups[2].Value;

            // Caps the number of body passes, so a condition that never turns false still ends the
            // loop.
            const int maxIterations = 100000;
            int iterationCount = 0;

            // The condition is re-substituted on every pass, so updates made by the body are seen.
            while (EvaluateCondition(condition) && iterationCount < maxIterations)
            {
                foreach (var s in SplitStatements(doBlock))
                {
                    ExecuteStatement(s.Trim());
                }
                iterationCount++;
            }

            // Also reached if the condition turns false exactly at the cap, since only the count
            // is checked.
            if (iterationCount >= maxIterations)
            {
                _logger?.Warn($"WHILE 循环达到最大迭代次数 {maxIterations}，可能存在死循环");
            }
        }

        private object EvaluateExpression(string expression)
        {
            try
            {
                // Substitution happens first, so the later checks see literal values rather than
                // names.
                expression = ReplaceVariables(expression);

                if (expression.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
                if (expression.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;

                // OR is split before AND, and both before NOT, so "NOT a OR b AND c" is evaluated
                // as (NOT a) OR (b AND c); each part may be a comparison.
                var orMatches = Regex.Split(expression, @"\s+OR\s+", RegexOptions.IgnoreCase);
                if (orMatches.Length > 1)
                {
                    // Each OR part goes through EvaluateCondition, so it may be a comparison. Any
                    // stops at the first true part.
                    return orMatches.Any((p) => EvaluateCondition(p.Trim()));
                }

                var andMatches = Regex.Split(expression, @"\s+AND\s+", RegexOptions.IgnoreCase);
                if (andMatches.Length > 1)
                {
                    return andMatches.All((p) => EvaluateCondition(p.Trim()));
                }

                // Recognised only when neither OR nor AND is present, and only with a following
                // space.
                if (expression.StartsWith("NOT ", StringComparison.OrdinalIgnoreCase))
                {
                    string operand = expression.Substring(4).Trim();
                    return !Convert.ToBoolean(EvaluateExpression(operand));
                }

                try
                {
                    // The fallback for plain arithmetic; with count = 4, "count + 1" arrives here
                    // as "4 + 1" and yields 5.
                    return new DataTable().Compute(expression, null);
                }
                catch (Exception computeEx)
                {
                    if (_logGate.ShouldLog(computeEx.Message, expression))
                        _logger?.Warn($"表达式计算失败: {expression}, 错误: {computeEx.Message}");
                    // Returning 0 rather than throwing means an expression Compute cannot parse
                    // assigns 0 and the script continues.
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // Other failures, such as a value Convert.ToBoolean cannot handle, are logged and
                // rethrown, which ends the script. STScriptNode then reports them as a failure.
                _logger?.Error($"表达式求值异常: {ex.Message}");
                throw;
            }
        }

        private bool EvaluateCondition(string condition)
        {
            condition = ReplaceVariables(condition);
            // Any AND/OR sends the whole text to EvaluateExpression, which splits it there.
            if (Regex.IsMatch(condition, @"\s+(AND|OR)\s+", RegexOptions.IgnoreCase))
            {
                return Convert.ToBoolean(EvaluateExpression(condition));
            }

            // Without AND/OR, splits at the first comparison operator; both sides are evaluated
            // separately and compared using a type inferred from their results.
            var match = Regex.Match(condition, @"(.+?)\s*(=|<>|>=|<=|>|<)\s*(.+)");
            if (match.Success)
            {
                object left = EvaluateExpression(match.Groups[1].Value.Trim());
                string op = match.Groups[2].Value;
                object right = EvaluateExpression(match.Groups[3].Value.Trim());
                // With count = 7, "count >= 5" evaluates each side to int, so the comparison type
                // is INT. The IsMatched flag of the comparer's result decides the outcome.
                return ValueComparer.Compare(left, right, op, InferComparisonType(left, right)).IsMatched;
            }

            // A bare value such as TRUE or a boolean variable is converted directly; for a number,
            // any nonzero value converts to true.
            return Convert.ToBoolean(EvaluateExpression(condition));
        }

        /// <summary>
        /// Precedence is bool, then string, then two ints, then any int/long mix; everything else
        /// is compared as DOUBLE, for example 3 against 2.5.
        /// </summary>
        private static VarType InferComparisonType(object? left, object? right)
        {
            if (left is bool || right is bool) return VarType.BOOL;
            if (left is string || right is string) return VarType.STRING;
            if (left is int && right is int) return VarType.INT;
            if ((left is int or long) && (right is int or long)) return VarType.LONG;
            return VarType.DOUBLE;
        }

        private string ReplaceVariables(string expression)
        {
            // Locals are substituted before flow variables, so a local shadows a flow variable of
            // the same name; text values go in as quoted string literals.
            foreach (var kvp in _localVars)
            {
                // The \b anchors keep "count" from matching inside "counter". The evaluator lambda
                // inserts the literal text without interpreting '$' replacement patterns.
                expression = Regex.Replace(expression, @"\b" + kvp.Key + @"\b", _ => ToLiteral(kvp.Value));
            }

            foreach (var kvp in _context.Variables)
            {
                expression = Regex.Replace(expression, @"\b" + kvp.Key + @"\b", _ => ToLiteral(kvp.Value));
            }

            return expression;
        }

        private static string ToLiteral(object? value)
        {
            // Strings are single-quoted with embedded quotes doubled, so O'Neil becomes 'O''Neil'.
            // Null becomes "0", and other values use ToString.
            return value is string s ? $"'{s.Replace("'", "''")}'" : value?.ToString() ?? "0";
        }

        /// <summary>
        /// Locals are checked first, then the flow context, and a null result falls back to 0.
        /// </summary>
        private object GetVariable(string name)
        {
            if (_localVars.TryGetValue(name, out var val)) return val;
            return _context.GetVariable<object>(name) ?? 0;
        }

        private void SetVariable(string name, object value)
        {
            // Only names declared in the VAR block are updated locally.
            if (_localVars.ContainsKey(name))
            {
                _localVars[name] = value;
            }
            else
            {
                _context.SetVariable(name, value);
            }
        }

        /// <summary>
        /// Tries the boolean keywords, then int, then double, then a single-quoted string, which is
        /// unquoted, and otherwise keeps the raw text. For example, "1.5" gives double 1.5 and
        /// "'abc'" gives "abc".
        /// </summary>
        private object ParseValue(string valueStr)
        {
            valueStr = valueStr.Trim();
            if (valueStr.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (valueStr.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            if (int.TryParse(valueStr, out int intVal)) return intVal;
            if (double.TryParse(valueStr, out double doubleVal)) return doubleVal;
            if (valueStr.StartsWith("'") && valueStr.EndsWith("'")) return valueStr.Substring(1, valueStr.Length - 2);
            return valueStr;
        }
    }
}
