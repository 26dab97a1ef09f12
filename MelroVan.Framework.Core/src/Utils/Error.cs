/*
 * Runs caller code, logs any exception it throws instead of propagating it, and returns a default
 * value where a result is expected. The async Action overload runs the action on a task from
 * Task.Factory.StartNew and awaits that task. The async Func overload awaits the caller's own
 * task, so failures while awaiting are caught as well.
 */
using System;
using System.Threading.Tasks;
using MelroVan.Framework.Core.Logging;

namespace MelroVan.Framework.Core.Utils
{
    public static class Error
    {
        public static void Suppress(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public static async Task SuppressAsync(Action action)
        {
            await Task.Factory.StartNew(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            });
        }

        public static TResult Suppress<TResult>(Func<TResult> action)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                // This is null for reference types and zero-like for value types, such as 0 for
                // int.
                return default(TResult);
            }
        }

        /// <summary>
        /// On failure, returns defaultValue, which is null unless the caller passes one.
        /// </summary>
        public static async Task<TResult> SuppressAsync<TResult>(Func<Task<TResult>> action, TResult defaultValue = null)
            where TResult : class
        {
            try
            {
                return await action();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return defaultValue ?? default(TResult);
            }
        }
    }
}
