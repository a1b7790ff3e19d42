/*
 * Pairs a mover with a running pixels-per-step calibration. InitiallyCalibrate must run first,
 * because PixelsPerStep and MoveSameDirection need the calibration to be initialized. Each move
 * reports its pixel displacement to a check callback, which can throw.
 */
using System;
using System.Windows;

namespace Alignment.DuoAlign.IntelligentLensSystem
{
	class CalibratedMover :
		ICalibratedMover
	{
		public CalibratedMover(
			Action<int, Vector> checkObservedSameDirection,
			Action<int, Vector> checkObservedChangeDirection,
			IMover mover
		)
		{
			this.checkObservedSameDirection = checkObservedSameDirection;
			this.checkObservedChangeDirection = checkObservedChangeDirection;
			this.mover = mover;
			calibration = new Calibration<Vector>(
				a => new Vector(0.0, 0.0) == a,
				(l, r) => (l + r),
				(l, r) => (l * r)
			);
		}

		/// <summary>
		/// Takes 25 steps in the mover's direction. If Direction is -1 and the image shifts (-50,
		/// 0), the steps are -25 and the pixels per step are (2, 0).
		/// </summary>
		public Point InitiallyCalibrate()
		{
			var startPixels = mover.Initialize(-1);
			var steps = (25 * mover.Direction);
			var endPixels = mover.MoveSameDirection(3, steps);
			calibration.Initialize(endPixels - startPixels, steps);
			return endPixels;
		}

		public int Direction
		{
			get {
				return mover.Direction;
			}
		}

		public Vector PixelsPerStep
		{
			get {
				return calibration.PixelsPerStep;
			}
		}

		/// <summary>
		/// The check runs before Adjust, so a rejected move leaves the calibration unchanged.
		/// </summary>
		public Point MoveSameDirection(Point current, int numFrames, int steps)
		{
			var newPixels = mover.MoveSameDirection(numFrames, steps);
			var diffPixels = (newPixels - current);
			checkObservedSameDirection(steps, diffPixels);
			calibration.Adjust(diffPixels, steps);
			return newPixels;
		}

		/// <summary>
		/// A direction change is checked but is not fed into the calibration.
		/// </summary>
		public Point ChangeDirection(Point current)
		{
			var newPixels = mover.ChangeDirection();
			var diffPixels = (newPixels - current);
			checkObservedChangeDirection(mover.Direction, diffPixels);
			return newPixels;
		}

		private Action<int, Vector> checkObservedSameDirection;
		private Action<int, Vector> checkObservedChangeDirection;
		private IMover mover;
		private Calibration<Vector> calibration;
	}
}
