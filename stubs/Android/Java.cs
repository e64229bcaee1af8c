// Stand-in for Mono.Android's Java.Lang, Java.IO, Java.Util, Java.Util.Concurrent, Java.Text, Java.Interop and Javax.Crypto.
using System;

namespace Java.Interop
{
    /// <summary>
    /// Stands in for Java types as empty or minimal classes; the object base keeps no native handle
    /// and its dispose hooks do nothing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
    }
}

namespace Java.Lang
{
    public interface IJavaObject : IDisposable
    {
    }

    public class Object : IJavaObject
    {
        public Object()
        {
        }

        public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public interface ICharSequence : IJavaObject
    {
    }

    public sealed class String : Object, ICharSequence
    {
        readonly string value;

        public String(string value)
        {
            this.value = value;
        }

        public override string ToString()
        {
            return value;
        }
    }

    public sealed class Class : Object
    {
        Class(Type type)
        {
            Type = type;
        }

        public Type Type { get; }

        public static Class FromType(Type type) => new Class(type);
    }

    public static class Math
    {
        public static double Hypot(double x, double y) => System.Math.Sqrt(x * x + y * y);
    }

    public static class JavaSystem
    {
        /// <summary>
        /// Android loads the named native library here; this stub does nothing.
        /// </summary>
        public static void LoadLibrary(string libName)
        {
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }

    public sealed class FileDescriptor : Java.Lang.Object
    {
    }
}

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
    }
}

namespace Java.Util.Concurrent
{
    public enum TimeUnit
    {
    }
}

namespace Java.Text
{
    public class SimpleDateFormat : Java.Lang.Object
    {
    }
}

namespace Javax.Crypto
{
    public enum CipherMode
    {
        EncryptMode = 1,
        DecryptMode = 2
    }

    public class Cipher : Java.Lang.Object
    {
        Cipher()
        {
        }

        public static Cipher GetInstance(string transformation)
        {
            // Android returns a cipher for any supported transformation; this stub throws for
            // every one.
            throw new NotSupportedException(transformation);
        }

        public void Init(CipherMode opmode, Java.Security.IKey key)
        {
        }

        public void Init(CipherMode opmode, Java.Security.IKey key, Java.Security.Spec.IAlgorithmParameterSpec spec)
        {
        }

        public byte[] DoFinal(byte[] input)
        {
            throw new NotSupportedException();
        }
    }
}

namespace Javax.Crypto.Spec
{
    public class SecretKeySpec : Java.Lang.Object
    {
    }

    public class PSource : Java.Lang.Object
    {
        public sealed class PSpecified : PSource
        {
            public static readonly PSpecified Default = new PSpecified();
        }
    }

    public class OAEPParameterSpec : Java.Lang.Object, Java.Security.Spec.IAlgorithmParameterSpec
    {
        public OAEPParameterSpec(string mdName, string mgfName, Java.Security.Spec.IAlgorithmParameterSpec mgfSpec, PSource pSrc)
        {
        }
    }
}
