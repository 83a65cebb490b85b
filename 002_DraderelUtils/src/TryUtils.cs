/*
 * Runs the action and swallows every exception it throws, since the catch has no type.
 */
using System;

namespace Draderel.Utils {
    public static class TryUtils {
        public static void DoCatched(Action action) {
            try {
                action();
            } catch {
            }
        }
    }
}
