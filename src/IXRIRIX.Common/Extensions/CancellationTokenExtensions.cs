/*
 * Gives a task that completes successfully, not as canceled, once the token is canceled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace IXRIRIX.Common.Extensions
{
    public static class CancellationTokenExtensions
    {
        public static Task WhenCanceled(this CancellationToken token)
        {
            var tcs = new TaskCompletionSource<bool>();
            // If the token is already canceled, this runs at once.
            token.Register(() => tcs.TrySetResult(true));
            return tcs.Task;
        }
    }
}
