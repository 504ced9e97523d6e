/*
 * Converts criterion values between the serialized form, the form shown in controls and the form
 * passed to the search engine. Values starting with "date." are handled separately through
 * DateConverter.
 */
using Briraria.Delo.Common;
using Search.Dictionary;
using Search.Criterion;

namespace Briraria.Delo.Search
{
	internal class CriterionSerializationHelper
	{
		public static string SerializedToSearchEngineValue(string serializedValue)
		{
			// Example: "a|=|>5" gives "a|<5". Empty parts are dropped, a lone "=" is skipped, "><"
			// is removed and each remaining ">" becomes "<".
			string[] controlValues = serializedValue.Split( new char[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries );
			string engineValue = string.Empty;
			for(int i=0; i<controlValues.Length; i++)
			{
				if (controlValues[i].StartsWith("date."))
				{
					controlValues[i] = new DateConverter(false).ConvertDate(controlValues[i]);
				}

				if(controlValues[i].Length == 1 && controlValues[i] == "=")
					continue;

				controlValues[i] = controlValues[i].Replace("><", "");
                controlValues[i] = controlValues[i].Replace( ">", "<" );

				engineValue += controlValues[i]+"|";
			}

			return engineValue.TrimEnd( '|' );
		}

		public static string SerializedToControlValue(string serializedValue)
		{
			if (serializedValue.StartsWith("date."))
			{
				return new DateConverter(true).ConvertDate(serializedValue);
			}

			return serializedValue;
		}		

        public static string ControlToSerializedValue(string controlValue)
        {
            // For "date." values other than the date.hnd and date.n_ kinds, only the part before
            // the first colon is kept, so "date.x:1" gives "date.x".
            if (controlValue.StartsWith("date.") && !controlValue.StartsWith("date.hnd") && !controlValue.StartsWith("date.n_"))
            {
                return controlValue.Split(':')[0];
            }
            return controlValue;
        }
    }
}
