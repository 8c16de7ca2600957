/*
 * Runs a delegate on a value only when that value is non-null, with optional fallbacks for the
 * null case and for exceptions.
 */
using System;

namespace App.Core
{
    internal static class SafeInvokeExtensions
    {
        /// <summary>
        /// Returns func's result, or onNull's result, or null when value and onNull are both null.
        /// Exceptions from func or onNull go to onError, or are rethrown with their stack intact
        /// when onError is absent.
        /// </summary>
        public static T1 TryInvoke<T0, T1>(this T0 value, Func<T0, T1> func, Func<T1> onNull = null, Func<Exception, T1> onError = null) where T0 : class where T1 : class
        {
            try
            {
                if (value != null)
                    return func(value);

                return onNull?.Invoke();
            }
            catch (Exception ex)
            {
                if (onError == null)
                    throw;

                return onError(ex);
            }
        }

        /// <summary>
        /// Follows the same flow without a result; a null value with no onNull does nothing.
        /// </summary>
        public static void TryInvoke<T0>(this T0 value, Action<T0> action, Action onNull = null, Action<Exception> onError = null) where T0 : class
        {
            try
            {
                if (value == null)
                    onNull?.Invoke();
                else
                    action(value);
            }
            catch (Exception ex)
            {
                if (onError == null)
                    throw;

                onError(ex);
            }
        }
    }
}
