using System;

namespace AlteRel
{
    /// <summary>
    /// Creating sequential integer numbers.
    /// </summary>
    public class SeqNumber
    {
        private int _min;
        private int _max;
        private int _cur;

        /// <param name="min">Minimal number.</param>
        /// <param name="max">Maximal number.</param>
        public SeqNumber(int min, int max)
        {
            if (min > max) throw new ArgumentException("min can not be greater than max.");
            // Keeping max below int.MaxValue stops _cur++ from overflowing before the wrap check.
            if (max > 2147483647 - 1) throw new ArgumentException("max is out of range.");          // (2147483647 that's int's max. value - incrementation try exception)

            _cur = _min = min;
            _max = max;
        }


        /// <param name="max">Maximal number.</param>
        public SeqNumber(int max)
            : this(1, max)
        { }


        /// <summary>
        /// Current number.
        /// </summary>
        public int CurValue { get { lock (this) { return _cur; } } }


        /// <summary>
        /// Increase current number and return it.
        /// </summary>
        public int Increase()
        {
            lock (this)
            {
                // Returns the value before the step; with min 1 and max 3, calls give 1, 2, 3, 1.
                int ret = _cur;
                _cur++;
                // Past max the counter wraps back to min, so values repeat.
                if (_cur > _max) _cur = _min;
                return ret;
            }
        }
    }
}
