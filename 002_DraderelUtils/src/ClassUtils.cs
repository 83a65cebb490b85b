/*
 * Clones an object graph by serializing it into memory with BinaryFormatter and reading it back as
 * a new graph.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Collections.Concurrent;

namespace Draderel.Utils {
    public static class ClassUtils {
        /// <summary>
        /// The DeepCopy
        /// </summary>
        /// <typeparam name="T">The Type</typeparam>
        /// <param name="other">The other<see cref="T"/></param>
        /// <returns>The <see cref="T"/></returns>
        public static T DeepCopy<T>(T other) {
            using (MemoryStream ms = new MemoryStream()) {
                BinaryFormatter formatter = new BinaryFormatter();
                // Every type reachable from other must be marked serializable or Serialize throws;
                // rewinding to position 0 lets Deserialize read the copy.
                formatter.Serialize(ms, other);
                ms.Position = 0;
                return (T)formatter.Deserialize(ms);
            }
        }
    }
}
