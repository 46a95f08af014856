// Stand-in for Il2CppInterop: the managed wrapper base every game object derives from (with its
// native pointer and casts) and the reference array the game's APIs hand out.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next;

        /// <summary>A distinct value per object, as the native object's address would be.</summary>
        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref _next));

        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : class
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new Il2CppReferenceArray<T>(items);
    }
}
