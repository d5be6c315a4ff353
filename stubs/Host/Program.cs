// Headless stand-in for the phone platform (Forms.Init and the Android renderers): the console. Brain.Host [--data FOLDER], commands on stdin.
using System;
using System.Threading;

namespace Brain.Host
{
    static class Program
    {
        static int Main(string[] args)
        {
            var phone = new Phone { EchoInput = Console.IsInputRedirected };
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) phone.Lines.Add(line);
                phone.Lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            Console.Write(phone.Start(args.Length > 1 && args[0] == "--data" ? args[1] : null));
            foreach (string line in phone.Lines.GetConsumingEnumerable())
            {
                if (phone.EchoInput) Console.WriteLine("> " + line);
                Console.Write(phone.Run(line));
                if (line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
            }
            return phone.Exceptions.Count == 0 ? 0 : 1;
        }
    }
}
