/*
 * Logs the entry and exit of a scope and is meant to wrap a using block. The constructor finds the
 * calling method from the stack trace and logs "->Type.Method", indented by a per-thread depth
 * counter. Dispose logs "<-Type.Method" and lowers the depth.
 */
using System;

namespace IssuesProvider
{
    public class ScopesLogger : IDisposable
    {
        private readonly string _where;

        /// <summary>
        /// ThreadStatic, so each thread keeps its own depth, starting at 0.
        /// </summary>
        [ThreadStatic] private static int level;

        public ScopesLogger()
        {
            var stackTrace = new System.Diagnostics.StackTrace();
            if (stackTrace.FrameCount < 2)
                return;
            // Frame 0 is this constructor and frame 1 is the method that created the logger.
            var frame = stackTrace.GetFrame(1);
            var method = frame.GetMethod();
            if (method == null)
                return;
            if (method.DeclaringType != null)
                _where = method.DeclaringType.Name;
            // A method with no declaring type is logged as ".Method".
            _where += ".";
            _where += method.Name;
            if (ProviderUtils._sessionProvider != null)
                ProviderUtils._sessionProvider.LogMessage(new String(' ', level) + "->" + _where, LogSeverity.Info, false, null);
            // The depth rises even when no provider is set, so Dispose still balances it.
            level++;
        }

        public void Dispose()
        {
            // _where stays empty only when the constructor returned early without raising the
            // depth, so nothing is lowered then. The exit line is indented one space deeper than
            // its entry, for example 0 spaces on entry and 1 on exit.
            if (!string.IsNullOrEmpty(_where))
            {
                if (ProviderUtils._sessionProvider != null)
                    ProviderUtils._sessionProvider.LogMessage(new String(' ', level) + "<-" + _where, LogSeverity.Info, false, null);
                level--;
            }
        }
    }
}
