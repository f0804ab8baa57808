/*
 * A bounded queue feeds one background thread that prints each line, so Line never waits and Flush
 * ends intake, then waits for output.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Threading;

#endregion

namespace ObdeVel.Bridge {
    internal static class Log {
        #region Fields

        /// <summary>
        /// Holds at most 500 lines; beyond that TryAdd fails and the line is dropped.
        /// </summary>
        private static readonly BlockingCollection<string> Lines = new BlockingCollection<string>(500);
        private static readonly Thread Writer = Start();

        #endregion

        private static Thread Start() {
            Thread thread = new Thread(delegate () {
                // Ends only once adding is complete and the queue is empty.
                foreach (string line in Lines.GetConsumingEnumerable())
                    Console.WriteLine(line);
            });
            thread.IsBackground = true;
            thread.Start();

            return thread;
        }

        public static void Line(string text) {
            Lines.TryAdd(text);
        }

        public static void Flush() {
            Lines.CompleteAdding();
            // Waits at most 2000 ms for the remaining lines to print.
            Writer.Join(2000);
        }
    }
}
