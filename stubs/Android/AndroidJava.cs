// Stand-in for Unity's Android Java bridge (headless): a Java class name is looked up among the stand-in classes
// marked [JavaClass("...")] in stubs; members are called by name. An unknown class fails on first use, as off a device.
using System;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Marks a C# class as the stand-in for the named Java class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class JavaClassAttribute : Attribute
    {
        public JavaClassAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    public class AndroidJavaException : Exception
    {
        /// <summary>
        /// The Java stack trace is dropped in this stub; Unity keeps it and shows it in the
        /// exception's StackTrace.
        /// </summary>
        public AndroidJavaException(string message, string javaStackTrace = "") : base(message) { }
    }

    public class AndroidJavaObject : IDisposable
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic;
        readonly string className;
        readonly Type type;
        readonly object target;

        public AndroidJavaObject(string className, params object[] args)
        {
            this.className = className;
            type = typeof(AndroidJavaObject).Assembly.GetTypes()
                .FirstOrDefault(t => t.GetCustomAttribute<JavaClassAttribute>()?.Name == className);
            if (type != null && !(this is AndroidJavaClass)) target = Activator.CreateInstance(type, args);
        }

        internal AndroidJavaObject(object target)
        {
            this.target = target;
            type = target.GetType();
            className = type.GetCustomAttribute<JavaClassAttribute>()?.Name ?? type.FullName;
        }

        public void Call(string methodName, params object[] args) { Invoke(methodName, args, BindingFlags.Instance); }

        public T Call<T>(string methodName, params object[] args) { return Result<T>(Invoke(methodName, args, BindingFlags.Instance)); }

        public void CallStatic(string methodName, params object[] args) { Invoke(methodName, args, BindingFlags.Static); }

        public T CallStatic<T>(string methodName, params object[] args) { return Result<T>(Invoke(methodName, args, BindingFlags.Static)); }

        public T GetStatic<T>(string fieldName)
        {
            var f = Class().GetField(fieldName, Any | BindingFlags.Static);
            if (f == null) throw new AndroidJavaException("java.lang.NoSuchFieldError: " + className + "." + fieldName);
            return Result<T>(f.GetValue(null));
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, where Dispose releases the Java object
        /// reference the wrapper holds.
        /// </summary>
        public void Dispose() { }

        Type Class()
        {
            if (type == null) throw new AndroidJavaException("java.lang.ClassNotFoundException: " + className + " (no Android device)");
            return type;
        }

        object Invoke(string methodName, object[] args, BindingFlags kind)
        {
            args = args ?? new object[0];
            // Chooses the first method with that name and argument count, ignoring argument types,
            // whereas Unity builds a JNI signature from the argument types.
            var m = Class().GetMethods(Any | kind).FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == args.Length);
            if (m == null) throw new AndroidJavaException("java.lang.NoSuchMethodError: " + className + "." + methodName);
            try
            {
                return m.Invoke(kind == BindingFlags.Static ? null : target, args);
            }
            catch (TargetInvocationException e)
            {
                throw new AndroidJavaException(e.InnerException.GetType().Name + ": " + e.InnerException.Message);
            }
        }

        static T Result<T>(object v)
        {
            if (typeof(T) == typeof(AndroidJavaObject) && v != null && !(v is AndroidJavaObject)) return (T)(object)new AndroidJavaObject(v);
            return v == null ? default(T) : (T)v;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }

    public class AndroidJavaProxy
    {
        public readonly string javaInterfaceName;

        public AndroidJavaProxy(string javaInterface) { javaInterfaceName = javaInterface; }

        /// <summary>Called by the Java side: runs the C# method of that name (private too). A Java throwable arrives as an
        /// AndroidJavaObject and is turned into an AndroidJavaException where the method asks for one.</summary>
        public virtual AndroidJavaObject Invoke(string methodName, object[] args)
        {
            MethodInfo m = null;
            for (var t = GetType(); m == null && t != null; t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == args.Length);
            }
            if (m == null) throw new AndroidJavaException("No such proxy method: " + GetType().Name + "." + methodName);
            var ps = m.GetParameters();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] is AndroidJavaObject o && ps[i].ParameterType == typeof(AndroidJavaException)) args[i] = new AndroidJavaException(o.Call<string>("getMessage"));
            }
            var ret = m.Invoke(this, args);
            return ret == null ? null : ret as AndroidJavaObject ?? new AndroidJavaObject(ret);
        }
    }
}
