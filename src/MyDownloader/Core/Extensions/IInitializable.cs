/*
 * Marks a type that offers a separate parameterless Init step.
 */
namespace MyDownloader.Core.Extensions
{
	public interface IInitializable
	{
		void Init();
	}
}
