// Example: drives an axis and a pipetting channel through the CAN-Ethernet gateway.
// dotnet run --project examples/JALNELIO.API.Example -- ADDRESS PORT
using System;
using System.Collections.Generic;
using JALNELIO.API;
using static JALNELIO.API.Utility;

// Connects over TCP to the gateway at the address and port given as arguments, registers node 5 as
// a motor axis and node 6 as an ADP channel, then homes and moves the axis and initialises,
// aspirates and dispenses with the channel. It exits with 2 when an argument is missing, 1 when
// the connection fails and 0 otherwise.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: JALNELIO.API.Example ADDRESS PORT");
    return 2;
}
const int axis = 5, channel = 6;
var device = new SCDevice { ConnectType = e_ConnectType.CONN_TCP };
if (!device.Connect(args[0], int.Parse(args[1])))
{
    Console.Error.WriteLine("no gateway at {0}:{1}", args[0], args[1]);
    return 1;
}
device.RegisteNodeID(ProtocolTypeEnum.Device, new List<int> { axis, channel });
device.RegisteDeviceType(axis, DeviceTypeEnum.Motor);
device.RegisteDeviceType(channel, DeviceTypeEnum.ADP);

// Each step joins the command's result to its wait's result, so "ok" is printed only when both are
// empty and otherwise the joined error texts are shown.
void Show(string step, string result) => Console.WriteLine("{0}: {1}", step, result == "" ? "ok" : result);

Show("InitX", device.InitX(axis) + device.WaitActionDone(axis));
Show("MoveX 120 mm", device.MoveX(axis, 120f) + device.WaitActionDone(axis));
Console.WriteLine("GetXPos: {0:0.00} mm", device.GetXPos(axis));
Show("InitSOPA", device.InitSOPA(channel) + device.WaitActionDone(channel));
Show("Aspirate 100 uL", device.Aspirate(channel, 100f) + device.WaitActionDone(channel));
Show("Dispense 100 uL", device.Dispense(channel, 100f) + device.WaitActionDone(channel));
device.Disconnect();
return 0;
