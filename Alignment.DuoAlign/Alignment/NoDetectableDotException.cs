using System;

namespace Alignment
{
	/// <summary>
	/// Thrown when a bitmap is too small, or has no intensity variation, to yield a dot centroid.
	/// </summary>
	[Serializable]
	internal class NoDetectableDotException :
		Exception // intended to be called from 'DotDetector', and therefore not public
	{
		public NoDetectableDotException() :
			base()
		{ }
	}
}
