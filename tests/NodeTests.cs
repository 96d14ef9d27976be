/*
 * xUnit tests that resolve EvalNode, CSharpScriptNode and STScriptNode through ScriptModule's
 * registrations, set their text and result properties, run ExecuteAsync against a FlowContext, and
 * check both the returned FlowNodeResult and the variables left in the context. Each test builds
 * its own container, node and context, so no state carries from one test to another.
 */
using System;
using System.Threading.Tasks;
using Plugin.Flow.Script.Nodes;
using Prism.Ioc;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using Xunit;

namespace Plugin.Flow.Script.Tests
{
    public class NodeTests
    {
        // Each node comes from the container the way the host gets it: through ScriptModule.
        private static T Resolve<T>()
        {
            var container = new ServiceContainer();
            new ScriptModule().RegisterTypes(container);
            return (T)container.Resolve(typeof(T));
        }

        /// <summary>
        /// Variables are set in the order given, so a repeated name keeps its last value, and each
        /// value keeps the type it was passed with, so 3 stays an int.
        /// </summary>
        private static FlowContext Context(params (string Name, object Value)[] variables)
        {
            var context = new FlowContext();
            foreach (var (name, value) in variables)
            {
                context.SetVariable(name, value);
            }
            return context;
        }

        /// <summary>
        /// NotSame proves each resolve builds a fresh node, so property changes on one node never
        /// reach another.
        /// </summary>
        [Fact]
        public void ModuleRegistersEachNodeAsNewInstancePerResolve()
        {
            var container = new ServiceContainer();
            new ScriptModule().RegisterTypes(container);
            foreach (var type in new[] { typeof(EvalNode), typeof(CSharpScriptNode), typeof(STScriptNode) })
            {
                var first = container.Resolve(type);
                Assert.IsType(type, first);
                Assert.NotSame(first, container.Resolve(type));
            }
        }

        /// <summary>
        /// Both placeholder forms, ${a} and [b], are replaced from the context: with a=3 and b=4
        /// the text becomes 3*4+1, which is 13. The output goes through Convert.ToInt32 because the
        /// test does not pin its numeric type, and the same object must then sit under the result
        /// variable r.
        /// </summary>
        [Fact]
        public async Task EvalSubstitutesBothPlaceholderFormsAndWritesResult()
        {
            var node = Resolve<EvalNode>();
            node.Expression = new ExpressionValue { Text = "${a}*[b]+1" };
            node.ResultVariable = new ResourceValue("r");
            var context = Context(("a", 3), ("b", 4));

            var result = await node.ExecuteAsync(context);

            Assert.True(result.IsSuccess);
            Assert.Equal(13, Convert.ToInt32(result.Output));
            Assert.Equal(result.Output, context.Variables["r"]);
        }

        /// <summary>
        /// The first run uses a node whose Expression was never set and expects the node's fixed
        /// empty-expression message. The malformed text must fail without writing anything, so the
        /// result variable r stays absent from the context.
        /// </summary>
        [Fact]
        public async Task EvalFailsOnEmptyOrMalformedExpression()
        {
            var node = Resolve<EvalNode>();
            var empty = await node.ExecuteAsync(new FlowContext());
            Assert.False(empty.IsSuccess);
            Assert.Equal("表达式为空", empty.Message);

            node.Expression = new ExpressionValue { Text = "3 +* 2" };
            node.ResultVariable = new ResourceValue("r");
            var context = new FlowContext();
            Assert.False((await node.ExecuteAsync(context)).IsSuccess);
            Assert.Empty(context.Variables);
        }

        /// <summary>
        /// ScriptText is left unset, so this runs the node's default script: with count=4 it must
        /// return true and store 5 under result.
        /// </summary>
        [Fact]
        public async Task CSharpDefaultScriptReadsAndWritesContext()
        {
            var context = Context(("count", 4));

            var result = await Resolve<CSharpScriptNode>().ExecuteAsync(context);

            Assert.True(result.IsSuccess);
            Assert.Equal(true, result.Output);
            Assert.Equal(5, context.Variables["result"]);
        }

        /// <summary>
        /// One node runs three texts in a row, so each run must use the current ScriptText. After
        /// return 2, a return null still succeeds but leaves r at 2, so a null return value does
        /// not overwrite the result variable.
        /// </summary>
        [Fact]
        public async Task CSharpWritesReturnValueAndRunsChangedText()
        {
            var node = Resolve<CSharpScriptNode>();
            node.ResultVariable = new ResourceValue("r");
            var context = new FlowContext();

            node.ScriptText = "return 1;";
            await node.ExecuteAsync(context);
            Assert.Equal(1, context.Variables["r"]);

            node.ScriptText = "return 2;";
            await node.ExecuteAsync(context);
            Assert.Equal(2, context.Variables["r"]);

            node.ScriptText = "return null;";
            Assert.True((await node.ExecuteAsync(context)).IsSuccess);
            Assert.Equal(2, context.Variables["r"]);
        }

