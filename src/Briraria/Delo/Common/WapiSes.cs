/*
 * Holds session values (ISL_SID, UISN and an external protocol writer) and declares virtual
 * DoActionInWC overloads. The base versions of both overloads throw NotImplementedException, so
 * only a subclass that overrides them can run func.
 */
using Briraria.Delo.Abstractions;
using Briraria.Delo.Abstractions.ExtProt;
using System;
using System.Threading.Tasks;

namespace Briraria.Delo.Common
{
	public class WapiSes
	{
		[Obsolete("перейти на метод без контекста")]
		public virtual Task<T> DoActionInWC<T>(Func<T> func, object httpContext)
		{
			throw new NotImplementedException("Для реализации по метсу испольования");
		}

		public virtual Task<T> DoActionInWC<T>(Func<T> func)
		{
			throw new NotImplementedException("Для реализации по метсу испольования");
		}

		public long ISL_SID { get; set; }
		
		public long UISN { get; set; }

		public IExtProtWrite ExtProtWrite { get; set; }
	}
}
