/*
 * Wraps a value that may be absent, with the subclass None marking the empty case by overriding
 * IsEmpty. Create and Map turn null into None, so neither ever builds a non-empty Option around
 * null. Get, GetOrDefault, Apply and Map all branch on IsEmpty.
 */
using System;
using System.Collections.Generic;

namespace Draderel.Utils {
    public class Option<T> {
        private readonly T value;

        protected Option() {
        }

        protected Option(T value) {
            this.value = value;
        }

        public virtual bool IsEmpty => false;

        public static Option<T> Create(T value) {
            return value == null ? new None<T>() : new Option<T>(value);
        }

        /// <summary>
        /// The first of the values; empty when there is none.
        /// </summary>
        public static Option<T> First(IEnumerable<T> values) {
            // Returns at the first element, so a null first element gives an empty result rather
            // than moving on to the next element.
            foreach (var value in values) return Create(value);
            return new None<T>();
        }

        public T Get() {
            // Throws on an empty option; use GetOrDefault when a fallback is wanted.
            if (IsEmpty) throw new InvalidOperationException("Option is empty");
            return value;
        }

        public T GetOrDefault(T defaultValue) {
            return IsEmpty ? defaultValue : value;
        }

        public T GetOrDefault() {
            return GetOrDefault(default(T));
        }

        /// <summary>
        /// Runs the action with the value; does nothing when the option is empty.
        /// </summary>
        public void Apply(Action<T> action) {
            if (!IsEmpty) action(value);
        }

        public Option<TResult> Map<TResult>(Func<T, TResult> mapper) {
            // A mapper that returns null also yields an empty option.
            return IsEmpty ? new None<TResult>() : Option<TResult>.Create(mapper(value));
        }

        public Option<TResult> CatchMap<TResult>(Func<T, TResult> mapper) {
            // Any exception the mapper throws becomes an empty result; on an empty option the
            // mapper is never called.
            try {
                return Map(mapper);
            } catch (Exception) {
                return new None<TResult>();
            }
        }
    }

    public class None<T> : Option<T> {
        public override bool IsEmpty => true;
    }
}
