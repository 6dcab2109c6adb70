/*
 * Routes plugin errors either to the front log with a source prefix or, for network failures, to
 * an on-screen message.
 */
using Resto.Front.Api;
using System;

namespace PluginInstance.Exceptions
{
    public class ExceptionHandler
    {
        public static void Handle(string source, string message)
        {
            PluginContext.Log.Error($"[{source}] - {message}");
        }

        /// <summary>
        /// Walks the InnerException chain recursively; only inner messages are checked, and if none
        /// matches nothing is shown or logged.
        /// </summary>
        public static void ApiErrorHandle(Exception ex)
        {
            if (ex.InnerException != null)
            {
                if (ex.InnerException.Message.Contains("Невозможно разрешить удаленное имя")
                         || ex.InnerException.Message.Contains("Невозможно соединиться с удаленным сервером"))
                {
                    PluginContext.Operations.AddErrorMessage("Проверьте подключение к интернету", "Bindl Plugin",
                        TimeSpan.FromSeconds(15d));
                    return;
                }

                ApiErrorHandle(ex.InnerException);
            }
        }
    }
}
