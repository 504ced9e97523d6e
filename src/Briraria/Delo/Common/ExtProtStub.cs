namespace Briraria.Delo.Common
{
    /// <summary>
    /// Запись протокола, которая ничего не делает
    /// </summary>
    public class ExtProtStub : Briraria.Delo.OData.IExtProtWriter
    {
        public void Success(Changes changes)
        {
        }

        public void Fail(Changes changes, string comment)
        {
        }
    }
}
