/*
 * Implements IPluginLogger by passing each call straight through to the host log, without
 * buffering or filtering. PluginContext.Log must already be set whenever any method here runs. The
 * Format overloads first build the text and then go through Info, Warn or Error.
 */
using PluginInstance.Abstractions;
using PluginInstance.Extensions;
using Resto.Front.Api;
using System;

namespace PluginInstance.Services
{
    /// <summary>
    /// Сервис логирования: пишет в лог iikoFront через PluginContext.Log
    /// </summary>
    public class LoggingService : IPluginLogger
    {
        public void Info(string message) => PluginContext.Log.Info(message);

        public void Warn(string message) => PluginContext.Log.Warn(message);

        public void Error(string message) => PluginContext.Log.Error(message);

        public void Error(Exception exception) => PluginContext.Log.Error(exception);

        public void Error(string message, Exception exception) => PluginContext.Log.Error(message, exception);

        public void Error(Exception ex, string source, string message = "") => PluginContext.Log.Error(ex, source, message);

        /// <summary>
        /// Example: InfoFormat("Order {0}", 42) logs "Order 42". string.Format throws
        /// FormatException if the format uses {1} with one argument, and ArgumentNullException for
        /// a null format, so nothing is logged then.
        /// </summary>
        public void InfoFormat(string format, object arg) => Info(string.Format(format, arg));

        public void InfoFormat(string format, object arg0, object arg1) => Info(string.Format(format, arg0, arg1));

        public void InfoFormat(string format, object arg0, object arg1, object arg2) => Info(string.Format(format, arg0, arg1, arg2));

        /// <summary>
        /// The params overload takes any number of arguments. For one to three arguments, overload
        /// resolution picks the fixed-count versions above, which need no array.
        /// </summary>
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));

        public void WarnFormat(string format, object arg) => Warn(string.Format(format, arg));

        public void WarnFormat(string format, object arg0, object arg1) => Warn(string.Format(format, arg0, arg1));

        public void WarnFormat(string format, object arg0, object arg1, object arg2) => Warn(string.Format(format, arg0, arg1, arg2));

        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));

        /// <summary>
        /// These go through Error(string), so a formatted error carries no exception object.
        /// </summary>
        public void ErrorFormat(string format, object arg) => Error(string.Format(format, arg));

        public void ErrorFormat(string format, object arg0, object arg1) => Error(string.Format(format, arg0, arg1));

        public void ErrorFormat(string format, object arg0, object arg1, object arg2) => Error(string.Format(format, arg0, arg1, arg2));

        public void ErrorFormat(string format, params object[] args) => Error(string.Format(format, args));
    }
}
