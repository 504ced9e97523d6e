/// <summary>
/// фиктивный класс для отката к старому ODP.dll провайдеру
/// </summary>
class ConnectionStringSettings 
{
    /// <summary>
    /// Holds only the provider name and connection string, with no other behaviour.
    /// </summary>
    public string ProviderName { get; set; }
    public string ConnectionString { get; set; }
}
