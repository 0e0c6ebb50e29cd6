// Stand-in for the Java bridge of Xamarin.Android (Java.Lang, Java.IO, Android.Runtime): plain .NET objects.
using System;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class RegisterAttribute : Attribute { public RegisterAttribute(string name) { } public RegisterAttribute(string name, string signature, string connector) { } }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute { public bool AllMembers { get; set; } }
}

namespace Java.Lang
{
    /// <summary>Root of the bridged classes; Handle is only an identity here.</summary>
    public partial class Object : IDisposable
    {
        static long lastHandle;
        public Object() { Handle = new IntPtr(System.Threading.Interlocked.Increment(ref lastHandle)); }
        /// <summary>
        /// The ownership is ignored here; Xamarin.Android uses it to decide whether to release the
        /// JNI reference it was handed.
        /// </summary>
        public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { Handle = handle; }
        public IntPtr Handle { get; private set; }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    public sealed partial class Class : Object
    {
        public Type Type { get; }
        Class(Type type) { Type = type; }
        public static Class FromType(Type type) { return new Class(type); }
    }

    public partial class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
    }

    public partial class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    public partial class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) { }
    }

    public partial class NullPointerException : RuntimeException
    {
        public NullPointerException(string message) : base(message) { }
    }
}

namespace Java.IO
{
    public partial class File : Java.Lang.Object
    {
        public File(string path) { Path = path; }
        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public override string ToString() { return Path; }
    }
}
