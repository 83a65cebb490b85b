/*
 * Runs an action when enough outstanding callbacks have reported in. Callers set the expected
 * count and call CountDown for each finished callback, flagging successes. They may raise the
 * count with CountUp and call Arm when no more work will be added. The action fires when the
 * object is armed, the count is zero and successes reach MinSuccessLimit. Every mutation locks on
 * the instance, and the action runs inside that lock.
 */
using System;

namespace Draderel.Common
{
	public class CountDownAction
	{
        public int Count { get; private set; }

        public Action Action { get; private set; }

        public int MinSuccessLimit { get; private set; }

        public int SuccessedCallbacks { get; private set; }

        public bool Armed { get; private set; }

        public CountDownAction(int count, Action action, int minSuccessLimit = 0)
        {
            this.Count = count;
            this.Action = action;
            this.MinSuccessLimit = minSuccessLimit;
        }

        public void CountDown(bool success = false)
        {
            lock (this)
            {
                // At zero, further calls are ignored and their success flag is not counted.
                if (Count > 0)
                {
                    this.Count--;
                    Check(success);
                }
            }
        }

        public void CountUp()
        {
            lock (this)
            {
                this.Count++;
            }
        }

        public void Arm()
        {
            lock (this)
            {
                this.Armed = true;
                Check(false);
            }
        }

		private void Check(bool success)
        {
            if (success)
            {
                this.SuccessedCallbacks++;
            }
            if (this.Armed && this.Count == 0 && this.SuccessedCallbacks >= MinSuccessLimit)
            {
                this.Action();
            }
        }
	}
}
