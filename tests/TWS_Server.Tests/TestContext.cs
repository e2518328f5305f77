using System;
using System.Collections.Generic;
using System.IO;
using TWS_Context;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TWS_Server.Tests
{
    /// <summary>Points CContext at a fresh data and config folder for one test.</summary>
    public static class TestContext
    {
        public static string Fresh(IDictionary<string, int> ports = null)
        {
            // A unique folder per call, so no two tests share files.
            string root = Path.Combine(Path.GetTempPath(), "tws-test-" + Guid.NewGuid().ToString("N"));
            CContext.Init(Path.Combine(root, "data"), Path.Combine(root, "config"), ports ?? new Dictionary<string, int>());
            return root;
        }

        /// <summary>The log file's text, read as the logger lets it: a reader that allowed no writer would make it drop its lines.</summary>
        public static string ReadLog(string path)
        {
            // FileShare.ReadWrite lets the logger keep its write handle while this reads.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>The console's lines while a test runs; read while the program's threads write.</summary>
        public sealed class ConsoleCapture : IDisposable
        {
            private readonly StringWriter m_text = new StringWriter();
            private readonly TextWriter m_synchronized;
            /// <summary>
            /// The console writer in use at construction is the one Dispose restores.
            /// </summary>
            private readonly TextWriter m_previous = Console.Out;

            public ConsoleCapture()
            {
                // Program threads write through this synchronized wrapper, and ToString locks the
                // same object.
                m_synchronized = TextWriter.Synchronized(m_text);
                Console.SetOut(m_synchronized);
            }

            public override string ToString()
            {
                lock (m_synchronized) return m_text.ToString();
            }

            public void Dispose() => Console.SetOut(m_previous);
        }
    }
}
