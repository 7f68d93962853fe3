/*
 * Runs an async operation and retries after any exception, doubling the delay each time. With the
 * defaults it makes three attempts, waiting 300 ms and then 600 ms, and the third failure
 * propagates.
 */
namespace SelreRio.Core.Services
{
    using System.Net.Http;

public static class HttpRetryHelper
{
    public static async Task<T> ExecuteWithRetryAsync<T>(
        Func<Task<T>> action,
        int maxRetries = 3,
        int initialDelayMs = 300)
    {
        int attempt = 0;
        int delay = initialDelayMs;

        while (true)
        {
            attempt++;
            try
            {
                return await action();
            }
            catch (Exception) when (attempt < maxRetries)
            {
                await Task.Delay(delay);
                delay *= 2; // Exponential backoff
            }
        }
    }
}
}
