/*
 * Adds source-prefixed and exception logging to the front log, with the FullLog setting choosing
 * between full exception text and message only.
 */
using PluginInstance.Helpers;
using Resto.Front.Api;
using System;

namespace PluginInstance.Extensions
{
    internal static class LogExtension
    {
        internal static void Info(this ILog log, string source, string message)
        {
            log.Info($"[{source}] - {message}");
        }

        /// <summary>
        /// Logs the optional message first, then the exception; a two-argument call such as
        /// Error(ex, "x") binds to this overload, so the string becomes a message, not a source.
        /// </summary>
        internal static void Error(this ILog log, Exception ex, string message = "")
        {
            if (!string.IsNullOrEmpty(message))
            {
                log.Error(message);
            }

            switch (ex)
            {
                // Only the top-level AggregateException is unwrapped; each inner exception is
                // logged as a separate entry.
                case AggregateException aggregateException:
                    {
                        foreach (var exception in aggregateException.InnerExceptions)
                        {
                            PrintError(log, exception);
                        }
                        break;
                    }
                default:
                    PrintError(log, ex);
                    break;
            }
        }

        private static void PrintError(ILog log, Exception ex)
        {
            if (PluginSettingsHelper.FullLog)
            {
                // ToString includes the type, stack trace and inner exceptions.
                log.Error($"{ex}");
            }
            else
            {
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Unlike the overload above, an AggregateException is not unwrapped here.
        /// </summary>
        internal static void Error(this ILog log, Exception ex, string source, string message = "")
        {
            if (!string.IsNullOrEmpty(message))
            {
                log.Error($"[{source}] - {message}");
            }

            log.Error(PluginSettingsHelper.FullLog ? $"[{source}] - {ex}" : $"[{source}] - {ex.Message}");
        }
    }
}
