namespace Briraria.Delo.Model
{
	/// <summary>
	/// Базовый хелпер сущности: by default the entity may be viewed and saved, with no message.
	/// </summary>
	public abstract class HelperBase
	{
		public virtual bool CanView()
		{
			return true;
		}

		public virtual bool BeforeSave()
		{
			return true;
		}

		/// <summary>
		/// Текст последнего отказа
		/// </summary>
		public string LastMessage { get; protected set; }
	}
}
