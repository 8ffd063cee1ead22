// Stand-in for the maker's utility library Dravenor.Utilities, which no registry serves: only the
// members that src/ calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Dravenor.Utilities.Common
{
    public interface ILogger
    {
        void AddException(string structuredException, string productName);

        void AddEvent(string alphaID, string productName);

        void AddWarning(string structuredWarning, string productName);

        void InitLog();
    }
}

namespace Dravenor.Utilities.Utils
{
    public static class MiscUtils
    {
        /// <summary>The calling method as Type.Method.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCodePath()
        {
            var method = new StackFrame(1).GetMethod();
            return method.DeclaringType.Name + "." + method.Name;
        }
    }

    /// <summary>
    /// The product's hidden strings stay hidden here: every id gives null.
    /// </summary>
    public static class StringResolver
    {
        public static string GetString(int id)
        {
            return null;
        }
    }
}

namespace Dravenor.Utilities.Extensions
{
    public static class DisposableExtensions
    {
        /// <summary>Runs func on obj, disposes obj and gives the result as a one-item sequence.</summary>
        public static IEnumerable<TResult> DoAndDispose<T, TResult>(this T obj, Func<T, TResult> func)
            where T : IDisposable
        {
            using (obj)
            {
                return new[] { func(obj) };
            }
        }

        /// <summary>Maps each item with func, disposing the item.</summary>
        public static IEnumerable<TResult> DoAndDispose<T, TResult>(this IEnumerable<T> items, Func<T, TResult> func)
            where T : IDisposable
        {
            return items.Select(item => item.DoAndDispose(func).Single());
        }
    }
}
