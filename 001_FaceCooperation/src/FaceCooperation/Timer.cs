using Communications;

namespace FaceCooperation
{
    /// <summary>
    /// timer module that loops once every time the application update is called.
    /// </summary>
    public class Timer
    {
        /// <summary>
        /// Whether the timer is running or not.
        /// </summary>
        public bool enabled;
        /// <summary>
        /// For the name used in Log.
        /// </summary>
        public string name;
        /// <summary>
        /// For number of loops or limits.
        /// </summary>
        public uint limit;
        /// <summary>
        /// Counter for loop.
        /// </summary>
        public uint count;

        /// <summary>
        /// start timer.
        /// </summary>
        public void start()
        {
            Log.diag(name + " Timer started");
            // Restarting resets the count, so a full limit of updates passes before the first act.
            count = 0;
            enabled = true;
        }

        /// <summary>
        /// stop timer.
        /// </summary>
        public void stop()
        {
            Log.diag(name + " Timer stopped");
            count = 0;
            enabled = false;
        }

        /// <summary>
        /// Operates only while the timer is enabled.
        /// </summary>
        public virtual void update()
        {
            if (enabled)
            {
                // count cycles from 0 to limit-1, so act runs on every limit-th update. Example:
                // limit 3 calls act on updates 3, 6, 9. limit must be nonzero, or the modulo
                // throws DivideByZeroException.
                count = (count + 1) % limit;

                if (count == 0)
                {
                    act();
                }
            }
        }

        /// <summary>
        /// Process executed every time counter reaches timer cycle
        /// </summary>
        public virtual void act()
        {

        }
    }
}
