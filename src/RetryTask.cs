/*
 * Reruns a caller's operation after it throws, allowing retryCount extra attempts with a pause of
 * retryIntervalMs between them, and reports each failure and each wait through the caller's log
 * delegate. RetryAsync keeps its own counter, while both Retry overloads count through a ref
 * argument that the caller owns. RetryAsync and the Action overload end quietly when the token is
 * cancelled, while the generic overload ends with an exception.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Lib.Base;

namespace Lib.Tasks
{

    public static class RetryTask
    {
        /// <summary>
        /// 用于引用内部的异常, 参考RetryAsync的catch代码，log是调用者传进来的函数指针，用来输出log消息。
        /// </summary>
        public static async Task RetryAsync(Func<Task> task, CancellationToken token,
            Action<string, Exception> log,int retryCount = 2, int retryIntervalMs = 1000)
        {
            // With retryCount 2, the first and second failures raise this counter to 1 and 2
            // before each wait. The third failure finds 2 >= 2 and rethrows, so the task runs at
            // most three times.
            int currentRetry = 0;

            for (; ; )
            {
                try
                {
                    await task();
                    break;
                }
                catch (TaskCanceledException)
                {
                    // A cancelled awaited task is never retried. Other OperationCanceledException
                    // types fall through to the general catch below and count as failures.
                    log("RetryTask, TaskCanceledException catched, return.", null);
                    throw;
                }
                catch (Exception ex)
                {
                    log("RetryTask,",ex);

                    if (currentRetry >= retryCount)
                        throw;
                }

                if (token.IsCancellationRequested)
                {
                    log("RetryTask, token.IsCancellationRequested, return.",null);
                    // This ends normally, so cancellation between attempts does not throw.
                    return;
                }                

                currentRetry++;

                // Integer division: 1500 ms is logged as 1 second, and anything under 1000 ms as
                // 0.
                log($"{currentRetry}/{retryCount} times, wait {retryIntervalMs / 1000} seconds to retry... ",null);
                if (token.WaitHandle.WaitOne(retryIntervalMs))
                {
                    log("RetryTask, token.IsCancellationRequested, return.",null);
                    return;
                }
                log($"{currentRetry}/{retryCount} times, retry",null);
            }
        }

        /// <summary>
        /// 用于引用内部的异常, 参考RetryAsync的catch代码，log是调用者传进来的函数指针，用来输出log消息
        /// </summary>
        public static void Retry(Action work, CancellationToken token,           
            Action<string, Exception> log, ref int currentRetry, int retryCount = 2, int retryIntervalMs = 1000)
        {
            for (; ; )
            {
                try
                {
                    work();
                    break;
                }
                catch (TaskCanceledException)
                {
                    //通常在这儿return是不行的，需要外面可以检查到而退出外面的循环，所以不要在这儿做任何处理
                    throw;
                }
                catch (Exception ex)
                {
                    log("Retry", ex);

                    if (currentRetry >= retryCount)
                        throw;
                }

                if (token.IsCancellationRequested)
                {
                    log("token.IsCancellationRequested",null);
                    return;
                }

                // The caller's counter is never reset here, so a counter left at retryCount by an
                // earlier call makes the first failure rethrow at once.
                Interlocked.Increment(ref currentRetry);

                log($"{currentRetry}/{retryCount} times, wait {retryIntervalMs / 1000} seconds to retry... ",null);
                if (token.WaitHandle.WaitOne(retryIntervalMs))
                {
                    log("token.IsCancellationRequested",null);
                    return;
                }
                log($"{currentRetry}/{retryCount} times, retry",null);
            }
        }

        /// <summary>
        ///  用于引用内部的异常, 参考RetryAsync的catch代码，log是调用者传进来的函数指针，用来输出log消息
        /// </summary>
        public static T Retry<T>(Func<T> work, CancellationToken token,            
            Action<string, Exception> log, ref int currentRetry, int retryCount = 2, int retryIntervalMs = 1000)
        {
            for (; ; )
            {
                try
                {
                   // Every exception, TaskCanceledException included, counts as a retryable
                   // failure here, and the token is not checked before the pause.
                   return work();
                }              
                catch (Exception ex)
                {
                    log("Retry", ex);

                    if (currentRetry >= retryCount)
                        throw;
                }
               
                Interlocked.Increment(ref currentRetry);

                log($"{currentRetry}/{retryCount} times, wait {retryIntervalMs/1000} seconds to retry... ",null);
                // If the token is cancelled before or during the delay, Wait throws an
                // AggregateException wrapping the cancellation instead of returning.
                Task.Delay(retryIntervalMs, token).Wait();
                log($"{currentRetry}/{retryCount} times, retry",null);
            }
        }


    }
}
