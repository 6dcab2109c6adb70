/*
 * Logging contract with three levels, Info, Warn and Error, each with a plain-message method and
 * format-string variants that take one, two or three arguments or a params array. Error can also
 * take an exception alone, a message with an exception, or an exception with a source label.
 */
using System;

namespace PluginInstance.Abstractions
{
    public interface IPluginLogger
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(Exception exception);
        void Error(string message, Exception exception);
        /// <summary>
        /// The message defaults to empty, so a caller can pass only the exception and its source.
        /// </summary>
        void Error(Exception ex, string source, string message = "");

        void InfoFormat(string format, object arg);
        void InfoFormat(string format, object arg0, object arg1);
        void InfoFormat(string format, object arg0, object arg1, object arg2);
        void InfoFormat(string format, params object[] args);

        void WarnFormat(string format, object arg);
        void WarnFormat(string format, object arg0, object arg1);
        void WarnFormat(string format, object arg0, object arg1, object arg2);
        void WarnFormat(string format, params object[] args);

        void ErrorFormat(string format, object arg);
        void ErrorFormat(string format, object arg0, object arg1);
        void ErrorFormat(string format, object arg0, object arg1, object arg2);
        void ErrorFormat(string format, params object[] args);
    }
}
