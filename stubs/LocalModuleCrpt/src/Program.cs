// A stand-in for the local module ЧЗ, for running here: starts StubServer on 127.0.0.1.
// Usage: mono bin/LocalModuleCrptStub.exe [port]   (the port otherwise comes from local_module_crpt_stub.json)
using System;
using System.IO;
using System.Threading;

namespace LocalModuleCrptStub
{
    static class Program
    {
        static void Main(string[] args)
        {
            var settings = StubSettings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local_module_crpt_stub.json"));
            if (args.Length > 0)
                settings.Port = int.Parse(args[0]);

            var server = new StubServer(settings) { Log = Console.Out };
            server.Start();
            Console.WriteLine($"Local module ЧЗ stand-in on {server.Url} (codes: {settings.CodesFile})");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
