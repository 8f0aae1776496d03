/*
 * Static helper that tests collection membership through ICollection.Contains; a null collection
 * throws.
 */
using System.Collections.Generic;

namespace DORRATEC
{
	public static class DORRATECUtility
	{
		public static bool ContainsItem<T>(ICollection<T> theList, T theItem)
		{
			return theList.Contains(theItem);
		}
	}
}
