using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace TWS_Server.Tests
{
    /// <summary>CGenericConnection.save reads the entry assembly's name, as the program (an exe) has one; the test host's AppDomain
    /// has none, so an empty program is run once in it, which makes it the domain's entry assembly.</summary>
    internal static class TestEntryAssembly
    {
        public static void Ensure()
        {
            // Once the empty program has run, the domain has an entry assembly, so later calls
            // return here at once.
            if (Assembly.GetEntryAssembly() != null) return;
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tws-entry-" + Guid.NewGuid().ToString("N"))).FullName;
            // ExecuteAssembly needs a file on disk, so the assembly is built for saving into a new
            // temp folder that no other run shares.
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("TWS_TestEntry"), AssemblyBuilderAccess.Save, dir);
            var type = assembly.DefineDynamicModule("TWS_TestEntry", "TWS_TestEntry.exe").DefineType("Entry", TypeAttributes.Public);
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
            // Main only returns; running it is all that is needed.
            main.GetILGenerator().Emit(OpCodes.Ret);
            type.CreateType();
            // The entry point must be set before Save so the written exe has one.
            assembly.SetEntryPoint(main);
            assembly.Save("TWS_TestEntry.exe");
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(dir, "TWS_TestEntry.exe"));
        }
    }
}
