/*
 * Builds if/else-if chains as extension methods. If on a plain value starts a chain, If on an
 * Answer adds a branch, and Default ends the chain with a fallback. Once a branch matches, each
 * later If returns that same step, so the first match wins. For example, 5.If(x => x > 3,
 * "big").If(x => x > 0, "pos").Default("none") gives "big".
 */
using System;

namespace Briraria.Delo.Common
{
    public static class ExpressionExtender
    {
        /// <summary>
        /// Wraps the constant in a function that ignores its input.
        /// </summary>
        public static Answer<T, R> If<T, R>(this T src, Func<T, bool> comparer, R res)
        {
            return src.If(comparer, (T _) => res);
        }
        public static Answer<T, R> If<T, R>(this Answer<T, R> src, Func<T, bool> comparer, R res)
        {
            return src.If(comparer, (T _) => res);
        }
        public static Answer<T, R> If<T, R>(this T value, Func<T, bool> comparer, Func<T, R> res)
        {
            return new Answer<T, R>(value, res, comparer(value));
        }
        public static Answer<T, R> If<T, R>(this Answer<T, R> src, Func<T, bool> comparer, Func<T, R> res)
        {
            // The new condition is tested only when no earlier branch matched. The new step keeps
            // src as its parent, so comparer gets the starting value.
            if (src.Success == false)
            {
                return new Answer<T, R>(src, res, comparer(src.Value));
            }

            return src;
        }

        public static R Default<T, R>(this Answer<T, R> src, R res)
        {
            if (src.Success == false)
            {
                return res;
            }

            // Applies the matched step's function to the value the chain started with.
            return src.Result(src.Value);
        }

        /// <summary>
        /// Runs action only when the predicate holds, and returns whether it did.
        /// </summary>
        public static bool If<T>(this T src, Func<T, bool> prediacte, Action<T> action)
        {
            var result = prediacte(src);
            if (result)
            {
                action(src);
            }

            return result;
        }

    }
}
