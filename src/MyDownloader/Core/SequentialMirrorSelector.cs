/*
 * Hands out the primary location and then each mirror in turn, wrapping around; Init must run
 * first.
 */
namespace MyDownloader.Core
{
	public class SequentialMirrorSelector : IMirrorSelector
	{
		private ResourceLocation[] locations;
		private int next;

		public void Init(Downloader downloader)
		{
			locations = new ResourceLocation[downloader.Mirrors.Length + 1];
			locations[0] = downloader.ResourceLocation;
			downloader.Mirrors.CopyTo(locations, 1);
		}

		public ResourceLocation GetNextResourceLocation()
		{
			lock (this)
			{
				ResourceLocation location = locations[next];
				// With two mirrors the order is primary, mirror one, mirror two, then primary
				// again.
				next = (next + 1) % locations.Length;
				return location;
			}
		}
	}
}
