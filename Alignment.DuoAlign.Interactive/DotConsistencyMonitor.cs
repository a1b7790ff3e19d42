/*
 * Turns a stream of dot positions into a consistency score between 0 and 1. Each dot raised by the
 * IDotProvider is compared with up to six earlier dots, the most recent weighted highest, and the
 * score goes out through ConsistencyUpdatedEvent before the dot joins the history queue. The queue
 * is trimmed back to six after each enqueue, and the first dot raises no event because there is
 * nothing yet to compare it with.
 */
namespace Alignment.DuoAlign.Interactive
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    #endregion

    internal class DotConsistencyMonitor
    {
        const int QueueLimit = 6;
        private readonly Queue<Point> queue;

        #region constructors

        public DotConsistencyMonitor(IDotProvider dotProvider)
        {
            if (dotProvider == null)
            {
                throw new ArgumentNullException("dotProvider");
            }
            dotProvider.NewDotEvent +=
                ((s, e) => OnNewDotEvent(e.Arg));

            this.queue = new Queue<Point>();
        }

        #endregion constructors

        #region event ConsistencyUpdatedEvent

        /// <summary>
        /// Starts with an empty handler so it can be raised without a null check.
        /// </summary>
        public event EventHandler<Alignment.EventArgs<double>> ConsistencyUpdatedEvent = ((s, e) => { });

        #endregion event ConsistencyUpdatedEvent

        #region Methods

        private void OnNewDotEvent(Point newDot)
        {
            // Scoring happens before the enqueue so the new dot is never compared with itself.
            if (0 < queue.Count)
            {
                ConsistencyUpdatedEvent(this, new Alignment.EventArgs<double>(CalculateConsistency(newDot)));
            }

            queue.Enqueue(newDot);
            if (QueueLimit < queue.Count)
            {
                queue.Dequeue();
            }
        }

        private double CalculateConsistency(Point newDot)
        {
            var top = 0.0;
            var bottom = 0.0;

            double individual;
            var index = 0;
            // Reverse visits the newest stored dot first, so it gets index 0 and the full weight
            // 1.0.
            foreach (var point in queue.Reverse())
            {
                individual = Window(index);
                bottom += individual * (newDot - point).LengthSquared;
                top += individual;
                ++index;
            }

            // Weighted mean squared distance mapped so zero spread gives 1 and larger spread falls
            // toward 0: one earlier dot at distance 0.1 gives bottom/top = 0.01, then 1.5 to the
            // power -0.25, about 0.90.
            return Math.Pow(1 + ((bottom / top) * 50), -0.25);
        }

        #endregion Methods

        /// <summary>
        /// Weights fall from 1.0 at index 0 to about 0.067 at index 5; the queue holds at most six
        /// dots when scoring runs, so the -1 default is not reached from CalculateConsistency.
        /// </summary>
        private static double Window(int index)
        {
            var retVal = -1.0;
            switch (index)
            {
                case 0:
                    {
                        retVal = 1.0;
                        break;
                    }
                case 1:
                    {
                        retVal = 0.93301270189221932338186158537647;
                        break;
                    }
                case 2:
                    {
                        retVal = 0.75;
                        break;
                    }
                case 3:
                    {
                        retVal = 0.5;
                        break;
                    }
                case 4:
                    {
                        retVal = 0.25;
                        break;
                    }
                case 5:
                    {
                        retVal = 0.06698729810778067078171388414125;
                        break;
                    }
            }
            return retVal;
        }
    }
}
