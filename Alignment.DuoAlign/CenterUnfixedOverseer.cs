/*
 * Supplies the horizontal and vertical calibrated movers, each moving one stepper axis and
 * measuring the result with capture. It gives each mover checks that convert observed pixel motion
 * back into steps, using both axes' pixels-per-step vectors. These checks throw
 * ApparentMalfunctionException when the motion does not fit the command.
 */
using System;
using System.Windows;
using Alignment.DuoAlign.IntelligentLensSystem;

namespace Alignment.DuoAlign
{
	class CenterUnfixedOverseer :
		ICenterUnfixedOverseer
	{
		public CenterUnfixedOverseer(
			Func<int, Point> capture,
			IStepper stepper
		)
		{
			X = new CalibratedMover(
				(steps, observedPixels) => {
					CheckObservedMovement(steps, ySteps: 0, observedPixels: observedPixels);
				},
				CheckObservedHorizontalDirectionChange,
				new Mover(
					capture,
					stepper.StepHorizontally
				)
			);
			Y = new CalibratedMover(
				(steps, observedPixels) => {CheckObservedMovement(xSteps: 0, ySteps: steps, observedPixels: observedPixels);},
				CheckObservedVerticalDirectionChange,
				new Mover(
					capture,
					stepper.StepVertically
				)
			);
		}

		public ICalibratedMover X { get; private set; }
		public ICalibratedMover Y { get; private set; }

		/// <summary>
		/// True when a step in the current vertical direction increases image y, which in bitmap
		/// coordinates points down.
		/// </summary>
		public bool IsGoingDown {
			get {
				return 0.0 < (Y.PixelsPerStep.Y * Y.Direction);
			}
		}

		public Vector SolveForSteps(Vector pixels) {
			return SolveForSteps(X.PixelsPerStep, Y.PixelsPerStep, pixels);
		}

		private void CheckObservedHorizontalDirectionChange(
			int newDirection,
			Vector observedPixels
		)
		{
			var observedSteps = SolveForSteps(observedPixels);
			CheckObservedDirectionChange(
				observedNewDirectionSteps: observedSteps.X * newDirection,
				observedOtherDirectionSteps: observedSteps.Y
			);
		}

		private void CheckObservedVerticalDirectionChange(
			int newDirection,
			Vector observedPixels
		)
		{
			var observedSteps = SolveForSteps(observedPixels);
			CheckObservedDirectionChange(
				observedNewDirectionSteps: observedSteps.Y * newDirection,
				observedOtherDirectionSteps: observedSteps.X
			);
		}

		/// <summary>
		/// Passes only when the steps along the changed axis, multiplied by the new direction, lie
		/// between -100 and -5, and the other axis moved no more than 15 steps either way.
		/// </summary>
		private static void CheckObservedDirectionChange(
			double observedNewDirectionSteps,
			double observedOtherDirectionSteps
		)
		{
			if (
				15.0 < Math.Abs(observedOtherDirectionSteps) ||
				observedNewDirectionSteps < -100.0 ||
				-5.0 < observedNewDirectionSteps
			) {
				throw new ApparentMalfunctionException();
			}
		}

		/// <summary>
		/// Compares the commanded steps with the steps solved from the observed pixels. The
		/// difference is in steps despite the variable name: a command of (25, 0) observed as (10,
		/// 3) differs by about 15.3 and passes the limit of 25.
		/// </summary>
		private void CheckObservedMovement(
			int xSteps,
			int ySteps,
			Vector observedPixels
		)
		{
			var steps = new Vector(xSteps, ySteps);
			var observedSteps = SolveForSteps(X.PixelsPerStep, Y.PixelsPerStep, observedPixels);
			var distancePixels = (observedSteps - steps);
			if (25.0 < distancePixels.Length) {
				throw new ApparentMalfunctionException();
			}
		}

		/// <summary>
		/// Solves pixels = xSteps × xPixelsPerStep + ySteps × yPixelsPerStep for the two step
		/// counts. With x (2, 0), y (0, 3) and pixels (10, 6), the determinant is -6, ySteps = -12
		/// / -6 = 2 and xSteps = 10 / 2 = 5. Parallel calibration vectors make the determinant
		/// zero.
		/// </summary>
		private static Vector SolveForSteps(
			Vector xPixelsPerStep,
			Vector yPixelsPerStep,
			Vector pixels
		)
		{
			var determinant = (yPixelsPerStep.X * xPixelsPerStep.Y) - (yPixelsPerStep.Y * xPixelsPerStep.X);
			if (0.0 == determinant) {
				throw new DivideByZeroException();
			}
			var ySteps = ((pixels.X * xPixelsPerStep.Y) - (pixels.Y * xPixelsPerStep.X)) / determinant;
			var xSteps = (pixels.X - (ySteps * yPixelsPerStep.X)) / xPixelsPerStep.X;
			return new Vector(
				x: xSteps,
				y: ySteps
			);
		}
	}
}