        /// <summary>
        /// A compile error fails the run with a message that starts with a fixed prefix.
        /// Whitespace-only text is caught by Validate rather than by a run.
        /// </summary>
        [Fact]
        public async Task CSharpRefusesBrokenOrEmptyScript()
        {
            var node = Resolve<CSharpScriptNode>();
            node.ScriptText = "return 1 +;";
            var result = await node.ExecuteAsync(new FlowContext());
            Assert.False(result.IsSuccess);
            Assert.StartsWith("编译错误", result.Message);

            node.ScriptText = " ";
            Assert.False(node.Validate().IsValid);
        }

        /// <summary>
        /// The default ST script, run with count=5, must leave count at 6 and put no result
        /// variable into the context.
        /// </summary>
        [Fact]
        public async Task STDefaultScriptKeepsVarLocal()
        {
            var context = Context(("count", 5));

            var result = await Resolve<STScriptNode>().ExecuteAsync(context);

            Assert.True(result.IsSuccess);
            Assert.Equal(6, context.Variables["count"]);
            Assert.False(context.Variables.ContainsKey("result"));
        }

        /// <summary>
        /// Traced: sum takes the values 1, 3, 6 and 10 over i=1 to 4, and two gets 3 when i=2.
        /// Since 10 lies between 5 and 20, total is 10 and inRange is TRUE, while the second IF is
        /// false, so big is never written. The WHILE loop raises n from 0 to 3. Both nested IFs
        /// hold for n=3, so nested is 1 and after is 2, and force runs after the outer END_IF.
        /// </summary>
        [Fact]
        public async Task STRunsForIfAndWhileBlocks()
        {
            var node = Resolve<STScriptNode>();
            node.ScriptText = "VAR sum : INT := 0; END_VAR\n"
                + "FOR i := 1 TO 4 DO sum := sum + i; IF i = 2 THEN two := sum; END_IF; END_FOR;\n"
                + "IF sum > 5 AND sum < 20 THEN total := sum; inRange := TRUE; END_IF;\n"
                + "IF sum > 5 AND sum > 20 THEN big := TRUE; END_IF;\n"
                + "WHILE n < 3 DO n := n + 1; END_WHILE;\n"
                + "IF n > 0 THEN IF n > 1 THEN nested := 1; END_IF; after := 2; END_IF; force := TRUE;";
            var context = Context(("n", 0));

            Assert.True((await node.ExecuteAsync(context)).IsSuccess);

            Assert.Equal(3, context.Variables["two"]);
            Assert.Equal(10, context.Variables["total"]);
            Assert.Equal(true, context.Variables["inRange"]);
            Assert.False(context.Variables.ContainsKey("big"));
            Assert.Equal(3, context.Variables["n"]);
            Assert.Equal(1, context.Variables["nested"]);
            Assert.Equal(2, context.Variables["after"]);
            Assert.Equal(true, context.Variables["force"]);
        }

        /// <summary>
        /// The context holds i=3, d=2.5, f=TRUE and name='abc'. f = FALSE is false, and NOT f OR i
        /// = 3 is true through i = 3. TRUE OR FALSE AND FALSE is true only if AND binds tighter
        /// than OR; read left to right it would give (TRUE OR FALSE) AND FALSE, which is false.
        /// </summary>
        [Theory]
        [InlineData("i > 2", true)]
        [InlineData("d > 2.4", true)]
        [InlineData("f = FALSE", false)]
        [InlineData("TRUE OR FALSE AND FALSE", true)]
        [InlineData("NOT f OR i = 3", true)]
        [InlineData("name = 'abc'", true)]
        public async Task STConditionsCompareByTypeAndPrecedence(string condition, bool expected)
        {
            var node = Resolve<STScriptNode>();
            // hit is written only when the branch is taken, so whether the key is present stands
            // for the condition's value.
            node.ScriptText = $"IF {condition} THEN hit := TRUE; END_IF;";
            var context = Context(("i", 3), ("d", 2.5), ("f", true), ("name", "abc"));

            await node.ExecuteAsync(context);

            Assert.Equal(expected, context.Variables.ContainsKey("hit"));
        }

        /// <summary>
        /// Empty ST text fails at run time with the node's fixed empty-script message, not as an
        /// exception.
        /// </summary>
        [Fact]
        public async Task STFailsOnEmptyScript()
        {
            var node = Resolve<STScriptNode>();
            node.ScriptText = "";
            var result = await node.ExecuteAsync(new FlowContext());
            Assert.False(result.IsSuccess);
            Assert.Equal("脚本内容为空", result.Message);
        }
    }
}
