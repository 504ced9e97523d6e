using System;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Abstractions.DI
{
    /// <summary>
    /// Поставщик сервисов, заданный вызывающим приложением
    /// </summary>
    public static class StaticServiceProvider
    {
        public static IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// Сервис типа T; null, если он не зарегистрирован
        /// </summary>
        public static T GetService<T>()
        {
            return ServiceProvider.GetService<T>();
        }
    }
}
