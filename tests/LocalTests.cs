/*
 * Drives the manager from RsmCommunicationManager.Instance() against simulated scanners that the
 * bench attaches to its local host. The tests cover discovery, attribute reads and writes,
 * asynchronous jobs with their progress and completion events, firmware download and activation,
 * reboots, beeper codes, scans, notifications, HID host-mode switching, cordless pairing and reads
 * through WMI. Each test gives its scanners serial numbers of their own. Event handlers filter by
 * that serial, by the scanner id or by a fresh state object, so events from other tests' scanners
 * or jobs on the same manager do not match. A test removes its handlers once it is done with them.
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
    /// Jobs on scanners of this host, served by the CoreScanner stand-in
    /// </summary>
    public class LocalTests
    {
        /// <summary>
        /// xUnit builds a new LocalTests for each test, so this field is initialised once per test.
        /// </summary>
        private readonly RsmCommunicationManager manager = RsmCommunicationManager.Instance();

        /// <summary>Attaches the scanner to this host and returns the scanner the manager found</summary>
        private IScanner Attach(SimScanner scanner, SimScanner cradle = null)
        {
            // Subscribes before attaching so the found report cannot come before a handler is
            // there. The filter keeps only a report whose first scanner has this serial, since
            // other scanners may be reported meanwhile.
            Events<DiscoveryArgs> found = new Events<DiscoveryArgs>(e => e.Scanners[0].SerialNumber == scanner.Serial);
            manager.ScannerFound += found.Handler;
            Bench.Attach(Bench.LocalHost, scanner, cradle);
            // Next fails the test if no matching report arrives within Events.Timeout.
            IScanner result = found.Next().Scanners[0];
            manager.ScannerFound -= found.Handler;
            return result;
        }

        [Fact]
        public void AScannerAttachedIsFoundAndDetachedIsLost()
        {
            SimScanner sim = new SimScanner("DS8178-SR0F007ZZWW", "L0001", "CAACJS00-004-R01");
            Events<DiscoveryArgs> lost = new Events<DiscoveryArgs>(e => e.Scanners[0].SerialNumber == "L0001");
            // The handler is added before Detach so the loss is queued even though it is only
            // taken after the assertions below.
            manager.ScannerLost += lost.Handler;

            IScanner found = Attach(sim);
            Bench.Detach(sim);

            // These are the values the new SimScanner holds in attributes 533, 20004, 616 and 535.
            Assert.Equal(new[] { "DS8178-SR0F007ZZWW", "CAACJS00-004-R01", "Default", "12MAR25" },
                new[] { found.Model, found.Firmware, found.ConfigName, found.ManufactureDate });
            Assert.Equal(sim.Id, found.Id);
            Assert.True(found.IsRSM2);
            Assert.Equal(DiscoveryStatusValues.DeviceLost, lost.Next().Status);
            manager.ScannerLost -= lost.Handler;
        }

        [Fact]
        public void AttributesAreReadSetAndStored()
        {
            SimScanner sim = new SimScanner("DS8178-SR0F007ZZWW", "L0002", "CAACJS00-004-R01");
            IScanner scanner = Attach(sim);
            ScannerQuery query = new ScannerQuery(scanner);
            // The ids are listed comma-separated, as SimScanner.ParseIdList splits them.
            query.SetQuery("<attrib_list>1,140,533</attrib_list>");

            IScannerResponse values = manager.GetAttributes(query);
            IScannerResponse all = manager.GetAllAttributes(new ScannerQuery(scanner));
            IScannerResponse set = manager.SetAttributes(new ScannerAttributeValues(scanner, Attribute(1, "F", "False")), false);
            IScannerResponse stored = manager.SetAttributes(new ScannerAttributeValues(scanner, Attribute(140, "B", "5")), true);

            Assert.Equal(ResponseStatusValues.Success, values.Status);
            // Both values are still those set by the SimScanner constructor: True for attribute 1,
            // and the model for 533.
            Assert.Contains("<id>1</id><datatype>F</datatype><value>True</value>", values.Response);
            Assert.Contains("<id>533</id><datatype>S</datatype><value>DS8178-SR0F007ZZWW</value>", values.Response);
            // Splitting on "<attribute>" gives one more piece than there are elements, so this
            // compares the listed ids with the attributes held: 15 for a new SimScanner.
            Assert.Equal(sim.Attributes.Count, all.Response.Split("<attribute>").Length - 1);
            Assert.Equal(ResponseStatusValues.Success, set.Status);
            Assert.Equal(ResponseStatusValues.Success, stored.Status);
            // A set without storing changes only Value, so attribute 1 is False but still stored
            // True. A store changes both, so 140 is 5 in each.
            Assert.Equal(new[] { "False", "True", "5", "5" },
                new[] { sim.Attributes[1].Value, sim.Attributes[1].Stored, sim.Attributes[140].Value, sim.Attributes[140].Stored });
        }

        [Fact]
        public void DefaultsAreRestored()
        {
            SimScanner sim = new SimScanner("DS8178-SR0F007ZZWW", "L0004", "CAACJS00-004-R01");
            IScanner scanner = Attach(sim);
            // Sets and stores values that differ from the defaults, so the restore has something
            // to undo.
            manager.SetAttributes(new ScannerAttributeValues(scanner, Attribute(1, "F", "False") + Attribute(140, "B", "7")), true);

            IScannerResponse response = manager.SetScannerDefaults(scanner, 1);

            Assert.Equal(ResponseStatusValues.Success, response.Status);
            // In SimScanner only a write to attribute 6001 puts Default into both Value and Stored
            // of every writable attribute. That brings 1 back to True and 140 back to 0.
            Assert.Equal(new[] { "True", "True", "0" }, new[] { sim.Attributes[1].Value, sim.Attributes[1].Stored, sim.Attributes[140].Value });
        }

        [Fact]
        public void AttributesAreStoredAsynchronouslyInGroups()
        {
            SimScanner sim = new SimScanner("DS8178-SR0F007ZZWW", "L0005", "CAACJS00-004-R01");
            IScanner scanner = Attach(sim);
            object state = new object();
            Events<RsmProgressChangedEventArgs> progress = new Events<RsmProgressChangedEventArgs>(e => e.UserState == state);
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            manager.StoreAttributesProgressChanged += progress.Handler;
            manager.StoreAttributesCompleted += completed.Handler;
            // Separates some attributes with newlines rather than writing one continuous run.
            ScannerAttributeValues values = new ScannerAttributeValues(scanner,
                Attribute(1, "F", "False") + Attribute(2, "F", "False") + "\n" + Attribute(3, "F", "True") + "\n" + Attribute(140, "B", "3"));
            values.GroupSize = 2;
            // With 3 excluded, attributes 1, 2 and 140 remain. In groups of two the test expects
            // two groups, reported as 50 and then 100 percent.
            values.ExclusionList.Add(3);

            manager.StoreAttributesAsync(values, state);

            Assert.Equal(new[] { 50, 100 }, new[] { progress.Next().ProgressPercentage, progress.Next().ProgressPercentage });
            Assert.Null(completed.Next().Error);
            // Attribute 3 keeps its initial stored False, since it is excluded even though the
            // list sets it True.
            Assert.Equal(new[] { "False", "False", "False", "3" },
                new[] { sim.Attributes[1].Stored, sim.Attributes[2].Stored, sim.Attributes[3].Stored, sim.Attributes[140].Stored });
            manager.StoreAttributesProgressChanged -= progress.Handler;
            manager.StoreAttributesCompleted -= completed.Handler;
        }

        [Fact]
        public void SettingAsynchronouslyStopsAtAGroupThatFails()
        {
            SimScanner sim = new SimScanner("DS8178-SR0F007ZZWW", "L0006", "CAACJS00-004-R01");
            IScanner scanner = Attach(sim);
            object state = new object();
            Events<RsmProgressChangedEventArgs> progress = new Events<RsmProgressChangedEventArgs>(e => e.UserState == state);
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            manager.SetAttributesProgressChanged += progress.Handler;
            manager.SetAttributesCompleted += completed.Handler;
            // Attribute 533 is read-only in SimScanner, so of three single-attribute groups the
            // second fails.
            ScannerAttributeValues values = new ScannerAttributeValues(scanner, Attribute(1, "F", "False") + Attribute(533, "S", "X") + Attribute(2, "F", "False"));
            values.GroupSize = 1;

            manager.SetAttributesAsync(values, state);

            // One group of three done gives 33 percent; the failing group reports no progress
            // here.
            Assert.Equal(33, progress.Next().ProgressPercentage);
            Exception error = completed.Next().Error;
            // The completion carries the status in its error's Data under ERROR_STATUS_CODE.
            // SimScanner's refusal of the read-only id is expected as InvalidParameter.
            Assert.Equal(ResponseStatusValues.InvalidParameter, error.Data[RsmCommunicationManager.ERROR_STATUS_CODE]);
            // Attribute 1 was set before the failure, and attribute 2, which comes after it, is
            // never set and stays True.
            Assert.Equal(new[] { "False", "True" }, new[] { sim.Attributes[1].Value, sim.Attributes[2].Value });
            manager.SetAttributesProgressChanged -= progress.Handler;
            manager.SetAttributesCompleted -= completed.Handler;
        }

        [Fact]
        public void FirmwareIsUpdatedAndActivated()
        {
            SimScanner sim = new SimScanner("DS8178-SR0F007ZZWW", "L0007", "CAACJS00-004-R01");
            IScanner scanner = Attach(sim);

            // Blocks of 128 bytes match SimScanner.FirmwareBlockSize, so this file makes a
            // 20-block download.
            AsyncCompletedEventArgs completed = FirmwareUpdates.Run(manager, scanner, FirmwareUpdates.File("CAACJS00-004-R02", 20), out List<int> percents);

            Assert.Null(completed.Error);
            // Percentages must never fall, and the last one before completion is 99, not 100.
            Assert.Equal(percents.OrderBy(p => p), percents);
            Assert.Equal(99, percents.Last());
            // A finished download only leaves the file name, without its extension, waiting as
            // NewFirmware; the Firmware attribute changes at activation.
            Assert.Equal("CAACJS00-004-R02", sim.NewFirmware);
            Assert.Equal(ResponseStatusValues.Success, manager.ActivateNewFirmware(scanner).Status);
            // The IScanner is re-read through ref so it shows the activated firmware.
            Assert.Equal(ResponseStatusValues.Success, manager.RefreshScanner(ref scanner));
            Assert.Equal("CAACJS00-004-R02", scanner.Firmware);
        }

        [Fact]
        public void UpdatingFromAMissingFileFails()
        {
            IScanner scanner = Attach(new SimScanner("DS8178-SR0F007ZZWW", "L0008", "CAACJS00-004-R01"));

            // No file is written under this name, so SimScanner's File.Exists check fails and
            // reports the missing file.
            AsyncCompletedEventArgs completed = FirmwareUpdates.Run(manager, scanner, Path.Combine(Path.GetTempPath(), "missing.DAT"), out _);

            Assert.Equal(ResponseStatusValues.FileNotFound, completed.Error.Data[RsmCommunicationManager.ERROR_STATUS_CODE]);
        }

        [Fact]
        public void AnUpdateIsAbortedAndCancelled()
        {
            SimScanner aborted = new SimScanner("DS8178-SR0F007ZZWW", "L0009", "CAACJS00-004-R01");
            SimScanner cancelled = new SimScanner("DS8178-SR0F007ZZWW", "L0010", "CAACJS00-004-R01");
            IScanner[] scanners = { Attach(aborted), Attach(cancelled) };
            object[] states = { new object(), new object() };
            Events<UpdateFirmwareProgressChangedEventArgs> progress = new Events<UpdateFirmwareProgressChangedEventArgs>(e => states.Contains(e.UserState));
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => states.Contains(e.UserState));
            manager.UpdateFirmwareProgressChanged += progress.Handler;
            manager.UpdateFirmwareCompleted += completed.Handler;

            // At 5 ms per block, 400 blocks keep the download running for at least two seconds,
            // leaving time to abort after the first progress.
            manager.UpdateFirmwareAsync(scanners[0], states[0], FirmwareUpdates.File("CAACJS00-004-R03", 400), false);
            progress.Next();
            // SimScanner accepts an abort only while a download is underway; its loop then stops
            // after the current block and ends the session as aborted.
            Assert.True(manager.AbortFirmwareUpdate(scanners[0]));
            AsyncCompletedEventArgs abortedUpdate = completed.Next();
            // Drains progress left from the aborted update, so the next Next takes a report of the
            // second update.
            while (progress.Any(TimeSpan.Zero, out _))
            {
            }
            manager.UpdateFirmwareAsync(scanners[1], states[1], FirmwareUpdates.File("CAACJS00-004-R03", 400), true);
            progress.Next();
            // The cancellation names the second update by its user state, and its completion is
            // expected with Cancelled set and that same state.
            manager.CancelAsync(states[1]);
            AsyncCompletedEventArgs cancelledUpdate = completed.Next();

            Assert.Equal(ResponseStatusValues.RequestFailedInDriver, abortedUpdate.Error.Data[RsmCommunicationManager.ERROR_STATUS_CODE]);
            Assert.True(cancelledUpdate.Cancelled);
            Assert.Equal(states[1], cancelledUpdate.UserState);
            // Neither download reached its end, and SimScanner sets NewFirmware only then.
            Assert.Null(aborted.NewFirmware);
            Assert.Null(cancelled.NewFirmware);
            manager.UpdateFirmwareProgressChanged -= progress.Handler;
            manager.UpdateFirmwareCompleted -= completed.Handler;
        }

        [Fact]
        public void NewFirmwareIsActivatedAsynchronously()
        {
            SimScanner sim = new SimScanner("DS8178-SR0F007ZZWW", "L0011", "CAACJS00-004-R01");
            IScanner scanner = Attach(sim);
            // A 4-block update runs first so there is downloaded firmware for the activation to
            // start.
            Assert.Null(FirmwareUpdates.Run(manager, scanner, FirmwareUpdates.File("CAACJS00-004-R04", 4), out _).Error);
            object state = new object();
            Events<RsmProgressChangedEventArgs> progress = new Events<RsmProgressChangedEventArgs>(e => e.UserState == state);
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            manager.ActivateNewFirmwareProgressChanged += progress.Handler;
            manager.ActivateNewFirmwareCompleted += completed.Handler;

            manager.ActivateNewFirmwareAsync(new[] { scanner }, state);

            // For its one scanner the test expects a progress report carrying a Success response,
            // then the completion.
            Assert.Equal(ResponseStatusValues.Success, progress.Next().Response.Status);
            Assert.Null(completed.Next().Error);
            // Firmware reads attribute 20004, which SimScanner overwrites with the downloaded name
            // when new firmware starts.
            Assert.Equal("CAACJS00-004-R04", sim.Firmware);
            manager.ActivateNewFirmwareProgressChanged -= progress.Handler;
            manager.ActivateNewFirmwareCompleted -= completed.Handler;
        }

        [Fact]
        public void ScannersAreRebootedAndSignalled()
        {
            SimScanner first = new SimScanner("DS8178-SR0F007ZZWW", "L0012", "CAACJS00-004-R01");
            SimScanner second = new SimScanner("DS8178-SR0F007ZZWW", "L0013", "CAACJS00-004-R01");
            IScanner scanner = Attach(first);
            Attach(second);

            Assert.Equal(ResponseStatusValues.Success, manager.RebootDevice(scanner).Status);
            Assert.True(manager.RebootAllScanners());
            Assert.Equal(ResponseStatusValues.Success, manager.ControlBeeperLED(scanner, 1).Status);
            Assert.Equal(ResponseStatusValues.Success, manager.ControlBeeperLED(scanner, new List<int> { 2, 3 }, TimeSpan.FromMilliseconds(10)).Status);

            // The first scanner is rebooted by both calls and the second only by
            // RebootAllScanners, hence 2 and 1.
            Assert.Equal(new[] { 2, 1 }, new[] { first.Reboots, second.Reboots });
            // Each code written to attribute 6000 is appended to BeeperLedCodes, so the order of
            // the calls is the order checked.
            Assert.Equal(new[] { 1, 2, 3 }, first.BeeperLedCodes);
        }

        [Fact]
        public void ScansArriveAsBarcodesOrInImageModeAsImages()
        {
            SimScanner sim = new SimScanner("DS8178-SR0F007ZZWW", "L0014", "CAACJS00-004-R01");
            IScanner scanner = Attach(sim);
            Events<BarcodeDataArgs> scans = new Events<BarcodeDataArgs>(e => e.Scanner.SerialNumber == "L0014");
            manager.BarcodeDataEvent += scans.Handler;

            Bench.Scan(sim, 3, "012345678905");
            BarcodeDataArgs barcode = scans.Next();
            // The switch is made by scanner id, and the next scan is expected as image bytes with
            // no barcode data.
            Assert.True(manager.SwitchToImageMode(scanner.Id));
            Bench.Scan(sim, 3, "AB");
            BarcodeDataArgs image = scans.Next();
            Assert.True(manager.SwitchToBarcodeMode(scanner.Id));
            Bench.Scan(sim, 8, "X");
            BarcodeDataArgs again = scans.Next();

            // Object arrays let the id, the barcode type and the data be checked in one assertion.
            Assert.Equal(new object[] { sim.Id, 3, "012345678905" }, new object[] { barcode.Scanner.Id, barcode.BarcodeType, barcode.BarcodeData });
            Assert.True(image.Image.Length > 0);
            Assert.Null(image.BarcodeData);
            Assert.Equal("X", again.BarcodeData);
            manager.BarcodeDataEvent -= scans.Handler;
        }

        [Fact]
        public void ScannerNotificationsArrive()
        {
            SimScanner sim = new SimScanner("DS8178-SR0F007ZZWW", "L0015", "CAACJS00-004-R01");
            Attach(sim);
            Events<ScannerNotificationEventArgs> notifications = new Events<ScannerNotificationEventArgs>(e => e.ScannerId == sim.Id);
            manager.ScannerNotificationEventOccured += notifications.Handler;

            Bench.Notify(sim, 4);

            // The notification type given to the bench is expected back unchanged in the event.
            Assert.Equal(4, notifications.Next().NotificationType);
            manager.ScannerNotificationEventOccured -= notifications.Handler;
        }

        [Fact]
        public void HidScannersAreSwitchedOnArrivalButThoseExcepted()
        {
            SimScanner keyboard = new SimScanner("LS2208-SR20001R", "L0016", "NBRPUAAM", "USBHIDKB");
            SimScanner ibm = new SimScanner("DS4608-SR00007WR", "L0017", "PAAFNS00-001-R00", "USBIBMHID");
            SimScanner excepted = new SimScanner("LS2208-SR20001R", "L0018", "NBRPUAAM", "USBHIDKB");
            // The exception is listed by the simulated id before auto-switching is turned on, so
            // it is in place when the scanners arrive.
            manager.AutoSwitchExceptionScannerIDList.Add(excepted.Id);
            Assert.Equal(ResponseStatusValues.Success, manager.SetLocalHostAutoSwitching(true));

            IScanner switchedKeyboard = Attach(keyboard);
            IScanner switchedIbm = Attach(ibm);
            // The excepted scanner is awaited by id rather than through Attach, because it is
            // expected to report an empty serial number, which Attach's serial filter would never
            // match.
            Events<DiscoveryArgs> found = new Events<DiscoveryArgs>(e => e.Scanners[0].Id == excepted.Id);
            manager.ScannerFound += found.Handler;
            Bench.Attach(Bench.LocalHost, excepted);
            IScanner unswitched = found.Next().Scanners[0];

            // Both switched scanners end in SNAPI host mode, while the excepted one keeps
            // USBHIDKB.
            Assert.Equal(new[] { "SNAPI", "SNAPI", "USBHIDKB" }, new[] { keyboard.HostMode, ibm.HostMode, excepted.HostMode });
            Assert.Equal(new[] { keyboard.Id, ibm.Id }, new[] { switchedKeyboard.Id, switchedIbm.Id });
            Assert.Equal(string.Empty, unswitched.SerialNumber);
            manager.ScannerFound -= found.Handler;
            // Restores the switching setting and the exception list and detaches the unswitched
            // scanner, so later tests do not inherit them.
            manager.SetLocalHostAutoSwitching(false);
            manager.AutoSwitchExceptionScannerIDList.Remove(excepted.Id);
            Bench.Detach(excepted);
        }

        [Fact]
        public void ACordlessScannerIsFoundWithItsCradle()
        {
            SimScanner cradleSim = new SimScanner("STB3678-C100F3WW", "L0019", "PAAFNS00-001-R00", "SNAPI", "cordless base");
            SimScanner cordlessSim = new SimScanner("DS3678-SR20001WR", "L0020", "PAAFNS00-001-R00", "SNAPI", "cordless scanner");
            // The cradle is attached first, so the cordless scanner can be paired with it on
            // arrival.
            IScanner cradle = Attach(cradleSim);

            IScanner cordless = Attach(cordlessSim, cradleSim);

            Assert.Equal(cradleSim.Id, cordless.ParentScannerID);
            Assert.Equal("L0019", cordless.ParentScanner["serialnumber"]);
            Assert.Equal(2, cordless.BluetoothState);
            // The cradle's IScanner was taken before the cordless scanner was paired, so it is
            // refreshed to read its child list again.
            Assert.Equal(ResponseStatusValues.Success, manager.RefreshScanner(ref cradle));
            Assert.Equal("L0020", cradle.ChildScanners.Single()["serialnumber"]);
            Assert.Equal(1, cradle.BluetoothState);
        }

        [Fact]
        public void WithoutDirectAccessLocalScannersAreReadThroughWmi()
        {
            IScanner scanner = Attach(new SimScanner("DS8178-SR0F007ZZWW", "L0021", "CAACJS00-004-R01"));
            ScannerQuery query = new ScannerQuery(scanner);
            query.SetQuery("<attrib_list>534</attrib_list>");
            object state = new object();
            Events<AsyncCompletedEventArgs> registered = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            manager.RegisterHostsCompleted += registered.Handler;
            // With direct access off and no host registered yet, the first read is expected to
            // fail as ScannerUnreachable.
            manager.DirectCoreScannerAccess = false;

            IScannerResponse unregistered = manager.GetAttributes(query);
            // The WMI scope connects only where Bench.FindHost knows the address; otherwise it
            // throws as an unreachable RPC server does.
            manager.RegisterHostsAsync(IPAddress.Parse("127.0.0.1"), state);
            registered.Next();
            IScannerResponse throughWmi = manager.GetAttributes(query);

            // Direct access and the host registration are undone before the assertions, so a
            // failing assertion does not leave them set for later tests.
            manager.DirectCoreScannerAccess = true;
            manager.RegisterHostsCompleted -= registered.Handler;
            // The same Events instance takes the unregister completion: it filters by state, and
            // the register completion was already taken.
            manager.UnregisterHostsCompleted += registered.Handler;
            manager.UnregisterHostsAsync(state);
            registered.Next();
            manager.UnregisterHostsCompleted -= registered.Handler;
            Assert.Equal(ResponseStatusValues.ScannerUnreachable, unregistered.Status);
            Assert.Equal(ResponseStatusValues.Success, throughWmi.Status);
            // Attribute 534 holds the serial, so the read through WMI must return this scanner's
            // own value.
            Assert.Contains("<value>L0021</value>", throughWmi.Response);
        }
    }
}
