/*
 * Exception raised for violations of business rules; it also supplies a shared message for
 * reference entries that allow only logical deletion.
 */
using System;
using System.Runtime.Serialization;

namespace Briraria.Delo.Exceptions
{
	[Serializable()]
	public class LogicException : Exception
	{
		protected LogicException(SerializationInfo info, StreamingContext context) : base(info, context) { }

		public LogicException(string message) : base(message) { }

		public static readonly string LOGIC_DELETE = "Элемент справочника можно удалить только логически.";
	}
}
