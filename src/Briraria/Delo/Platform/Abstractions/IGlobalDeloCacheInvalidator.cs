using System.Threading.Tasks;

namespace Briraria.Delo.Platform.Abstractions
{
    /// <summary>
    /// Сброс кэшей по всему приложению
    /// </summary>
    public interface IGlobalDeloCacheInvalidator
    {
        Task InvalidateAsync(string reason);
    }
}
