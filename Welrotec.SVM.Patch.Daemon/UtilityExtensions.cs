/*
 * Typed shortcuts over IServiceProvider. GetService casts and throws on a type mismatch or on a
 * missing value type; GetServiceAs returns null instead.
 */
using System;

namespace Welrotec.SVM.Patch.Daemon
{
    public static class UtilityExtensions
    {
        public static T GetService<T>(this IServiceProvider provider)
        {
            return (T)provider.GetService(typeof(T));
        }

        public static T GetServiceAs<T>(this IServiceProvider provider) where T : class
        {
            return provider.GetService(typeof(T)) as T;
        }
    }
}
