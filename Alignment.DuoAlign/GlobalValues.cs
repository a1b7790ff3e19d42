/*
 * Process-wide FusionProjector flag, false until set.
 */
namespace Alignment.DuoAlign
{
	public static class GlobalValues
	{
		private static bool _fusionProjector = false;
		public static bool FusionProjector
		{
			get { return _fusionProjector; }
			set { _fusionProjector = value; }
		}
	}
}
