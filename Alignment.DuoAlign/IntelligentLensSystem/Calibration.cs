/*
 * Keeps pixels per step as an average weighted by the absolute step count of each sample. It is
 * generic over T through the supplied zero test, addition and scalar multiplication. Initialize
 * must be called exactly once before PixelsPerStep or Adjust. Any zero value throws
 * ApparentMalfunctionException.
 */
using System;

namespace Alignment.DuoAlign.IntelligentLensSystem
{
	class Calibration<T>
	{
		public Calibration(Func<T, bool> isZero, Func<T, T, T> add, Func<double, T, T> multiply)
		{
			this.isZero = isZero;
			this.add = add;
			this.multiply = multiply;
		}

		public void Initialize(T pixels, int steps)
		{
			if (0 == steps) {
				throw new ArgumentException("steps cannot be 0", "steps");
			}
			if (isInitialized) {
				throw new InvalidOperationException("Cannot call Initialize twice");
			}
			PixelsPerStep = Divide(pixels, steps);
			previousAbsSteps = Math.Abs(steps);
			isInitialized = true;
		}

		public T PixelsPerStep
		{
			get {
				EnsureInitialized();
				return pixelsPerStep;
			}
			private set {
				pixelsPerStep = value;
				CheckZeroPixelsPerStep(pixelsPerStep);
			}
		}

		/// <summary>
		/// Folds in a new sample. After 25 steps at (2, 0), a sample of 75 steps over (165, 0)
		/// gives (25 × 2 + 75 × 2.2) / 100 = 2.15 along x, and the weight becomes 100.
		/// </summary>
		public void Adjust(T pixels, int steps)
		{
			EnsureInitialized();
			var newAbsSteps = Math.Abs(steps);
			var newPixelsPerStep = Divide(pixels, steps);
			// The new sample is rejected on its own before any state changes, even if the blended
			// average would not be zero.
			CheckZeroPixelsPerStep(newPixelsPerStep);
			PixelsPerStep = Divide(
				add(
					multiply(previousAbsSteps, PixelsPerStep),
					multiply(newAbsSteps, newPixelsPerStep)
				),
				previousAbsSteps + newAbsSteps
			);
			previousAbsSteps += newAbsSteps;
		}

		private void EnsureInitialized()
		{
			if (!isInitialized) {
				throw new InvalidOperationException("Not initialized");
			}
		}

		private void CheckZeroPixelsPerStep(T input)
		{
			if (isZero(input)) {
				throw new ApparentMalfunctionException();
			}
		}

		private T Divide(T numerator, double denominator)
		{
			return multiply((1.0 / denominator), numerator);
		}

		private bool isInitialized = false;
		private T pixelsPerStep;
		private double previousAbsSteps;
		private Func<T, bool> isZero;
		private Func<T, T, T> add;
		private Func<double, T, T> multiply;
	}
}
