// Stand-in for the instrument (see Instrument.cs): runs until stopped.
// dotnet run --project stubs/Instrument -- --port 20000 [--soca 3,4] [--tecan 2] [--rs485 5]
using System;
using System.Linq;
using System.Threading;

int port = 20000, rs485 = 0;
int[] soca = new int[0], tecan = new int[0];
for (int i = 0; i + 1 < args.Length; i += 2)
{
    int[] ids = args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
    switch (args[i])
    {
        case "--port": port = ids[0]; break;
        case "--soca": soca = ids; break;
        case "--tecan": tecan = ids; break;
        case "--rs485": rs485 = ids[0]; break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}
using var instrument = new Instrument.Instrument(port, soca, tecan, rs485);
Console.WriteLine("Instrument stand-in on 127.0.0.1:{0} (SOCA {1}; TECAN {2}; RS485 {3})", port,
                  string.Join(",", soca), string.Join(",", tecan), rs485 > 0 ? "COM" + rs485 : "none");
Thread.Sleep(Timeout.Infinite);
return 0;
