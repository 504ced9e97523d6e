using System.ComponentModel;

namespace Briraria.Delo.Common
{
	/// <summary>
	/// Набор дескрипторов свойств типа сущности, смонтированный EntityBase.MountPD
	/// </summary>
	public class PathPDC : PropertyDescriptorCollection
	{
		public PathPDC(PropertyDescriptor[] properties)
			: base(properties)
		{
		}
	}
}
