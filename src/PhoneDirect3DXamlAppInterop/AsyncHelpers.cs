using System;
using System.Threading.Tasks;

namespace PhoneDirect3DXamlAppInterop
{
    public static class AsyncHelpers
    {
        /// <summary>
        /// Runs an async method to its end from synchronous code, off the UI thread.
        /// </summary>
        public static T RunSync<T>(Func<Task<T>> task)
        {
            return Task.Run(task).GetAwaiter().GetResult();
        }
    }
}
