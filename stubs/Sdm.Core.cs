// Stand-in for the host program's SDK (SDM.Core, SDM.Plugin.SDK, SDM.Variable), which is not to be
// had here: only the members the plug-in and its example host call.
using System;
using System.Collections.Generic;

namespace SDM.Core.Abstractions
{
    public interface ILogService
    {
        void Debug(string message);

        void Warn(string message);

        void Error(string message);

        void Error(string message, Exception exception);
    }
}

namespace SDM.Core.Diagnostics
{
    /// <summary>
    /// Lets a failure be logged once per message and key, so a failure repeated on every pass of a
    /// loop is not logged again.
    /// </summary>
    public class FailureLogGate
    {
        private readonly HashSet<(string Message, string Key)> _seen = new();

        public bool ShouldLog(string message, string key)
        {
            return _seen.Add((message, key));
        }
    }
}

namespace SDM.Plugin.SDK.Registration
{
    /// <summary>Marks a module the host registers by itself.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AutoRegisterAttribute : Attribute
    {
    }

    /// <summary>Marks a type the host creates anew for every use.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TransientAttribute : Attribute
    {
    }
}

namespace SDM.Variable.Models
{
    public enum VarType
    {
        BOOL,
        STRING,
        INT,
        LONG,
        DOUBLE
    }
}
