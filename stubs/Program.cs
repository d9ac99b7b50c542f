// Stand-in start program, not part of the agent: runs the PIC server stand-in and one printer
// stand-in per IP=MODEL argument, controlled by commands on standard input.
using System;
using System.Collections.Generic;
using System.Threading;

namespace BriviBex.Stubs
{
    public static class Program
    {
        const string USAGE =
            "Usage: mono BriviBex.Stubs.exe [--files DIR] [--pics-port N] IP=MODEL ...\n" +
            "  MODEL: TM-T88V-i, TM-T88VI, TM-T88VI-iHub, UB-E03, UB-E04 (e.g. 127.0.0.11=TM-T88VI)\n" +
            "Commands: status IP HEX | off IP | on IP | reply /path {json} | printed IP | quit";

        public static int Main(string[] args)
        {
            string files = "files";
            int picsPort = 8143;
            Dictionary<string, PrinterStandIn> printers = new Dictionary<string, PrinterStandIn>();

            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--files")
                    {
                        files = args[++i];
                    }
                    else if (args[i] == "--pics-port")
                    {
                        picsPort = int.Parse(args[++i]);
                    }
                    else if (args[i].Contains("="))
                    {
                        string[] parts = args[i].Split(new char[] { '=' }, 2);
                        printers[parts[0]] = new PrinterStandIn(parts[0], parts[1]);
                    }
                    else
                    {
                        Console.WriteLine(USAGE);
                        return 1;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                Console.WriteLine(USAGE);
                return 1;
            }

            PicServerStandIn pics = new PicServerStandIn(picsPort, "mivolix", "mivolix", files);
            pics.Start();
            foreach (PrinterStandIn p in printers.Values)
            {
                p.Start();
            }
            Console.WriteLine(USAGE);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                if (words[0] == "quit")
                {
                    foreach (PrinterStandIn p in printers.Values)
                    {
                        p.Stop();
                    }
                    pics.Stop();
                    return 0;
                }
                if (words[0] == "reply" && words.Length == 3)
                {
                    pics.QueueReply(words[1], words[2]);
                    Console.WriteLine("queued reply for " + words[1]);
                    continue;
                }

                PrinterStandIn printer = null;
                if (words.Length < 2 || !printers.TryGetValue(words[1], out printer))
                {
                    Console.WriteLine("Unknown command or printer: " + line);
                    continue;
                }
                if (words[0] == "status" && words.Length == 3)
                {
                    try
                    {
                        printer.Asb = Convert.ToUInt32(words[2], 16);
                        Console.WriteLine(printer.IP + ": ASB 0x" + printer.Asb.ToString("X8"));
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Bad ASB hex: " + words[2]);
                    }
                }
                else if (words[0] == "off")
                {
                    printer.Answering = false;
                    Console.WriteLine(printer.IP + ": not answering");
                }
                else if (words[0] == "on")
                {
                    printer.Answering = true;
                    Console.WriteLine(printer.IP + ": answering");
                }
                else if (words[0] == "printed")
                {
                    lock (printer)
                    {
                        Console.WriteLine(printer.IP + " printed:\n" + printer.Printed.ToString());
                    }
                }
                else
                {
                    Console.WriteLine("Unknown command: " + line);
                }
            }

            // Standard input closed: keep serving.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
