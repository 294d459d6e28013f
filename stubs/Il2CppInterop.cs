// Stand-in for Il2CppInterop, the bridge MelonLoader uses to call a Unity IL2CPP game's objects from
// managed code: its base object (TryCast, GetIl2CppType) and its array wrapper. Here the game's
// objects are plain managed objects, so a cast is a managed cast and the type is the managed type.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public Type GetIl2CppType() => GetType();
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T>
    {
        private readonly T[] _items;

        internal Il2CppArrayBase(T[] items) { _items = items; }

        public int Length => _items.Length;

        public T this[int index] => _items[index];

        public static implicit operator T[](Il2CppArrayBase<T> array) => array == null ? null : (T[])array._items.Clone();
    }
}
