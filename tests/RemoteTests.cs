/*
 * Runs the manager's remote jobs against hosts and scanners put on the Bench: host registration,
 * scanner discovery, found and lost events, reading, setting and storing attributes, firmware
 * download, abort and activation, reboots, beeper and LED codes, auto switching and the driver
 * version. Most tests first call Discover, which attaches SimScanner objects to a SimHost,
 * registers the host and discovers its scanners, then act on the returned IScanner objects.
 * Results are checked both in the manager's responses and events and in the SimScanner's own
 * recorded state. Every test uses its own host address. Asynchronous events are read through
 * Events collectors filtered by UserState and unsubscribed at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using Stubs;
using static NGCommRSM.Tests.ScannerAttributeValues;
using Xunit;

namespace NGCommRSM.Tests
{
    /// <summary>
    /// Jobs on scanners of remote hosts (192.0.2.x), through the WMI stand-in over the bench's hosts
    /// </summary>
    public class RemoteTests
    {
        /// <summary>
        /// Model and firmware given to most SimScanner objects and expected back from discovery,
        /// from attribute 533 and from RefreshScanner.
        /// </summary>
        private const string Model = "DS8178-SR0F007ZZWW";
        private const string Firmware = "PAABLS00-005-R01";
        private readonly RsmCommunicationManager manager = RsmCommunicationManager.Instance();

        /// <summary>Adds the host with the scanners to the bench, registers it and returns its scanners as discovered</summary>
        private IScanner[] Discover(string address, params SimScanner[] sims)
        {
            IPAddress ip = IPAddress.Parse(address);
            SimHost host = Bench.AddHost(ip);
            // The scanners are attached before registration, so they are already on the host when
            // discovery runs below.
            foreach (SimScanner sim in sims)
            {
                Bench.Attach(host, sim);
            }
            // Two state objects keep the registration events apart from the discovery events,
            // since each Events filter accepts only its own state.
            object[] states = { new object(), new object() };
            Events<AsyncCompletedEventArgs> registered = new Events<AsyncCompletedEventArgs>(e => e.UserState == states[0]);
            Events<DiscoverScannersProgressChangedEventArgs> discovered = new Events<DiscoverScannersProgressChangedEventArgs>(e => e.UserState == states[1]);
            manager.RegisterHostsCompleted += registered.Handler;
            manager.DiscoverScannersProgressChanged += discovered.Handler;
            // Registration has to complete without error before discovery starts, because
            // discovery of an unregistered host reports HOST_NOT_REGISTERED instead of scanners.
            manager.RegisterHostsAsync(ip, states[0]);
            Assert.Null(registered.Next().Error);
            manager.DiscoverScannersAsync(ip, states[1]);
            // Only the first discovery progress event for the host is read, and its Scanners are
            // taken as all scanners on that host.
            IScanner[] scanners = discovered.Next().Scanners;
            manager.RegisterHostsCompleted -= registered.Handler;
            manager.DiscoverScannersProgressChanged -= discovered.Handler;
            // Scanners are returned in the order of sims, matched by serial number. Single throws,
            // and so fails the test, if a serial is missing or found twice. With no sims an empty
            // array comes back and the call serves only to register the host.
            return sims.Select(sim => scanners.Single(s => s.SerialNumber == sim.Serial)).ToArray();
        }

        [Fact]
        public void HostsAreRegisteredByAddressRangeAndNetwork()
        {
            // The five hosts are registered in three ways: one address, the range from .21 to .22,
            // and the /30 network at .24. The first five progress events must be these hosts in
            // this order, so the network's first and last addresses must not produce progress.
            SimHost[] hosts = new[] { "192.0.2.20", "192.0.2.21", "192.0.2.22", "192.0.2.25", "192.0.2.26" }
                .Select(a => Bench.AddHost(IPAddress.Parse(a))).ToArray();
            object state = new object();
            Events<RegisterHostsProgressChangedEventArgs> progress = new Events<RegisterHostsProgressChangedEventArgs>(e => e.UserState == state);
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            manager.RegisterHostsProgressChanged += progress.Handler;
            manager.RegisterHostsCompleted += completed.Handler;

            manager.RegisterHostsAsync(hosts[0].Address, state);
            Assert.Null(completed.Next().Error);
            manager.RegisterHostsAsync(hosts[1].Address, hosts[2].Address, state);
            Assert.Null(completed.Next().Error);
            manager.RegisterHostsAsync("192.0.2.24/30", state);
            Assert.Null(completed.Next().Error);

            foreach (SimHost host in hosts)
            {
                RegisterHostsProgressChangedEventArgs e = progress.Next();
                Assert.Equal(host.Address.ToString(), e.Host);
                Assert.Null(e.Error);
                // Each host is expected to have auto switching enabled once it is registered.
                Assert.True(host.HostAutoSwitchingEnabled);
            }
            manager.RegisterHostsProgressChanged -= progress.Handler;
            manager.RegisterHostsCompleted -= completed.Handler;
        }

        [Fact]
        public void AnUnregisteredHostIsNoLongerDiscovered()
        {
            Discover("192.0.2.28", new SimScanner(Model, "R0281", Firmware));
            object state = new object();
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            Events<DiscoverScannersProgressChangedEventArgs> discovered = new Events<DiscoverScannersProgressChangedEventArgs>(e => e.UserState == state);
            manager.UnregisterHostsCompleted += completed.Handler;
            manager.DiscoverScannersProgressChanged += discovered.Handler;

            // UnregisterHostsAsync takes only the state and names no host, yet .28 is then
            // expected to fail discovery with HOST_NOT_REGISTERED and an empty, non-null Scanners
            // list.
            manager.UnregisterHostsAsync(state);
            Assert.Null(completed.Next().Error);
            manager.DiscoverScannersAsync(IPAddress.Parse("192.0.2.28"), state);

            DiscoverScannersProgressChangedEventArgs e = discovered.Next();
            Assert.Equal(RsmCommunicationManager.HOST_NOT_REGISTERED, e.Error.Message);
            Assert.Empty(e.Scanners);
            manager.UnregisterHostsCompleted -= completed.Handler;
            manager.DiscoverScannersProgressChanged -= discovered.Handler;
        }

        [Fact]
        public void ScannersAreDiscoveredOnAllHostsOnOneAndOnARange()
        {
            SimScanner[] sims = { new SimScanner(Model, "R0301", Firmware), new SimScanner("LS2208-SR20007R", "R0311", "NBRPUAAM") };
            Discover("192.0.2.30", sims[0]);
            Discover("192.0.2.31", sims[1]);
            IPAddress[] ips = { IPAddress.Parse("192.0.2.30"), IPAddress.Parse("192.0.2.31") };
            object[] states = { new object(), new object(), new object() };
            // The progress filter also checks the host address, because discovery over all hosts
            // may report hosts registered by other tests; only .30 and .31 are kept.
            Events<DiscoverScannersProgressChangedEventArgs> progress = new Events<DiscoverScannersProgressChangedEventArgs>(
                e => states.Contains(e.UserState) && ips.Contains(IPAddress.Parse(e.Host)));
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => states.Contains(e.UserState));
            manager.DiscoverScannersProgressChanged += progress.Handler;
            manager.DiscoverScannersCompleted += completed.Handler;
            // Found waits for the completed event first and only then drains progress with a zero
            // timeout, so every progress event of a job must be queued by the time completion is
            // raised. Each scanner becomes one line of host, model, serial, firmware and
            // configuration name.
            List<string> Found()
            {
                Assert.Null(completed.Next().Error);
                List<string> found = new List<string>();
                while (progress.Any(TimeSpan.Zero, out DiscoverScannersProgressChangedEventArgs e))
                {
                    found.AddRange(e.Scanners.Select(s => string.Join(" ", e.Host, s.Model, s.SerialNumber, s.Firmware, s.ConfigName)));
                }
                return found;
            }
            // The expected lines are in host address order, and a scanner whose configuration was
            // never changed reports Default.
            string[] expected = { "192.0.2.30 DS8178-SR0F007ZZWW R0301 PAABLS00-005-R01 Default", "192.0.2.31 LS2208-SR20007R R0311 NBRPUAAM Default" };

            manager.DiscoverScannersAsync(states[0]);
            Assert.Equal(expected, Found());
            // One address gives only the scanner on .31, while the range from .30 to .31 gives
            // both again in address order.
            manager.DiscoverScannersAsync(ips[1], states[1]);
            Assert.Equal(expected.Skip(1), Found());
            manager.DiscoverScannersAsync(ips[0], ips[1], states[2]);
            Assert.Equal(expected, Found());
            manager.DiscoverScannersProgressChanged -= progress.Handler;
            manager.DiscoverScannersCompleted -= completed.Handler;
        }

        [Fact]
        public void AScannerAttachedToARegisteredHostIsFoundAndDetachedIsLost()
        {
            // Registers .33 with no scanners, so the scanner attached below can only appear
            // through ScannerFound.
            Discover("192.0.2.33");
            SimScanner sim = new SimScanner(Model, "R0331", Firmware);
            // Both filters compare the first scanner's serial, so found and lost events of other
            // scanners are ignored.
            Events<DiscoveryArgs> found = new Events<DiscoveryArgs>(e => e.Scanners[0].SerialNumber == sim.Serial);
            Events<DiscoveryArgs> lost = new Events<DiscoveryArgs>(e => e.Scanners[0].SerialNumber == sim.Serial);
            manager.ScannerFound += found.Handler;
            manager.ScannerLost += lost.Handler;

            // AddHost is called again with the registered address to get that host, so the scanner
            // is attached to a host already registered.
            Bench.Attach(Bench.AddHost(IPAddress.Parse("192.0.2.33")), sim);
            IScanner scanner = found.Next().Scanners.Single();
            Bench.Detach(sim);
            DiscoveryArgs removal = lost.Next();

            Assert.Equal(new[] { "192.0.2.33", Model, Firmware, "Default" },
                new[] { scanner.HostIpAddress.ToString(), scanner.Model, scanner.Firmware, scanner.ConfigName });
            Assert.Equal(DiscoveryStatusValues.DeviceLost, removal.Status);
            // The lost event names the same scanner by Key; only its status and Key are compared.
            Assert.Equal(scanner.Key, removal.Scanners.Single().Key);
            manager.ScannerFound -= found.Handler;
            manager.ScannerLost -= lost.Handler;
        }

        [Fact]
        public void ACradleDetachedIsLostAfterItsCordlessScanner()
        {
            SimHost host = Bench.AddHost(IPAddress.Parse("192.0.2.52"));
            SimScanner cradle = new SimScanner("STB4278-C0007WR", "R0521", "PAACBS00", "SNAPI", "cordless base");
            Bench.Attach(host, cradle);
            // The cradle is passed to Attach as the cordless scanner's third argument. Detaching
            // only the cradle below is then expected to raise ScannerLost for both, the cordless
            // R0522 first and the cradle R0521 second.
            Bench.Attach(host, new SimScanner("LS4278-M000WR", "R0522", "PAACBS00", "SNAPI", "cordless scanner"), cradle);
            Discover("192.0.2.52");
            // The filter matches on the host address, since the two lost events carry different
            // serial numbers.
            Events<DiscoveryArgs> lost = new Events<DiscoveryArgs>(e => e.Scanners[0].HostIpAddress.Equals(host.Address));
            manager.ScannerLost += lost.Handler;

            Bench.Detach(cradle);

            Assert.Equal(new[] { "R0522", "R0521" }, new[] { lost.Next(), lost.Next() }.Select(e => e.Scanners.Single().SerialNumber));
            manager.ScannerLost -= lost.Handler;
        }

        [Fact]
        public void AttributesAreRead()
        {
            IScanner scanner = Discover("192.0.2.35", new SimScanner(Model, "R0351", Firmware))[0];
            ScannerQuery query = new ScannerQuery(scanner);
            // The query asks for attributes 1 and 533. The response lists them in that order, 1 as
            // flag True and 533 as a string holding the model; Attribute, imported statically from
            // ScannerAttributeValues, builds each expected entry.
            query.SetQuery("<attrib_list>1,533</attrib_list>");

            IScannerResponse response = manager.GetAttributes(query);

            Assert.Equal(ResponseStatusValues.Success, response.Status);
            Assert.Equal("<attrib_list>" + Attribute(1, "F", "True") + Attribute(533, "S", Model) + "</attrib_list>", response.Response);
        }

        [Fact]
        public void ConfigurationsAreReadThroughTheAttributeIdentities()
        {
            SimScanner sim = new SimScanner(Model, "R0361", Firmware);
            IScanner scanner = Discover("192.0.2.36", sim)[0];
            // Same host as the discovered scanner, but no scanner with serial R0369 is attached
            // there, so it is expected to give SCANNER_NOT_FOUND.
            IScanner stranger = new Scanner(IPAddress.Parse("192.0.2.36"), "R0369", Model);
            // the same Key, with a serial number that its WMI object does not match
            IScanner padded = new Scanner(scanner.HostIpAddress, "R0361 ", Model);
            object state = new object();
            Events<RsmProgressChangedEventArgs> progress = new Events<RsmProgressChangedEventArgs>(e => e.UserState == state);
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            manager.GetConfigurationsProgressChanged += progress.Handler;
            manager.GetConfigurationsCompleted += completed.Handler;

            // Progress is expected in the order of the array. padded fails with
            // ATTRIBUTE_IDENTITIES_MISSING, scanner returns its whole configuration and stranger
            // is not found. The job still completes without an error after the two failures.
            manager.GetConfigurationsAsync(new[] { padded, scanner, stranger }, state);

            Assert.Equal(RsmCommunicationManager.ATTRIBUTE_IDENTITIES_MISSING, progress.Next().Error.Message);
            RsmProgressChangedEventArgs configuration = progress.Next();
            Assert.Equal(ResponseStatusValues.Success, configuration.Response.Status);
            // The whole configuration is every entry of sim.Attributes, in the dictionary's own
            // order, each rendered with Attribute.
            Assert.Equal("<attrib_list>" + string.Concat(sim.Attributes.Select(a => Attribute(a.Key, a.Value.Datatype, a.Value.Value)))
                + "</attrib_list>", configuration.Response.Response);
            Assert.Equal(RsmCommunicationManager.SCANNER_NOT_FOUND, progress.Next().Error.Message);
            Assert.Null(completed.Next().Error);
            manager.GetConfigurationsProgressChanged -= progress.Handler;
            manager.GetConfigurationsCompleted -= completed.Handler;
        }

        [Fact]
        public void AttributesAreSetAndStored()
        {
            SimScanner sim = new SimScanner(Model, "R0371", Firmware);
            IScanner scanner = Discover("192.0.2.37", sim)[0];

            // With false only the current value changes, so attribute 1 reads False but keeps its
            // stored True. With true the value is also stored, so 140 holds 5 both current and
            // stored.
            IScannerResponse set = manager.SetAttributes(new ScannerAttributeValues(scanner, Attribute(1, "F", "False")), false);
            IScannerResponse stored = manager.SetAttributes(new ScannerAttributeValues(scanner, Attribute(140, "B", "5")), true);

            Assert.Equal(new[] { ResponseStatusValues.Success, ResponseStatusValues.Success }, new[] { set.Status, stored.Status });
            Assert.Equal(new[] { "False", "True", "5", "5" },
                new[] { sim.Attributes[1].Value, sim.Attributes[1].Stored, sim.Attributes[140].Value, sim.Attributes[140].Stored });
        }

        [Fact]
        public void AttributesAreSetAsynchronouslyInGroups()
        {
            SimScanner sim = new SimScanner(Model, "R0381", Firmware);
            IScanner scanner = Discover("192.0.2.38", sim)[0];
            object state = new object();
            Events<RsmProgressChangedEventArgs> progress = new Events<RsmProgressChangedEventArgs>(e => e.UserState == state);
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            manager.SetAttributesProgressChanged += progress.Handler;
            manager.SetAttributesCompleted += completed.Handler;
            // Three attributes in groups of two make two groups, so progress is expected at 50
            // percent after the first group and 100 after the second. SetAttributesAsync only sets
            // values, so 140 keeps a stored value of 0.
            ScannerAttributeValues values = new ScannerAttributeValues(scanner, Attribute(1, "F", "False") + Attribute(2, "F", "False") + Attribute(140, "B", "4"));
            values.GroupSize = 2;

            manager.SetAttributesAsync(values, state);

            Assert.Equal(new[] { 50, 100 }, new[] { progress.Next().ProgressPercentage, progress.Next().ProgressPercentage });
            Assert.Null(completed.Next().Error);
            Assert.Equal(new[] { "False", "False", "4", "0" },
                new[] { sim.Attributes[1].Value, sim.Attributes[2].Value, sim.Attributes[140].Value, sim.Attributes[140].Stored });
            manager.SetAttributesProgressChanged -= progress.Handler;
            manager.SetAttributesCompleted -= completed.Handler;
        }

        [Fact]
        public void AttributesAreStoredAsynchronouslyWithoutTheExcludedOnes()
        {
            SimScanner sim = new SimScanner(Model, "R0391", Firmware);
            IScanner scanner = Discover("192.0.2.39", sim)[0];
            object state = new object();
            Events<RsmProgressChangedEventArgs> progress = new Events<RsmProgressChangedEventArgs>(e => e.UserState == state);
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            manager.StoreAttributesProgressChanged += progress.Handler;
            manager.StoreAttributesCompleted += completed.Handler;
            // Three attributes in groups of one, with 3 excluded, leave two groups, so progress
            // goes to 50 then 100 percent. Attribute 3 keeps its value False, since the True given
            // here is never applied, while 1 and 145 are stored.
            ScannerAttributeValues values = new ScannerAttributeValues(scanner, Attribute(1, "F", "False") + Attribute(3, "F", "True") + Attribute(145, "B", "1"));
            values.GroupSize = 1;
            values.ExclusionList.Add(3);

            manager.StoreAttributesAsync(values, state);

            Assert.Equal(new[] { 50, 100 }, new[] { progress.Next().ProgressPercentage, progress.Next().ProgressPercentage });
            Assert.Null(completed.Next().Error);
            Assert.Equal(new[] { "False", "False", "1" }, new[] { sim.Attributes[1].Stored, sim.Attributes[3].Value, sim.Attributes[145].Stored });
            manager.StoreAttributesProgressChanged -= progress.Handler;
            manager.StoreAttributesCompleted -= completed.Handler;
        }

        [Fact]
        public void ARefusedAttributeFailsAndStopsTheGroupsAfterIt()
        {
            SimScanner sim = new SimScanner(Model, "R0531", Firmware);
            IScanner scanner = Discover("192.0.2.53", sim)[0];
            object state = new object();
            Events<RsmProgressChangedEventArgs> progress = new Events<RsmProgressChangedEventArgs>(e => e.UserState == state);
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            manager.StoreAttributesProgressChanged += progress.Handler;
            manager.StoreAttributesCompleted += completed.Handler;
            ScannerAttributeValues values = new ScannerAttributeValues(scanner, Attribute(1, "F", "False") + Attribute(533, "S", "X") + Attribute(2, "F", "False"));
            values.GroupSize = 1;

            // Setting attribute 533, which holds the model, is refused on its own with
            // InvalidParameter before the asynchronous job starts.
            IScannerResponse refused = manager.SetAttributes(new ScannerAttributeValues(scanner, Attribute(533, "S", "X")), false);
            manager.StoreAttributesAsync(values, state);

            Assert.Equal(ResponseStatusValues.InvalidParameter, refused.Status);
            // Three single groups: the first stores attribute 1 and reports 33 percent (1 of 3
            // groups). The second, attribute 533, fails, and the job ends with InvalidParameter
            // under ERROR_STATUS_CODE. Attribute 2 is never reached and keeps its stored True, and
            // 533 still holds the model.
            Assert.Equal(33, progress.Next().ProgressPercentage);
            Assert.Equal(ResponseStatusValues.InvalidParameter, completed.Next().Error.Data[RsmCommunicationManager.ERROR_STATUS_CODE]);
            Assert.Equal(new[] { "False", "True", Model }, new[] { sim.Attributes[1].Stored, sim.Attributes[2].Stored, sim.Attributes[533].Value });
            manager.StoreAttributesProgressChanged -= progress.Handler;
            manager.StoreAttributesCompleted -= completed.Handler;
        }

        [Fact]
        public void WithoutARegisteredHostAScannerIsUnreachable()
        {
            // No host at .55 is on the bench or registered. Calls on the scanner report
            // ScannerUnreachable, while RefreshScanner and the calls naming the host report
            // HostRegistrationFailure. TheDriverVersionIsReadFromAHostNotYetRegistered differs in
            // that its host exists on the bench.
            IPAddress nowhere = IPAddress.Parse("192.0.2.55");
            IScanner scanner = new Scanner(nowhere, "R0551", Model);
            ScannerQuery query = new ScannerQuery(scanner);
            query.SetQuery("<attrib_list>1</attrib_list>");

            Assert.Equal(ResponseStatusValues.ScannerUnreachable, manager.GetAttributes(query).Status);
            Assert.Equal(ResponseStatusValues.ScannerUnreachable, manager.SetAttributes(new ScannerAttributeValues(scanner, Attribute(1, "F", "False")), true).Status);
            Assert.Equal(ResponseStatusValues.ScannerUnreachable, manager.ControlBeeperLED(scanner, 1).Status);
            Assert.Equal(ResponseStatusValues.HostRegistrationFailure, manager.RefreshScanner(ref scanner));
            Assert.Equal(ResponseStatusValues.HostRegistrationFailure, manager.SetHostAutoSwitching(true, nowhere));
            Assert.Equal(ResponseStatusValues.HostRegistrationFailure, manager.GetRSMDriverProviderVersion(nowhere, out _));
        }

        [Fact]
        public void FirmwareIsDownloaded()
        {
            SimScanner sim = new SimScanner(Model, "R0401", Firmware);
            IScanner scanner = Discover("192.0.2.40", sim)[0];

            // Run returns the completed event together with the progress percentages seen. These
            // must never decrease and must rise from first to last. The downloaded version then
            // shows as NewFirmware, while Firmware is unchanged until activation.
            AsyncCompletedEventArgs completed = FirmwareUpdates.Run(manager, scanner, FirmwareUpdates.File("PAABLS00-005-R02", 20), out List<int> percents);

            Assert.Null(completed.Error);
            Assert.Equal(percents.OrderBy(p => p), percents);
            Assert.True(percents.First() < percents.Last());
            Assert.Equal("PAABLS00-005-R02", sim.NewFirmware);
        }

        [Fact]
        public void FirmwareFromAMissingFileFails()
        {
            IScanner scanner = Discover("192.0.2.41", new SimScanner(Model, "R0411", Firmware))[0];

            // A path in the temp folder that is never created: the failure reaches the completed
            // event as METHOD_FAILURE, with FileNotFound under ERROR_STATUS_CODE.
            AsyncCompletedEventArgs completed = FirmwareUpdates.Run(manager, scanner, Path.Combine(Path.GetTempPath(), "missing-R0411.DAT"), out _);

            Assert.Equal(RsmCommunicationManager.METHOD_FAILURE, completed.Error.Message);
            Assert.Equal(ResponseStatusValues.FileNotFound, completed.Error.Data[RsmCommunicationManager.ERROR_STATUS_CODE]);
        }

        [Fact]
        public void AnUpdateIsAbortedAndCancelled()
        {
            SimScanner[] sims = { new SimScanner(Model, "R0421", Firmware), new SimScanner(Model, "R0422", Firmware) };
            IScanner[] scanners = Discover("192.0.2.42", sims);
            object[] states = { new object(), new object() };
            Events<UpdateFirmwareProgressChangedEventArgs> progress = new Events<UpdateFirmwareProgressChangedEventArgs>(e => states.Contains(e.UserState));
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => states.Contains(e.UserState));
            manager.UpdateFirmwareProgressChanged += progress.Handler;
            manager.UpdateFirmwareCompleted += completed.Handler;
            string file = FirmwareUpdates.File("PAABLS00-005-R03", 400);

            // Waiting for one progress event makes sure the download is underway before it is
            // aborted. The abort is expected to complete with FirmwareUpdateAborted as an error,
            // not as a cancellation.
            manager.UpdateFirmwareAsync(scanners[0], states[0], file, false);
            progress.Next();
            Assert.True(manager.AbortFirmwareUpdate(scanners[0]));
            AsyncCompletedEventArgs aborted = completed.Next();
            // The progress filter accepts both states, so leftover progress of the aborted job is
            // drained here. This lets the Next below return progress of the second update.
            while (progress.Any(TimeSpan.Zero, out _))
            {
            }
            manager.UpdateFirmwareAsync(scanners[1], states[1], file, false);
            progress.Next();
            // CancelAsync with the second job's state ends it with Cancelled set and that state
            // kept, and neither scanner ends up with new firmware.
            manager.CancelAsync(states[1]);
            AsyncCompletedEventArgs cancelled = completed.Next();

            Assert.Equal(ResponseStatusValues.FirmwareUpdateAborted, aborted.Error.Data[RsmCommunicationManager.ERROR_STATUS_CODE]);
            Assert.True(cancelled.Cancelled);
            Assert.Equal(states[1], cancelled.UserState);
            Assert.Equal(new string[] { null, null }, sims.Select(s => s.NewFirmware));
            manager.UpdateFirmwareProgressChanged -= progress.Handler;
            manager.UpdateFirmwareCompleted -= completed.Handler;
        }

        [Fact]
        public void ASecondUpdateWhileOneIsUnderwayFailsAndTheFirstGoesOn()
        {
            SimScanner sim = new SimScanner(Model, "R0501", Firmware);
            IScanner scanner = Discover("192.0.2.50", sim)[0];
            object[] states = { new object(), new object() };
            Events<UpdateFirmwareProgressChangedEventArgs> progress = new Events<UpdateFirmwareProgressChangedEventArgs>(e => e.UserState == states[0]);
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => states.Contains(e.UserState));
            manager.UpdateFirmwareProgressChanged += progress.Handler;
            manager.UpdateFirmwareCompleted += completed.Handler;

            // The progress filter accepts only the first job's state, so progress of the second
            // job is ignored.
            manager.UpdateFirmwareAsync(scanner, states[0], FirmwareUpdates.File("PAABLS00-005-R06", 200), false);
            progress.Next();
            // A second update on the same scanner, started once the first is reporting progress,
            // completes first with FirmwareDownloadAlreadyUnderway. The first then finishes
            // without error, and its version is the one downloaded.
            manager.UpdateFirmwareAsync(scanner, states[1], FirmwareUpdates.File("PAABLS00-005-R07", 2), false);
            AsyncCompletedEventArgs second = completed.Next();
            AsyncCompletedEventArgs first = completed.Next();

            Assert.Equal(states[1], second.UserState);
            Assert.Equal(ResponseStatusValues.FirmwareDownloadAlreadyUnderway, second.Error.Data[RsmCommunicationManager.ERROR_STATUS_CODE]);
            Assert.Equal(states[0], first.UserState);
            Assert.Null(first.Error);
            Assert.Equal("PAABLS00-005-R06", sim.NewFirmware);
            manager.UpdateFirmwareProgressChanged -= progress.Handler;
            manager.UpdateFirmwareCompleted -= completed.Handler;
        }

        [Fact]
        public void NewFirmwareIsActivated()
        {
            IScanner scanner = Discover("192.0.2.43", new SimScanner(Model, "R0431", Firmware))[0];
            // The download has to complete without error before activation can report Success.
            Assert.Null(FirmwareUpdates.Run(manager, scanner, FirmwareUpdates.File("PAABLS00-005-R04", 2), out _).Error);

            Assert.Equal(ResponseStatusValues.Success, manager.ActivateNewFirmware(scanner).Status);

            // RefreshScanner replaces scanner through ref with one read back from the host, which
            // now reports the activated version.
            Assert.Equal(ResponseStatusValues.Success, manager.RefreshScanner(ref scanner));
            Assert.Equal("PAABLS00-005-R04", scanner.Firmware);
        }

        [Fact]
        public void NewFirmwareIsActivatedAsynchronously()
        {
            IScanner scanner = Discover("192.0.2.44", new SimScanner(Model, "R0441", Firmware))[0];
            Assert.Null(FirmwareUpdates.Run(manager, scanner, FirmwareUpdates.File("PAABLS00-005-R05", 2), out _).Error);
            object state = new object();
            Events<RsmProgressChangedEventArgs> progress = new Events<RsmProgressChangedEventArgs>(e => e.UserState == state);
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            manager.ActivateNewFirmwareProgressChanged += progress.Handler;
            manager.ActivateNewFirmwareCompleted += completed.Handler;

            // With one scanner in the array, one progress event with Success is expected before
            // the job completes.
            manager.ActivateNewFirmwareAsync(new[] { scanner }, state);

            Assert.Equal(ResponseStatusValues.Success, progress.Next().Response.Status);
            Assert.Null(completed.Next().Error);
            Assert.Equal(ResponseStatusValues.Success, manager.RefreshScanner(ref scanner));
            Assert.Equal("PAABLS00-005-R05", scanner.Firmware);
            manager.ActivateNewFirmwareProgressChanged -= progress.Handler;
            manager.ActivateNewFirmwareCompleted -= completed.Handler;
        }

        [Fact]
        public void ScannersAreRebootedAndSignalled()
        {
            SimScanner[] sims = { new SimScanner(Model, "R0451", Firmware), new SimScanner(Model, "R0452", Firmware) };
            IScanner scanner = Discover("192.0.2.45", sims)[0];

            // RebootDevice reboots only the first scanner, and RebootAllScanners reboots both.
            Assert.Equal(ResponseStatusValues.Success, manager.RebootDevice(scanner).Status);
            Assert.True(manager.RebootAllScanners());
            Assert.Equal(ResponseStatusValues.Success, manager.ControlBeeperLED(scanner, 1).Status);
            Assert.Equal(ResponseStatusValues.Success, manager.ControlBeeperLED(scanner, new List<int> { 2, 3 }, TimeSpan.FromMilliseconds(10)).Status);

            // So the first scanner has 2 reboots and the second 1. The single code 1 and the list
            // 2, 3, passed with a 10 ms TimeSpan, are recorded in order on the first scanner only.
            Assert.Equal(new[] { 2, 1 }, sims.Select(s => s.Reboots));
            Assert.Equal(new[] { 1, 2, 3 }, sims[0].BeeperLedCodes);
        }

        [Fact]
        public void HostAutoSwitchingIsSetOnOneHostAndOnAll()
        {
            // Discover registers both hosts, and AddHost is then called again with the same
            // addresses to get their bench objects.
            Discover("192.0.2.46");
            Discover("192.0.2.47");
            SimHost[] hosts = { Bench.AddHost(IPAddress.Parse("192.0.2.46")), Bench.AddHost(IPAddress.Parse("192.0.2.47")) };

            // Without an address, auto switching is turned off on both hosts here; with hosts[0]'s
            // address it is turned on only there.
            Assert.Equal(ResponseStatusValues.Success, manager.SetHostAutoSwitching(false));
            Assert.Equal(new[] { false, false }, hosts.Select(h => h.HostAutoSwitchingEnabled));
            Assert.Equal(ResponseStatusValues.Success, manager.SetHostAutoSwitching(true, hosts[0].Address));
            Assert.Equal(new[] { true, false }, hosts.Select(h => h.HostAutoSwitchingEnabled));
        }

        [Fact]
        public void TheDriverVersionIsReadFromAHostNotYetRegistered()
        {
            // The host is on the bench but never registered, and its driver version can still be
            // read.
            SimHost host = Bench.AddHost(IPAddress.Parse("192.0.2.48"));
            host.DriverVersion = "3.2";

            Assert.Equal(ResponseStatusValues.Success, manager.GetRSMDriverProviderVersion(host.Address, out string version));
            Assert.Equal("3.2", version);
        }

        [Fact]
        public void ARefreshedScannerHoldsWhatTheScannerHolds()
        {
            IScanner scanner = Discover("192.0.2.49", new SimScanner(Model, "R0491", Firmware))[0];
            // Attribute 616 is set and stored as Shop, and becomes the scanner's ConfigName once
            // it is read back.
            manager.SetAttributes(new ScannerAttributeValues(scanner, Attribute(616, "S", "Shop")), true);
            IScanner refreshed = scanner;

            // RefreshScanner replaces only the object held in refreshed. The original scanner
            // object still reports Default, while refreshed carries Shop and the same host, model,
            // serial and firmware.
            Assert.Equal(ResponseStatusValues.Success, manager.RefreshScanner(ref refreshed));

            Assert.Equal("Default", scanner.ConfigName);
            Assert.Equal(new[] { "192.0.2.49", Model, "R0491", Firmware, "Shop" }, new[] { refreshed.HostIpAddress.ToString(),
                refreshed.Model, refreshed.SerialNumber, refreshed.Firmware, refreshed.ConfigName });
        }
    }
}
