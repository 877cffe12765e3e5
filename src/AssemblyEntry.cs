/*
 * Declares an empty abstract base type; subclasses add all behavior.
 */
namespace MaterialExplorerView
{
	public abstract class AssemblyEntry
	{
		/// <summary>
		/// Public, but being abstract, only subclasses can invoke it.
		/// </summary>
		public AssemblyEntry()
		{
		}
	}
}
