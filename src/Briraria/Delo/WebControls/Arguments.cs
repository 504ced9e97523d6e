using System.Collections.Generic;

namespace Briraria.Delo.WebControls
{
    /// <summary>
    /// Аргументы, передаваемые по ссылке
    /// </summary>
    public class Arguments : Dictionary<string, object>
    {
	
    }
}
