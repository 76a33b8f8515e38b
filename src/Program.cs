/*
 * Validates the command line, collects trailing name=value pairs into a property map, and hands
 * the six positional arguments and the map to SqlScriptRunner to run one phase.
 */
namespace Personal.CreateSqlServerDatabase
{
    using System;
    using System.Collections.Generic;

    internal static class Program
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("Usage: CreateSqlServerDatabase database userId password applicationName phase raise [name=value ...]");
                return 1;
            }
            var properties = new Dictionary<string, string>();
            for (var i = 6; i < args.Length; i++)
            {
                var pair = args[i].Split('=', 2);
                // The split is at the first '=' only, so "[Owner]=a=b" stores "a=b"; a repeated
                // name keeps its last value.
                properties[pair[0]] = pair[1];
            }
            var runner = new SqlScriptRunner(args[0], args[1], args[2], args[3]);
            runner.RunPhase(args[4], args[5], properties);
            return 0;
        }
    }
}
