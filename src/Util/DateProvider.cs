/*
 * Formats the current local date and time using the current culture.
 */
using System;

namespace IDTEST500.Util
{
    class Dateprovider
    {
		public static string getActualDate()
		{
			return DateTime.Now.ToString();
        }
    }
}
