// The library's example: dotnet run --project example -- ti2000 PORT | pcprox | phidget
using System;
using IOT.RFID.Serial;
using IOT.RFID.USB;

ITagScanner scanner;
// An empty argument list falls to the default branch, which prints the usage and exits with code
// 2.
switch (args.Length > 0 ? args[0] : "") {
    case "ti2000":
        // Only the serial reader is opened here; the test files expect the two USB scanners to be
        // open once they are constructed.
        scanner = new TI2000 { PortName = args[1] };
        scanner.Open();
        break;
    case "pcprox":
        scanner = new PcProx(true);
        break;
    case "phidget":
        scanner = new Phidget();
        break;
    default:
        Console.Error.WriteLine("usage: example ti2000 PORT | pcprox | phidget");
        return 2;
}

// Each read prints the tag number and the ID bytes as hex. The program then waits for Enter before
// it disposes the scanner.
scanner.DataReceived += (sender, e) =>
    Console.WriteLine(scanner.TagNumber + " " + Convert.ToHexString(scanner.LastID));
Console.WriteLine("running: " + scanner.IsRunning());
Console.ReadLine();
scanner.Dispose();
return 0;
