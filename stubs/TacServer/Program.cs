// Part of the TAC site stand-in (stubs/TacServer): the program; reads options, starts the site and
// takes commands (link, push, resettoken, devices, quit) on standard input.
using System;
using System.Collections.Generic;

namespace StandIn.TacServer
{
    public static class Program
    {
        private const string Usage =
            "usage: TacServer [--address 127.0.0.5] [--owner NAME] [--policy key=value,...] [--check package,...]";

        private const string Commands =
            "commands: link COMMAND [bta] [urlSchema=X] | push | resettoken | devices | quit";

        public static int Main(string[] args)
        {
            string address = "127.0.0.5";
            string owner = "TAC Stand-in Site";
            Dictionary<string, string> policy = new Dictionary<string, string>();
            List<string> checks = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (value == null)
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                switch (args[i])
                {
                    case "--address":
                        address = value;
                        break;
                    case "--owner":
                        owner = value;
                        break;
                    case "--policy":
                        foreach (string pair in Split(value))
                        {
                            int equals = pair.IndexOf('=');
                            if (equals <= 0)
                            {
                                Console.Error.WriteLine(Usage);
                                return 2;
                            }
                            policy[pair.Substring(0, equals)] = pair.Substring(equals + 1);
                        }
                        break;
                    case "--check":
                        checks.AddRange(Split(value));
                        break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
                i++;
            }

            using (TacServer server = new TacServer(address, owner, policy, checks))
            {
                server.Start();
                Console.WriteLine("TAC site stand-in at " + server.SiteUrl + " (owner \"" + owner + "\", guid " + server.SiteGuid + ")");
                Console.WriteLine("site certificate thumbprint: " + server.SiteThumbprint);
                Console.WriteLine(Commands);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                    {
                        continue;
                    }
                    if (words[0] == "quit")
                    {
                        break;
                    }
                    try
                    {
                        Run(server, words);
                    }
                    catch (InvalidOperationException exc)
                    {
                        Console.WriteLine(exc.Message);
                    }
                }
                server.Stop();
            }
            return 0;
        }

        private static void Run(TacServer server, string[] words)
        {
            if (words[0] == "link" && words.Length >= 2)
            {
                bool bta = false;
                string urlSchema = null;
                for (int i = 2; i < words.Length; i++)
                {
                    if (words[i] == "bta")
                    {
                        bta = true;
                    }
                    else if (words[i].StartsWith("urlSchema=", StringComparison.Ordinal))
                    {
                        urlSchema = words[i].Substring("urlSchema=".Length);
                    }
                    else
                    {
                        Console.WriteLine(Commands);
                        return;
                    }
                }
                foreach (string link in server.Link(words[1], bta, urlSchema))
                {
                    Console.WriteLine(link);
                }
            }
            else if (words[0] == "push")
            {
                Console.WriteLine("push " + server.Push());
            }
            else if (words[0] == "resettoken")
            {
                Console.WriteLine(server.ResetToken());
            }
            else if (words[0] == "devices")
            {
                string[] devices = server.Devices();
                Console.WriteLine(devices.Length == 0 ? "no devices" : string.Join(Environment.NewLine, devices));
            }
            else
            {
                Console.WriteLine(Commands);
            }
        }

        private static string[] Split(string list)
        {
            return list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}
