using Microsoft.Extensions.DependencyInjection;
using PluginInstance.Abstractions;
using PluginInstance.Services;
using System;

namespace PluginInstance.Helpers;

/// <summary>
/// Хелпер только для инициализации контейнера и получения сервисов
/// </summary>
public static class DependencyInjectionHelper
{
    /// <summary>
    /// This stays null until Initialize runs. Both getters throw until then.
    /// </summary>
    private static IServiceProvider? _serviceProvider;

    /// <summary>
    /// Инициализация контейнера с регистрацией сервисов
    /// </summary>
    public static void Initialize()
    {
        // Every call builds a new provider and replaces the previous one, so singletons resolved
        // earlier are not the ones returned later.
        var serviceCollection = new ServiceCollection();
        // All three services are singletons, so each GetService call returns the same instance for
        // the life of the provider.
        serviceCollection.AddSingleton<IPluginLogger, LoggingService>();
        serviceCollection.AddSingleton<IConfigService, ConfigService>();
        serviceCollection.AddSingleton<IButtonsController, ButtonsService>();

        _serviceProvider = serviceCollection.BuildServiceProvider();
    }

    /// <summary>
    /// Получить сервис из контейнера
    /// </summary>
    /// <typeparam name="T">Тип сервиса</typeparam>
    /// <returns>Сервис</returns>
    /// <exception cref="InvalidOperationException">Ошибка: контейнер не инициализирован</exception>
    public static T? GetService<T>()
    {
        if (_serviceProvider != null)
            return _serviceProvider.GetService<T>();

        throw new InvalidOperationException("DI container has not been initialized. Call DIContainer.Initialize before using it.");
    }

    public static T? GetScopedService<T>()
    {
        if (_serviceProvider != null)
        {
            // The scope is not disposed here, so the returned service lives as long as the caller
            // keeps it.
            var scope = _serviceProvider.CreateScope();

            return scope.ServiceProvider.GetService<T>();
        }

        throw new InvalidOperationException("DI container has not been initialized. Call DIContainer.Initialize before using it.");
    }
}
