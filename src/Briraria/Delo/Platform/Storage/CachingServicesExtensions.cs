using System;
using Briraria.Delo.Platform.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Platform.Storage.Extensions
{
    public static class CachingServicesExtensions
    {
        /// <summary>
        /// Инвалидирует кэширующие сервисы после изменения сущности
        /// </summary>
        /// <param name="entityName">имя изменённой сущности</param>
        /// <param name="keyValue">значение ключевого поля сущности по имени</param>
        public static void InvalidateCachingServices(this IServiceProvider provider, string entityName, Func<string, object> keyValue)
        {
            foreach (var invalidator in provider.GetServices<IGlobalDeloCacheInvalidator>())
                invalidator.InvalidateAsync(entityName).GetAwaiter().GetResult();
        }
    }
}
