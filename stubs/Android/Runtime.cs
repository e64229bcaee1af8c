// Stand-in for Mono.Android's Android.Runtime.
using System;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0
    }

    public static class Extensions
    {
        public static T JavaCast<T>(this object instance) where T : class
        {
            // Gives null on a type mismatch, while Xamarin's JavaCast throws InvalidCastException.
            return instance as T;
        }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}
