// Stand-in for Java.Lang (Mono.Android): the base of every bound Java object, and the exception
// the OS throws for a call the app has no right to make.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    public sealed class String : Object
    {
        readonly string value;

        public String(string value) => this.value = value;

        public override string ToString() => value;
    }

    public class SecurityException : Exception
    {
        public SecurityException(string message) : base(message)
        {
        }
    }
}
