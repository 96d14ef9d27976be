// Stand-in for the host program's flow SDK (SDM.Flow), which is not to be had here: only the
// members the plug-in and its example host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Models;
using SDM.Variable.Models;

namespace SDM.Flow.Abstractions.Metadata
{
    public enum FlowNodeGroup
    {
        Action
    }

    public enum ParamKind
    {
        Expression,
        Resource
    }

    /// <summary>Names a flow node; the host finds a node by its key.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class FlowNodeAttribute : Attribute
    {
        public FlowNodeAttribute(string key, FlowNodeGroup group, string displayName)
        {
            Key = key;
            Group = group;
            DisplayName = displayName;
        }

        public string Key { get; }
        public FlowNodeGroup Group { get; }
        public string DisplayName { get; }
        public string? Icon { get; set; }
        public string? IconAsset { get; set; }
    }

    /// <summary>Describes a node property the host shows as a parameter.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ParamAttribute : Attribute
    {
        public string? Label { get; set; }
        public ParamKind Kind { get; set; }
        public string? Resource { get; set; }
        public string? Group { get; set; }
        public int Order { get; set; }
        public bool Required { get; set; }
        public string? Description { get; set; }
    }
}

namespace SDM.Flow.Abstractions.Values
{
    public class ExpressionValue
    {
        public string Text { get; set; } = string.Empty;
        public bool IsEmpty => string.IsNullOrWhiteSpace(Text);
    }

    /// <summary>Points at a resource, such as a flow variable, by its name.</summary>
    public class ResourceValue
    {
        public static readonly ResourceValue Empty = new(string.Empty);

        public ResourceValue(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool IsEmpty => string.IsNullOrWhiteSpace(Name);

        public static implicit operator string(ResourceValue value) => value.Name;
    }
}

namespace SDM.Flow.Abstractions
{
    public interface IFlowContext
    {
        IReadOnlyDictionary<string, object?> Variables { get; }

        T? GetVariable<T>(string name);

        void SetVariable(string name, object? value);
    }

    public abstract class FlowNodeBase
    {
        protected FlowNodeBase(ILogService? logger)
        {
            Logger = logger;
        }

        public string Name { get; set; } = string.Empty;
        protected ILogService? Logger { get; }

        public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

        public virtual FlowValidationResult Validate()
        {
            return new FlowValidationResult { IsValid = true };
        }

        protected FlowNodeResult Success(object? output = null)
        {
            return new FlowNodeResult { IsSuccess = true, Output = output };
        }

        protected FlowNodeResult Failure(string message)
        {
            return new FlowNodeResult { IsSuccess = false, Message = message };
        }
    }
}

namespace SDM.Flow.Models
{
    public class FlowNodeResult
    {
        public bool IsSuccess { get; set; }
        public object? Output { get; set; }
        public string? Message { get; set; }
    }

    public class FlowValidationResult
    {
        public bool IsValid { get; set; }
        public List<string> Errors { get; set; } = new();
    }

    /// <summary>The flow's variables, kept by name for the run of a flow.</summary>
    public class FlowContext : IFlowContext
    {
        private readonly Dictionary<string, object?> _variables = new();

        public IReadOnlyDictionary<string, object?> Variables => _variables;

        public T? GetVariable<T>(string name)
        {
            if (!_variables.TryGetValue(name, out var value) || value == null) return default;
            if (value is T typed) return typed;
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public void SetVariable(string name, object? value)
        {
            _variables[name] = value;
        }
    }

    public readonly record struct CompareResult(bool IsMatched);

    /// <summary>
    /// Compares two values as the given type: both sides are converted to it, then compared with
    /// =, &lt;&gt;, &gt;, &lt;, &gt;= or &lt;=.
    /// </summary>
    public static class ValueComparer
    {
        public static CompareResult Compare(object? left, object? right, string op, VarType type)
        {
            var l = ConvertTo(left, type);
            var r = ConvertTo(right, type);
            int order = l is string ls ? string.CompareOrdinal(ls, (string)r) : l.CompareTo(r);
            return new CompareResult(op switch
            {
                "=" => order == 0,
                "<>" => order != 0,
                ">" => order > 0,
                "<" => order < 0,
                ">=" => order >= 0,
                "<=" => order <= 0,
                _ => throw new ArgumentException($"Unknown comparison operator '{op}'", nameof(op))
            });
        }

        private static IComparable ConvertTo(object? value, VarType type)
        {
            return type switch
            {
                VarType.BOOL => Convert.ToBoolean(value, CultureInfo.InvariantCulture),
                VarType.STRING => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
                VarType.INT => Convert.ToInt32(value, CultureInfo.InvariantCulture),
                VarType.LONG => Convert.ToInt64(value, CultureInfo.InvariantCulture),
                _ => Convert.ToDouble(value, CultureInfo.InvariantCulture)
            };
        }
    }
}
