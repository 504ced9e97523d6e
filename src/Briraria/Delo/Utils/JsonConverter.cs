/*
 * Turns a JSON string into an object of type T with the System.Text.Json default options.
 */
namespace Briraria.Delo.Utils
{
    /// <summary>
    /// Чтение JSON
    /// </summary>
    public static class JsonConverter
    {
        public static T Deserialize<T>(string json)
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(json);
        }
    }
}
