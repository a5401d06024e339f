// Part of the Android stand-in: the phone as a program. It boots TAC Mobile on the stand-in
// device and reads typed commands from standard input, printing the screen after each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace StandIn.Phone
{
    public static class Program
    {
        private const string Usage = "commands: launch | open URL | tap X | hold X | type ID TEXT | menu X | back | home | allow | deny | " +
                                     "result ok|cancel | lock [PASSWORD] | wrongpin | token T | push [body=…] [title=…] KEY=VALUE… | " +
                                     "install PACKAGE VERSION [SCHEME] | restrict KEY=VALUE… | wait SECONDS | screen | quit";

        public static int Main(string[] args)
        {
            string data = "device";
            string app = Path.Combine(AppContext.BaseDirectory, "TacMobile.dll");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--data": data = args[i + 1]; break;
                    case "--app": app = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("usage: Device [--data FOLDER] [--app TacMobile.dll]");
                        return 2;
                }
            }

            var device = new Device(Assembly.LoadFrom(Path.GetFullPath(app)), data);
            device.Boot();
            Console.WriteLine("Phone ready (data: " + device.DataFolder + "). " + Usage);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                if (line == "quit")
                {
                    break;
                }

                Console.WriteLine("> " + line);
                try
                {
                    Execute(device, line);
                    Console.Write(device.Screen());
                }
                catch (Exception exception) when (exception is DeviceException || exception is FormatException)
                {
                    Console.WriteLine("! " + exception.Message);
                }
            }

            return 0;
        }

        private static void Execute(Device device, string line)
        {
            string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0])
            {
                case "launch": device.Launch(); break;
                case "open": device.Open(rest); break;
                case "tap": device.Tap(rest); break;
                case "hold": device.Hold(rest); break;
                case "type": device.Type(words[0], rest.Substring(words[0].Length).Trim()); break;
                case "menu": device.Menu(rest); break;
                case "back": device.Back(); break;
                case "home": device.Home(); break;
                case "allow": device.Allow(); break;
                case "deny": device.Deny(); break;
                case "result": device.Result(rest == "ok"); break;
                case "lock": device.Lock(rest); break;
                case "wrongpin": device.WrongPin(); break;
                case "token": device.Token(rest); break;
                case "push": device.Push(Pairs(rest)); break;
                case "install": device.Install(words[0], words[1], words.Length > 2 ? words[2] : null); break;
                case "restrict": device.Restrict(Pairs(rest)); break;
                case "wait": device.Wait(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); break;
                case "screen": break;
                default: throw new DeviceException(Usage);
            }
        }

        /// <summary>KEY=VALUE words; a value in double quotes may hold spaces.</summary>
        private static Dictionary<string, string> Pairs(string text)
        {
            var pairs = new Dictionary<string, string>();
            foreach (Match match in Regex.Matches(text, "([^\\s=]+)=(\"([^\"]*)\"|\\S*)"))
            {
                pairs[match.Groups[1].Value] = match.Groups[3].Success ? match.Groups[3].Value : match.Groups[2].Value;
            }

            return pairs;
        }
    }
}
