// The library's example: it plays the hosts' part on the stand-ins' bench (a remote host with one scanner,
// and one scanner on this host), then calls NGCommRSM as a program that manages scanners would.
using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using NGCommRSM;
using Stubs;

IPAddress remoteHost = IPAddress.Parse("192.0.2.1");
// The remote scanner is attached before registration so that the discovery below finds it already
// present.
Bench.Attach(Bench.AddHost(remoteHost), new SimScanner("DS3678-SR20001WR", "21042010500123", "PAAFNS00-001-R00"));
// The local scanner is only built here; attaching it at the later step is what makes the manager
// report it through ScannerFound.
SimScanner localScanner = new SimScanner("DS8178-SR0F007ZZWW", "21042010500456", "CAACJS00-004-R01");

RsmCommunicationManager manager = RsmCommunicationManager.Instance();
TimeSpan timeout = TimeSpan.FromSeconds(30);

ManualResetEventSlim registered = new ManualResetEventSlim();
// Handlers are subscribed before the async call starts, so no progress or completion event can be
// raised before they exist.
manager.RegisterHostsProgressChanged += (sender, e) =>
    Console.WriteLine("Registered host {0}: {1}", e.Host, e.Error == null ? "ok" : e.Error.Message);
manager.RegisterHostsCompleted += (sender, e) => registered.Set();
manager.RegisterHostsAsync(remoteHost, "register");
// Waits until the completed handler sets the event or 30 seconds pass, whichever comes first.
registered.Wait(timeout);

IScanner remoteScanner = null;
ManualResetEventSlim discovered = new ManualResetEventSlim();
manager.DiscoverScannersProgressChanged += (sender, e) =>
{
    foreach (IScanner scanner in e.Scanners)
    {
        Console.WriteLine("Discovered on {0}: {1} {2}, firmware {3}, configuration {4}",
            e.Host, scanner.Model, scanner.SerialNumber, scanner.Firmware, scanner.ConfigName);
        // Keeps the last scanner reported across all hosts; with the single remote scanner on the
        // bench, that is the one queried below.
        remoteScanner = scanner;
    }
};
manager.DiscoverScannersCompleted += (sender, e) => discovered.Set();
manager.DiscoverScannersAsync("discover");
discovered.Wait(timeout);

ScannerQuery query = new ScannerQuery(remoteScanner);
query.SetQuery("<attrib_list>533,534,20004</attrib_list>");
// GetAttributes answers synchronously, unlike registration and discovery, which report through
// events.
IScannerResponse attributes = manager.GetAttributes(query);
Console.WriteLine("Attributes of {0}: {1}\n{2}", remoteScanner.SerialNumber, attributes.Status, attributes.Response);

IScanner found = null;
ManualResetEventSlim foundLocally = new ManualResetEventSlim();
manager.ScannerFound += (sender, e) =>
{
    found = e.Scanners[0];
    Console.WriteLine("Found on this host: {0} {1}, id {2}", found.Model, found.SerialNumber, found.Id);
    foundLocally.Set();
};
Bench.Attach(Bench.LocalHost, localScanner);
foundLocally.Wait(timeout);

ManualResetEventSlim scanned = new ManualResetEventSlim();
manager.BarcodeDataEvent += (sender, e) =>
{
    Console.WriteLine("Barcode from {0}: type {1}, data {2}", e.Scanner.SerialNumber, e.BarcodeType, e.BarcodeData);
    scanned.Set();
};
// Scanning raises BarcodeDataEvent, whose handler releases the wait below.
Bench.Scan(localScanner, 3, "012345678905");
scanned.Wait(timeout);
