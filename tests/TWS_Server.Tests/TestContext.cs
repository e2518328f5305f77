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
            string root = Path.Combine(Path.GetTempPath(), "tws-test-" + Guid.NewGuid().ToString("N"));
            CContext.Init(Path.Combine(root, "data"), Path.Combine(root, "config"), ports ?? new Dictionary<string, int>());
            return root;
        }
    }
}
