/*
 * Disposable contract that creates buttons and shows plugin settings using a view manager and
 * receipt printer.
 */
using System;
using Get.Front.BindlPlugin;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace PluginInstance.Abstractions
{
    internal interface IButtonsController : IDisposable
    {
        void CreateButtons();

        void ShowPluginSettings((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) tuple);
    }
}
