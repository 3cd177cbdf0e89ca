// Stand-in for the Il2CppInterop layer and the Il2CppSystem class library. On .NET the interop
// types are the framework's own: the collections derive from System's, TryCast is a plain "as".
using System;

namespace Il2CppInterop.Runtime
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.Il2CppObjectBase
    {
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> items) : base(items) { }
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
    {
    }

    public class HashSet<T> : System.Collections.Generic.HashSet<T>
    {
    }
}

namespace Il2CppSystem.IO
{
    public class FileInfo
    {
        public FileInfo(string fileName) => FullName = System.IO.Path.GetFullPath(fileName);

        public string FullName { get; }
    }
}
