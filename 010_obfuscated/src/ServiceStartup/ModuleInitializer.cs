/*
 * Holds an internal static Initialize method that does nothing when called.
 */
namespace ServiceStartup
{
	internal class ModuleInitializer
	{
		internal static void Initialize()
		{
		}
	}
}
