/*
 * Empties a concurrent queue by dequeuing and discarding items until its count reads zero.
 */
namespace Communications
{
	public class QueueUtils
	{
		public static void clear<T>(ref System.Collections.Concurrent.ConcurrentQueue<T> queue)
		{
			while (queue.Count > 0)
			{
				T msg;
				queue.TryDequeue(out msg);
			}
		}
	}

}
