/*
 * Creates each service behind its interface on first access and shares it afterwards.
 * Double-checked locking stops concurrent first callers from constructing a second instance.
 */
namespace Sonata.UtilsCOM
{
	public static class Factory
	{
		private static IHttpRoot FHttpRoot = null;
		private static ISiteApiNbu FSiteApiNbu = null;

		public static IHttpRoot Http
		{
			get
			{
				if (FHttpRoot == null)
					lock (typeof(HttpRoot))
						if (FHttpRoot == null) FHttpRoot = new HttpRoot();

				return FHttpRoot;
			}
		}

		public static ISiteApiNbu SiteApiNbu
		{
			get
			{
				if (FSiteApiNbu == null)
					lock (typeof(SiteApiNbu))
						if (FSiteApiNbu == null) FSiteApiNbu = new SiteApiNbu();

				return FSiteApiNbu;
			}
		}
	}
}
