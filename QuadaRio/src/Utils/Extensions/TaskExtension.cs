using System;
using System.Threading.Tasks;

namespace QuadaRio.Utils.Extensions
{
    public static class TaskExtension
    {
        /// <summary>
        /// Lets a task run on without being awaited; a failure is logged and tracked instead of
        /// being lost.
        /// </summary>
        public static async void FireAndForget(this Task task)
        {
            try
            {
                await task;
            }
            catch (Exception err)
            {
                X2Log.TrackError(err);
            }
        }
    }
}
