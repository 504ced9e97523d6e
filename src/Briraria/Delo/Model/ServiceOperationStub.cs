/*
 * Registers a service operation whose result type is T, turning a single-result delegate into a
 * one-element array of T so that the base class always receives an array.
 */
using System;
using System.Collections.Generic;

using Briraria.Delo.Common;

namespace Briraria.Delo.Model
{
	public class ServiceOperationStub<T> : ServiceOperationStub
	{
		public ServiceOperationStub(string name, Func<RequestContextBase, object[], T> fire, params KeyValuePair<string, Type>[] parameters)
			: base(
			name,
			typeof(T),
			(RequestContextBase c, object[] pp) =>
			{
				var result = fire(c, pp);
				var array = Array.CreateInstance(typeof(T), 1);
				array.SetValue(result, 0);
				return array;
			},
			parameters)
		{
		}

		/// <summary>
		/// Array results are passed through unchanged.
		/// </summary>
		public ServiceOperationStub(string name, Func<RequestContextBase, object[], T[]> fire, params KeyValuePair<string, Type>[] parameters)
			: base(name, typeof(T), (RequestContextBase c, object[] pp) => fire(c, pp), parameters)
		{
		}
	}
}
