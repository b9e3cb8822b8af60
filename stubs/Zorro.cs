/*
 * Stand-in for the game's Zorro.Core library, which cannot be had here: the existence test for
 * Unity objects and an optional value.
 */
namespace Zorro.Core
{
    public static class UnityObjectExtensions
    {
        /// <summary>False for null and for a destroyed object.</summary>
        public static bool UnityObjectExists<T>(this T obj) where T : UnityEngine.Object => obj != null;
    }

    public struct Optionable<T>
    {
        public bool IsSome { get; private set; }
        public T Value { get; private set; }

        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new Optionable<T> { IsSome = true, Value = value };

        public override string ToString() => IsSome ? $"Some({Value})" : "None";
    }
}
