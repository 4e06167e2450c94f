// Stand-in for the PrimeCloud server (not the real one): starts CloudServer from the command line.
//   CloudStub --port 8080 [--releases <dir>]
//             --account <email>:<password>:<name>[:totp=<base32>][:quota=<bytes>][:plan=<name>][:until=<yyyy-MM-dd>] [--account …]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace CloudStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 8080;
            string releases = null;
            var specs = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (value == null) return Usage("Wert fehlt für " + args[i]);
                switch (args[i])
                {
                    case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--releases": releases = value; break;
                    case "--account": specs.Add(value); break;
                    default: return Usage("Unbekannte Option " + args[i]);
                }
                i++;
            }

            using (var server = new CloudServer(port) { ReleasesDir = releases })
            {
                var added = new List<Account>();
                foreach (string spec in specs)
                {
                    string[] p = spec.Split(':');
                    if (p.Length < 3) return Usage("Konto braucht <email>:<password>:<name>: " + spec);
                    string totp = null, plan = null;
                    long quota = 10L * 1024 * 1024 * 1024;
                    DateTime? until = null;
                    for (int j = 3; j < p.Length; j++)
                    {
                        int eq = p[j].IndexOf('=');
                        string key = eq < 0 ? p[j] : p[j].Substring(0, eq), val = eq < 0 ? "" : p[j].Substring(eq + 1);
                        switch (key)
                        {
                            case "totp": totp = val; break;
                            case "quota": quota = long.Parse(val, CultureInfo.InvariantCulture); break;
                            case "plan": plan = val; break;
                            case "until":
                                until = DateTime.ParseExact(val, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                                break;
                            default: return Usage("Unbekannte Konto-Angabe " + p[j]);
                        }
                    }
                    added.Add(server.AddAccount(p[0], p[1], p[2], totp, quota, plan, until));
                }

                server.Start();
                Console.WriteLine("CloudStub (Stand-in für den PrimeCloud-Server) läuft auf " + server.Url);
                foreach (Account acc in added)
                    if (acc.RecoveryCodes.Count > 0)
                        Console.WriteLine("Notfall-Codes für " + acc.Email + ": " + string.Join(" ", acc.RecoveryCodes));
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }

        static int Usage(string problem)
        {
            Console.Error.WriteLine(problem);
            Console.Error.WriteLine("Aufruf: CloudStub --port 8080 [--releases <dir>] --account <email>:<password>:<name>"
                + "[:totp=<base32>][:quota=<bytes>][:plan=<name>][:until=<yyyy-MM-dd>] [--account …]");
            return 2;
        }
    }
}
