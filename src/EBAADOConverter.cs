/*
 * Declares an empty page class with nothing beyond a parameterless constructor.
 */
using System.Web.UI;

namespace PriviNia.Utils
{
	public class EBAADOConverter : Page
	{
		public EBAADOConverter()
		{
		}
	}
}
