/*
 * Declares an internal class that has no fields, methods or behavior.
 */
namespace Utilities
{
	internal class ModuleHost
	{
	}
}
