/*
 * Bridges the RSM side of the service to the CoreScanner COM driver for scanners attached to this
 * host. Outgoing requests map an IScanner to its CoreScanner id through scannerIdCollection, build
 * an XML in-arg, run it through InvokeCoreScannerExecCommand and translate the returned status.
 * That id map is filled only when pnp events pass through CreateDiscoveryArgs. Incoming driver
 * callbacks parse XML into discovery, barcode, image or firmware-update objects, put them on
 * locked queues and signal notifier events for consumers. RMD events only match the
 * FirmwareUpdateState that UpdateFirmwareInLocalScanner registers, so an update must be started
 * there before its progress events count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using CoreScanner;

namespace NGCommRSM
{
    public partial class RsmCommunicationManager
    {
        /// <summary>
        /// Common method to update firmware in scanner.
        /// </summary>
        /// <param name="callState">Call state holding the scanner, the firmware file
        /// and whether bulk firmware download is requested</param>
        /// <exception cref="System.Exception"/>
        internal void UpdateFirmwareInLocalScanner(AsyncCallState callState)
        {
            // Only the first scanner of the call state is updated. The bulk flag selects mode "2",
            // else "1", and that mode fills the third placeholder of UPDATE_FIRMWARE_INARG_TEMPL.
            IScanner scanner = callState.Scanners[0];
            string fwMode = callState.BulkFirmwareDownload ? "2" : "1";

            int scannerId;
            // The scanner must already have a CoreScanner id, which CreateDiscoveryArgs records
            // when a device-found pnp event arrives. Without one, the method throws
            // SCANNER_NOT_FOUND before any update state is registered.
            if (!scannerIdCollection.GetScannerId(scanner, out scannerId))
            {
                throw new Exception(SCANNER_NOT_FOUND);
            }

            // The state is registered under scanner.Key before the command is sent.
            // GetFirmwareUpdateState finds this entry by the model and serial key of each RMD
            // event, and it drops events that have no entry, so progress reported right after the
            // command starts still has somewhere to go.
            FirmwareUpdateState fwUpState = new FirmwareUpdateState(scanner, callState);
            FirmwareUpdateStateCollection.Instance().AddValue(scanner.Key, fwUpState);

            // The file path is escaped because it is placed inside XML text, where a character
            // such as & or < would otherwise break the in-arg document.
            string inXml = string.Format(UPDATE_FIRMWARE_INARG_TEMPL, scannerId, System.Security.SecurityElement.Escape(callState.FirmwareFilePath), fwMode);
            string outXml;
            int status;

            // The retry flag lets one InvalidComObjectException trigger a reinitialisation of the
            // COM object and a second attempt. A call that fails in any other way leaves status at
            // -1, which also lands in the error branch below.
            this.InvokeCoreScannerExecCommand(OP_UPDATE_FIRMWARE, ref inXml, out outXml, out status, true);

            // On any non-zero status, the raw and the translated status are both logged. The
            // translated value goes into the exception's Data under ERROR_STATUS_CODE, so callers
            // can read why METHOD_FAILURE was thrown. A null scanner is passed to the translation.
            if (status != 0)
            {
                IScanner tmpScanner = null;
                ResponseStatusValues responseStatus;

                responseStatus = this.TranslateCoreScannerStatus(status, ref tmpScanner);
                Log(1, string.Format("Error occurred in UpdateFirmwareInLocalScanner scanner m:{0} sn:{1} id:{2}, CoreScanner method status: {3}, translated status:{4}", scanner.Model, scanner.SerialNumber, scannerId, status, responseStatus));
                Exception sException = new Exception(METHOD_FAILURE);
                sException.Data.Add(ERROR_STATUS_CODE, responseStatus);
                throw sException;
            }
        }

        /// <summary>
        /// Method to activate new firmware sent to scanner
        /// </summary>
        /// <param name="scanner">Scanner object</param>
        /// <returns>ScannerResponse</returns>
        internal ScannerResponse ActivateNewFirmwareInLocalScanner(IScanner scanner)
        {
            // The response is created first, so an unknown scanner still returns a response with
            // ScannerUnreachable instead of throwing.
            ScannerResponse scannerResponse = new ScannerResponse(scanner);

            int scannerId;
            if (!scannerIdCollection.GetScannerId(scanner, out scannerId))
            {
                scannerResponse.SetStatus(ResponseStatusValues.ScannerUnreachable);
            }
            else
            {
                string inXml = string.Format("<inArgs><scannerID>{0}</scannerID></inArgs>", scannerId);
                string outXml;
                int status;

                // Whatever status comes back, including -1 when the COM call could not be made, is
                // translated into the response. This method never throws on a command failure.
                this.InvokeCoreScannerExecCommand(OP_START_NEW_FIRMWARE, ref inXml, out outXml, out status, true);

                IScanner tempScanner = null;
                scannerResponse.SetStatus(this.TranslateCoreScannerStatus(status, ref tempScanner));
            }

            return scannerResponse;
        }

        /// <summary>
        /// Method to abort a firmware update in progress on scanner
        /// </summary>
        /// <param name="scanner">Scanner object</param>
        /// <returns>True or false for success or failure</returns>
        internal bool AbortFirmwareUpdateInLocalScanner(IScanner scanner)
        {
            // An unknown scanner returns false without contacting CoreScanner.
            int scannerId;
            if (!scannerIdCollection.GetScannerId(scanner, out scannerId))
            {
                return false;
            }

            string inXml = string.Format("<inArgs><scannerID>{0}</scannerID></inArgs>", scannerId);
            string outXml;
            int status;

            this.InvokeCoreScannerExecCommand(OP_ABORT_FIRMWARE_UPDATE, ref inXml, out outXml, out status, true);

            // Any non-zero status counts as failure, including the -1 that
            // InvokeCoreScannerExecCommand leaves when the call threw.
            if (status == 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Method to execute a command on a local scanner found by its id
        /// </summary>
        /// <param name="scanner">Scanner object</param>
        /// <param name="opcode">Operation Code</param>
        /// <param name="inXmlTemplate">In arg xml template, {0} the scanner id</param>
        /// <param name="args">Further values of the template</param>
        /// <returns>ScannerResponse with the attrib_list of the response, if any</returns>
        private ScannerResponse ExecLocalScannerCommand(IScanner scanner, int opcode, string inXmlTemplate, params object[] args)
        {
            // Shared path for the single-command attribute, reboot, defaults and beeper/LED
            // methods below. An unknown id gives ScannerUnreachable and sends no command.
            ScannerResponse scannerResponse = new ScannerResponse(scanner);

            int scannerId;
            if (!scannerIdCollection.GetScannerId(scanner, out scannerId))
            {
                scannerResponse.SetStatus(ResponseStatusValues.ScannerUnreachable);
            }
            else
            {
                // Builds the format arguments with the scanner id in front. For example, args
                // holding one value x gives templateArgs [scannerId, x], so the template's {0} is
                // the id and {1} is x. Templates with no extra placeholder are called with no
                // args.
                object[] templateArgs = new object[args.Length + 1];
                templateArgs[0] = scannerId;
                args.CopyTo(templateArgs, 1);
                string inXml = string.Format(inXmlTemplate, templateArgs);
                string outXml;
                int status;

                this.InvokeCoreScannerExecCommand(opcode, ref inXml, out outXml, out status, true);

                IScanner tempScanner = null;
                scannerResponse.SetStatus(this.TranslateCoreScannerStatus(status, ref tempScanner));
                // The response body is the outer XML of the first TAG_NAME_ATTRIBUTE_LIST element
                // in outXml. It is an empty string when that element is missing, or when outXml is
                // empty or cannot be parsed, because ExtractXmlDataContent swallows parse errors.
                scannerResponse.SetResponse(ExtractXmlDataContent(outXml, TAG_NAME_ATTRIBUTE_LIST, false));
            }

            return scannerResponse;
        }

        /// <summary>
        /// Method to get the values of the attributes queried from a local scanner
        /// </summary>
        internal ScannerResponse GetLocalScannerAttributes(IScannerQuery query)
        {
            // query.Query fills placeholder {1} of GET_ATTRIB_INARG_TEMPL, after the scanner id.
            return ExecLocalScannerCommand(query.Scanner, OP_RSM_ATTR_GET, GET_ATTRIB_INARG_TEMPL, query.Query);
        }

        /// <summary>
        /// Method to get the ids of all attributes of a local scanner
        /// </summary>
        internal ScannerResponse GetLocalScannerAllAttributes(IScannerQuery query)
        {
            // Only the scanner id is formatted in, since NO_CMDARG_TEMPL takes no command
            // arguments.
            return ExecLocalScannerCommand(query.Scanner, OP_RSM_ALL_ATTR_GET, NO_CMDARG_TEMPL);
        }

        /// <summary>
        /// Method to set, or with persist to store, attribute values in a local scanner
        /// </summary>
        internal ScannerResponse SetLocalScannerAttributes(IScannerAttributeValues attributeValues, bool persist)
        {
            // persist picks the store opcode instead of the set opcode. The same
            // SET_ATTRIB_INARG_TEMPL carries the values in both cases.
            return ExecLocalScannerCommand(attributeValues.Scanner, persist ? OP_RSM_ATTR_STORE : OP_RSM_ATTR_SET,
                SET_ATTRIB_INARG_TEMPL, attributeValues.AttributeValues);
        }

        /// <summary>
        /// Method to reboot a local scanner
        /// </summary>
        internal ScannerResponse RebootLocalScanner(IScanner scanner)
        {
            // The template takes only the scanner id.
            return ExecLocalScannerCommand(scanner, OP_REBOOT_SCANNER, REBOOT_SCANNER_INARG_TEMPL);
        }

        /// <summary>
        /// Method to reboot every scanner attached to this host
        /// </summary>
        /// <returns>True when all were rebooted</returns>
        internal bool RebootAllLocalScanners()
        {
            // Reboots by the raw ids that CoreScanner reports, not through scannerIdCollection, so
            // scanners never seen in a pnp event are rebooted too. The id buffer is sized
            // MAX_NUM_DEVICES for GetScanners to fill.
            short numScanners;
            int[] scannerIDList = new int[MAX_NUM_DEVICES];
            string outXml;
            int status;

            this.InvokeCoreScannerGetScanners(out numScanners, scannerIDList, out outXml, out status);
            // The result starts as the GetScanners outcome and is ANDed with every reboot status.
            // One failure makes the result false, but the loop still reboots the remaining
            // scanners. If GetScanners threw, numScanners stays 0 and nothing is rebooted.
            bool rebooted = (status == 0);
            for (int i = 0; i < numScanners; i++)
            {
                string inXml = string.Format(REBOOT_SCANNER_INARG_TEMPL, scannerIDList[i]);
                this.InvokeCoreScannerExecCommand(OP_REBOOT_SCANNER, ref inXml, out outXml, out status, true);
                rebooted &= (status == 0);
            }
            return rebooted;
        }

        /// <summary>
        /// Method to restore the defaults of the given type in a local scanner
        /// </summary>
        internal ScannerResponse SetScannerDefaultsLocalScanner(IScanner scanner, int defaultsType)
        {
            // Defaults are restored through the attribute-set opcode, with defaultsType filling
            // {1} of the template.
            return ExecLocalScannerCommand(scanner, OP_RSM_ATTR_SET, SET_TO_DEFAULTS_SCANNER_INARG_TEMPL, defaultsType);
        }

        /// <summary>
        /// Method to sound the beeper or light the LED of a local scanner
        /// </summary>
        internal ScannerResponse ControlBeeperLedInLocalScanner(IScanner scanner, int code)
        {
            // Beeper and LED codes also go through the attribute-set opcode, with the code filling
            // {1}.
            return ExecLocalScannerCommand(scanner, OP_RSM_ATTR_SET, BEEPER_LED_INARG_TEMPL, code);
        }

        /// <summary>
        /// Method to send a list of beeper and LED codes to a local scanner, with a delay between them
        /// </summary>
        /// <returns>Response of the last code that failed, else of the first code</returns>
        internal ScannerResponse ControlBeeperLedInLocalScanner(IScanner scanner, List<int> codeList, TimeSpan delay)
        {
            // This response, which has no status set, is returned only when codeList is empty.
            ScannerResponse scannerResponse = new ScannerResponse(scanner);
            for (int i = 0; i < codeList.Count; i++)
            {
                // The delay goes only between codes, so n codes sleep n-1 times, all on the
                // calling thread.
                if (i > 0)
                {
                    Thread.Sleep(delay);
                }
                ScannerResponse codeResponse = ControlBeeperLedInLocalScanner(scanner, codeList[i]);
                // The first response is kept, and any later failure replaces it. Example: codes a,
                // b and c where only b fails gives a, then b, then b is kept while c succeeds, so
                // b's response is returned. If every code succeeds, a's response is returned.
                if (i == 0 || codeResponse.Status != ResponseStatusValues.Success)
                {
                    scannerResponse = codeResponse;
                }
            }
            return scannerResponse;
        }

        /// <summary>
        /// Method to set or store attribute groups in a local scanner, raising a progress event for each group
        /// </summary>
        /// <param name="callState">Call state holding the scanner attribute values</param>
        /// <param name="attrGroups">attrib_lists to send one after the other</param>
        /// <param name="store">True to store the attributes</param>
        /// <exception cref="System.Exception"/>
        internal void ConfigureLocalScanner(AsyncCallState callState, List<string> attrGroups, bool store)
        {
            // Only the first attribute values entry of the call state is used. Groups are sent
            // strictly in list order, one command per group.
            IScannerAttributeValues scannerAttributes = callState.ScannerAttributeValues[0];
            int totalAttrGroups = attrGroups.Count;
            int sentAttrGroups = 0;

            foreach (string groupContent in attrGroups)
            {
                // Cancellation is checked only before each group. Groups already sent stay set or
                // stored when METHOD_CANCELLED is thrown.
                if (callState.Cancelled)
                {
                    throw new Exception(METHOD_CANCELLED);
                }

                Log(3, (store ? STORE_ATTRIBUTES : SET_ATTRIBUTES) + " to " + scannerAttributes.Scanner.SerialNumber + "\r\n" + groupContent);
                ScannerResponse scannerResponse = ExecLocalScannerCommand(scannerAttributes.Scanner,
                    store ? OP_RSM_ATTR_STORE : OP_RSM_ATTR_SET, SET_ATTRIB_INARG_TEMPL, groupContent);
                // The first failing group stops the loop, and its translated status is put into
                // the exception's Data. Later groups are not sent.
                if (scannerResponse.Status != ResponseStatusValues.Success)
                {
                    Exception sException = new Exception(METHOD_FAILURE);
                    sException.Data.Add(ERROR_STATUS_CODE, scannerResponse.Status);
                    throw sException;
                }

                sentAttrGroups++;
                // The percentage uses integer maths with the multiplication first. For 3 groups it
                // reports 33, 66 and then 100. An empty list never enters the loop, so there is no
                // division by zero.
                RsmProgressChangedEventArgs eventArgs = new RsmProgressChangedEventArgs(sentAttrGroups * 100 / totalAttrGroups,
                    callState.UserState, scannerResponse);
                // Handlers run synchronously on this thread, before the group delay. The store
                // flag chooses which of the two events is raised.
                if (store)
                {
                    if (StoreAttributesProgressChanged != null)
                    {
                        StoreAttributesProgressChanged(this, eventArgs);
                    }
                }
                else if (SetAttributesProgressChanged != null)
                {
                    SetAttributesProgressChanged(this, eventArgs);
                }

                // The group delay also follows the last group, so the method returns only after
                // one extra GroupDelay.
                Thread.Sleep(scannerAttributes.GroupDelay);
            }
        }

        /// <summary>
        /// Method to switch the host mode of a local scanner, by the id it has
        /// </summary>
        /// <param name="scanner">Scanner object</param>
        /// <param name="hostMode">Scanner mode string, such as SNAPI</param>
        /// <returns>True or false for success or failure</returns>
        internal bool SwitchHostMode(IScanner scanner, string hostMode)
        {
            // Uses scanner.Id directly instead of scannerIdCollection, so the Id must already hold
            // the CoreScanner id. hostMode is translated through modeSynapseMap before being sent
            // as the string argument.
            string inXml = string.Format("<inArgs><scannerID>{0}</scannerID><cmdArgs><arg-string>{1}</arg-string>" +
                "<arg-bool>TRUE</arg-bool><arg-bool>FALSE</arg-bool></cmdArgs></inArgs>", scanner.Id, modeSynapseMap[hostMode]);
            string outXml;
            int status;

            this.InvokeCoreScannerExecCommand(6200, ref inXml, out outXml, out status, true);

            // Only a zero status counts as success. The -1 left after a failed COM call returns
            // false.
            return (status == 0);
        }

        /// <summary>
        /// Method to invoke coreScanner exec command
        /// </summary>
        /// <param name="opcode">Operation Code</param>
        /// <param name="cmdXml">String reference for in arg xml/param>
        /// <param name="respXml">Out string</param>
        /// <param name="status">Out status code</param>
        /// <param name="retry">Flag to indicate retry operation. If set to true, the method 
        /// will retry the operation once instance of core scanner is recreated</param>
        /// <exception cref="System.Exception"/>
        internal void InvokeCoreScannerExecCommand(int opcode, ref string cmdXml, out string respXml, out int status, bool retry)
        {
            // Central wrapper for every ExecCommand call in this class. It logs the in-arg, makes
            // the call and absorbs exceptions. An exception from ExecCommand itself never reaches
            // the caller, who sees only the status.
            Log(3, string.Format("InvokeCoreScannerExecCommand opcode:{0}, inXml:{1}", opcode, cmdXml));

            bool sessionOpened = false;
            respXml = string.Empty;
            // The defaults are what the caller gets when no call succeeds: an empty response and
            // status -1.
            status = -1;

            int retryCount = 0;
            int retryLimit = 1;

            // Loop trace with retry true: the first call throws InvalidComObjectException, so
            // InitCoreScanner runs and retryCount becomes 1, and 1 <= 1 loops again. If the second
            // call also throws, retryCount becomes 2 and the loop ends. That makes at most two
            // attempts and two reinitialisations.
            do
            {
                try
                {
                    this.coreScanner.ExecCommand(opcode, ref cmdXml, out respXml, out status);
                    Log(3, string.Format("Response of CoreScanner.ExecCommand status:{1} outXml:{0}", respXml, status));
                    sessionOpened = true;
                }
                catch (Exception ex)
                {
                    // With retry false, any exception ends the attempt at once. With retry true,
                    // only an InvalidComObjectException leads to recreating the COM object and
                    // calling again; other exceptions end the loop.
                    if (retry == false)
                    {
                        break;
                    }
                    else
                    {
                        if (ex is System.Runtime.InteropServices.InvalidComObjectException)
                        {
                            this.InitCoreScanner();
                        }
                        else
                        {
                            break;
                        }
                        retryCount++;
                    }
                }
            }
            while (!sessionOpened && retryCount <= retryLimit);
        }

        /// <summary>
        /// Method to invoke coreScanner getScanners method
        /// </summary>
        /// <param name="numScanners">Out variable to return number of scanners</param>
        /// <param name="scannerIDs">From CoreScanner interface definition</param>
        /// <param name="scannersXml">Out variable to return scanners xml</param>
        /// <param name="status">Out variable to return operation status</param>
        /// <exception cref="System.Exception"/>
        internal void InvokeCoreScannerGetScanners(out short numScanners, int[] scannerIDs, out string scannersXml, out int status)
        {
            // Same retry loop as InvokeCoreScannerExecCommand, except that there is no retry flag,
            // so an InvalidComObjectException always triggers a reinitialisation. numScanners is
            // preset to 0, so a failed call reports no scanners to loops over the id buffer.
            bool sessionOpened = false;
            scannersXml = string.Empty;
            status = -1;
            numScanners = 0;

            int retryCount = 0;
            int retryLimit = 1;

            do
            {
                try
                {
                    this.coreScanner.GetScanners(out numScanners, scannerIDs, out scannersXml, out status);
                    sessionOpened = true;
                }
                catch (Exception ex)
                {
                    if (ex is System.Runtime.InteropServices.InvalidComObjectException)
                    {
                        this.InitCoreScanner();
                    }
                    else
                    {
                        break;
                    }
                    retryCount++;
                }
            }
            while (!sessionOpened && retryCount <= retryLimit);

            // Logged once after the loop, so a failed call logs status -1 and an empty XML.
            Log(3, string.Format("Response of coreScanner.GetScanners  status:{0}, scannersXml:{1} ", status, scannersXml));
        }


        /// <summary>
        /// Eventing method for coreScanner object to signal pnp
        /// event to this service
        /// </summary>
        /// <param name="eventType"
        /// Type of event
        /// </param>
        /// <param name="pnpData"
        /// Data related to the event
        /// </param>
        /// /// <exception cref="System.Exception"/>
        internal void CoreScannerPnPEventOccurred(Int16 eventType, ref string pnpData)
        {
            // Pnp callback. It first builds per-scanner discovery args, then classifies found
            // cordless devices, adds them to the topology, and finally routes each arg either to
            // the discovery queue or to a host-mode switching thread. Parse errors thrown by
            // CreateDiscoveryArgs are not caught here.
            Log(4, string.Format("pnp event received:\n{0}", pnpData));
            List<DiscoveryArgs> discoveryArgList;

            if (CreateDiscoveryArgs(pnpData, eventType, out discoveryArgList))
            {
                // devs collects found scanners of every type except SCANNER_HIDKB and
                // SCANNER_IBMTT, so only those types reach PopulateTopology.
                List<IScanner> devs = new List<IScanner>();
                if (discoveryArgList != null)
                {
                    foreach (DiscoveryArgs discoveryArg in discoveryArgList)
                    {
                        if (discoveryArg.Status == DiscoveryStatusValues.DeviceFound)
                        {
                            foreach (IScanner scanner in discoveryArg.Scanners)
                            {
                                Scanner foundScanner = (Scanner)scanner;
                                if (foundScanner.ScannerType != SCANNER_HIDKB && foundScanner.ScannerType != SCANNER_IBMTT)
                                {
                                    // Scanners already marked 2 are not queried again. For the
                                    // others, the device class attribute is read. A successful
                                    // response containing "cordless" gives 1 if it also contains
                                    // "base", otherwise 2; both matches ignore case. A failed read
                                    // leaves BluetoothState unchanged.
                                    if (foundScanner.BluetoothState != 2)
                                    {
                                        string respXml = string.Empty;
                                        string inXml = string.Format(ATTRIB_LIST_DEVICE_CLASS, foundScanner.Id);
                                        int status;
                                        this.InvokeCoreScannerExecCommand(OP_RSM_ATTR_GET, ref inXml, out respXml, out status, true);
                                        if ((status == 0) && respXml.ToLower().Contains("cordless"))
                                        {
                                            if (respXml.ToLower().Contains("base"))
                                            {
                                                foundScanner.BluetoothState = 1;
                                                inXml = string.Format("<inArgs><scannerID>{0}</scannerID></inArgs>", foundScanner.Id);
                                                // Extended topology is requested for a base, using
                                                // the same CoreScanner id.
                                                this.InvokeCoreScannerExecCommand(OP_GET_DEVICE_TOPOLOGY_EX, ref inXml, out respXml, out status, true);
                                            }
                                            else
                                            {
                                                foundScanner.BluetoothState = 2;
                                            }
                                        }
                                    }
                                    // prepare list of scanners to populate topology
                                    devs.Add(foundScanner);
                                }
                            }
                        }
                    }
                }

                if (devs.Count > 0)
                {
                    // any new device found it will added to scannerCollection and updates topology
                    this.PopulateTopology(ref devs);
                }

                // Routing happens under discoveryEventQueueSync, so queue order and
                // switchingInProgressDictionary stay consistent with other producers. Args that
                // are not device-found, or that arrive while coreScannerAutoSwitching is off, fall
                // through to the enqueue at the bottom.
                if (discoveryArgList != null)
                {
                    lock (discoveryEventQueueSync)
                    {
                        foreach (DiscoveryArgs discoveryArg in discoveryArgList)
                        {
                            // Start scanner switching if required
                            if (discoveryArg.Status == DiscoveryStatusValues.DeviceFound && coreScannerAutoSwitching)
                            {
                                // CreateDiscoveryArgs puts exactly one scanner into each arg, so
                                // index 0 is the scanner.
                                Scanner scanner = (Scanner)discoveryArg.Scanners[0];
                                // A scanner with a parent is never switched. Any switching entry
                                // is dropped and the event is queued at once. The 100 ms pause
                                // after each enqueue happens while the lock is still held.
                                if (scanner.ParentScannerID > 0)
                                {
                                    // if scanner already added for switching
                                    if (switchingInProgressDictionary.ContainsKey(scanner.Id))
                                    {
                                        switchingInProgressDictionary.Remove(scanner.Id);
                                    }
                                    discoveryEventQueue.Enqueue(discoveryArg);
                                    Log(4, string.Format("Enqued DiscoveryArg for scanner model:{0}, serial:{1}", discoveryArg.Scanners[0].Model, discoveryArg.Scanners[0].SerialNumber));
                                    discoveryEventNotifier.Set();
                                    Thread.Sleep(100);
                                    continue;
                                }
                                // Ids in AutoSwitchExceptionScannerIDList skip the switching logic
                                // and fall through to the enqueue. For the others,
                                // switchingInProgressDictionary holds a bit set per id, and each
                                // SWITCHING_ flag records a stage already reached.
                                if (!this.AutoSwitchExceptionScannerIDList.Contains(scanner.Id))
                                {
                                    // if scanner already added for switching
                                    if (!switchingInProgressDictionary.ContainsKey(scanner.Id))
                                    {
                                        switchingInProgressDictionary.Add(scanner.Id, 0);
                                    }
                                    // Branches that start switchToRSMAsync or reboot the device
                                    // end with continue, so that pnp event is not queued. The
                                    // scanner is expected to show up again through a later pnp
                                    // event.
                                    if (scanner.ScannerType == SCANNER_HIDKB)
                                    {
                                        switchingInProgressDictionary[scanner.Id] |= SWITCHING_HIDKB;
                                        // HID device is re-enumerated on switch, requesting auto switch using 
                                        // discovery event will result in loss of action. so for HID device
                                        // start switching context in a new seperate thread
                                        Thread switchSessionThread = new Thread(new ParameterizedThreadStart(switchToRSMAsync));
                                        // Background threads do not keep the process alive. Each
                                        // thread receives the Scanner object as its parameter.
                                        switchSessionThread.IsBackground = true;
                                        switchSessionThread.Start(scanner);
                                        continue;
                                    }
                                    else if (scanner.ScannerType == SCANNER_IBMHID)
                                    {
                                        // An IBMHID scanner with a BluetoothState above 0 is not
                                        // switched and is queued straight away.
                                        if (scanner.BluetoothState > 0)
                                        {
                                            switchingInProgressDictionary.Remove(scanner.Id);
                                            discoveryEventQueue.Enqueue(discoveryArg);
                                            Log(4, string.Format("Enqued DiscoveryArg for scanner model:{0}, serial:{1}", discoveryArg.Scanners[0].Model, discoveryArg.Scanners[0].SerialNumber));
                                            discoveryEventNotifier.Set();
                                            Thread.Sleep(100);
                                            continue;
                                        }
                                        else
                                        {
                                            // IBMHID trace: on the first event the flags are 0, so
                                            // SWITCHING_OPOS is set and a thread starts. On a
                                            // later event with SWITCHING_SNAPI_ERROR set but no
                                            // SWITCHING_REBOOT, the device is rebooted and
                                            // SWITCHING_REBOOT is set. On the next event REBOOT is
                                            // present, so the entry is removed and the event is
                                            // queued.
                                            if (switchingInProgressDictionary[scanner.Id] == 0)
                                            {
                                                switchingInProgressDictionary[scanner.Id] |= SWITCHING_OPOS;
                                                // Start SNAPI mode switching only. Follow on process SSI will be done on response of SNAPI switch
                                                Thread switchSessionThread = new Thread(new ParameterizedThreadStart(switchToRSMAsync));
                                                switchSessionThread.IsBackground = true;
                                                switchSessionThread.Start(scanner);
                                                continue;
                                            }
                                            else if ((switchingInProgressDictionary[scanner.Id] & SWITCHING_SNAPI_ERROR) == SWITCHING_SNAPI_ERROR)
                                            {
                                                if ((switchingInProgressDictionary[scanner.Id] & SWITCHING_REBOOT) != SWITCHING_REBOOT)
                                                {
                                                    this.RebootDevice(scanner);
                                                    // now wait for pnp event which is expected after reboot.
                                                    switchingInProgressDictionary[scanner.Id] |= SWITCHING_REBOOT;
                                                    continue;
                                                }
                                            }
                                            // Any IBMHID state not handled above clears the entry
                                            // and lets the event be queued.
                                            switchingInProgressDictionary.Remove(scanner.Id);
                                        }
                                    }
                                    else if (scanner.ScannerType == SCANNER_SNAPI)
                                    {
                                        //RSMClientComponentSetup0004597: Return SNAPI pnp disc notification if scanner had switched to SNAPI automatically in response to SNAPI scanner connection event.
                                        //After received connection event, the switch startes without sending disconnection event and then switching completed.  
                                        if (scanner.BluetoothState > 0 && scanner.SerialNumber != string.Empty && scanner.Model != string.Empty)
                                        {
                                            switchingInProgressDictionary.Remove(scanner.Id);
                                            discoveryEventQueue.Enqueue(discoveryArg);
                                            Log(4, string.Format("Enqued DiscoveryArg for scanner model:{0}, serial:{1}", discoveryArg.Scanners[0].Model, discoveryArg.Scanners[0].SerialNumber));
                                            discoveryEventNotifier.Set();
                                            Thread.Sleep(100);
                                            continue;
                                        }
                                        else
                                        {
                                            // The entry already exists, since it was added above
                                            // for every non-exempt id.
                                            switchingInProgressDictionary[scanner.Id] |= SWITCHING_SNAPI;
                                            // Both serial and model empty sets
                                            // SWITCHING_SNAPI_ERROR and starts a switching thread.
                                            // If only one of them is empty, the entry is removed
                                            // and the event is queued.
                                            if (scanner.SerialNumber == string.Empty && scanner.Model == string.Empty)
                                            {
                                                switchingInProgressDictionary[scanner.Id] |= SWITCHING_SNAPI_ERROR;
                                                // Start SSI mode switching
                                                Thread switchSessionThread = new Thread(new ParameterizedThreadStart(switchToRSMAsync));
                                                switchSessionThread.IsBackground = true;
                                                switchSessionThread.Start(scanner);
                                                continue;
                                            }
                                            else
                                            {
                                                switchingInProgressDictionary.Remove(scanner.Id);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Any other scanner type always gets a switching thread
                                        // instead of a queued event.
                                        Thread switchSessionThread = new Thread(new ParameterizedThreadStart(switchToRSMAsync));
                                        switchSessionThread.IsBackground = true;
                                        switchSessionThread.Start(scanner);
                                        continue;
                                    }
                                }
                            }

                            // Shared exit for every arg that was not diverted. The arg is queued,
                            // the consumer's notifier is signalled, and the thread pauses 100 ms
                            // while still inside the lock.
                            discoveryEventQueue.Enqueue(discoveryArg);
                            Log(4, string.Format("Enqued DiscoveryArg for scanner model:{0}, serial:{1}", discoveryArg.Scanners[0].Model, discoveryArg.Scanners[0].SerialNumber));
                            discoveryEventNotifier.Set();
                            Thread.Sleep(100);
                        }
                    }
                    // Yields the rest of this thread's time slice after the lock is released.
                    Thread.Sleep(0);
                }
            }
        }

        /// <summary>
        /// Eventing method for coreScanner object to signal barcode
        /// event to this service
        /// </summary>
        /// <param name="eventType"
        /// Type of event
        /// </param>
        /// <param name="pscanData"
        /// Data related to the event
        /// </param>
        internal void CoreScannerBarcodeEventOccurred(Int16 eventType, ref string pscanData)
        {
            // Barcode callback that turns the driver XML into BarcodeDataArgs and hands it to the
            // barcode consumer.
            Log(4, string.Format("barcode event received:\n{0}", pscanData));

            BarcodeDataArgs barcodeDataEventArg = null;

            if (CreateBarcodeDataArgs(pscanData, out barcodeDataEventArg))
            {
                // CreateBarcodeDataArgs returns true with a null arg when the XML has no scanner
                // id, so both checks are needed.
                if (barcodeDataEventArg != null)
                {
                    lock (barcodeDataEventQueueSync)
                    {
                        barcodeDataEventQueue.Enqueue(barcodeDataEventArg);
                        Log(4, string.Format("Enqued Barcode data for scanner model:{0}, serial:{1}", barcodeDataEventArg.Scanner.Model, barcodeDataEventArg.Scanner.SerialNumber));
                        barcodeDataEventNotifier.Set();
                    }
                    // The short sleep comes after the lock is released.
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Eventing method for coreScanner object to signal image event
        /// to this service
        /// </summary>
        /// <param name="eventType"
        /// Type of event
        /// </param>
        /// <param name="size">Size of imgage</param>
        /// <param name="imageFormat">Image format code</param>
        /// <param name="sfImageDataObj">image data as object</param>
        /// <param name="pScannerData">data related to event as xml</param>
        internal void CoreScannerImageEventOccured(Int16 eventType, Int32 size, Int16 imageFormat, ref object sfImageDataObj, ref string pScannerData)
        {
            // Image callback. Only IMAGE_COMPLETE events are handled; other event types are logged
            // and dropped.
            Log(4, string.Format("image event received:\n{0}", imageFormat.ToString()));

            BarcodeDataArgs imageDataEventArg = null;

            if (eventType == IMAGE_COMPLETE)
            {
                // The COM data object is treated as an array and copied element by element into a
                // byte array of the same length.
                Array data = (Array)sfImageDataObj;
                long len = data.LongLength;
                byte[] imgBytes = new byte[len];
                data.CopyTo(imgBytes, 0);
                // After Write, the stream's position sits at the end of the written bytes when it
                // is handed on inside BarcodeDataArgs.
                MemoryStream imageData = new MemoryStream();
                imageData.Write(imgBytes, 0, imgBytes.Length);

                if (CreateBarcodeDataArgs(imageFormat, imageData, pScannerData, out imageDataEventArg))
                {
                    if (imageDataEventArg != null)
                    {
                        // Images share the barcode queue and notifier, so consumers see barcodes
                        // and images in arrival order.
                        lock (barcodeDataEventQueueSync)
                        {
                            barcodeDataEventQueue.Enqueue(imageDataEventArg);
                            Log(4, string.Format("Enqued Image data for scanner model:{0}, serial:{1}", imageDataEventArg.Scanner.Model, imageDataEventArg.Scanner.SerialNumber));
                            barcodeDataEventNotifier.Set();
                        }
                        Thread.Sleep(1);
                    }
                }
            }
        }

        /// <summary>
        /// Eventing method for coreScanner object to signal RMD event occurrences.
        /// For a scanner firmware update request, the scanner will send event
        /// as firmware update is progressed
        /// </summary>
        /// <param name="eventType"
        /// Type of event
        /// </param>
        /// <param name="rmdData"
        /// RMD data related to the event
        /// </param>
        /// <returns>None</returns>
        internal void CoreScannerScanRmdEventOccurred(Int16 eventType, ref string rmdData)
        {
            // RMD callback for firmware-update progress. GetFirmwareUpdateState updates the shared
            // state held in FirmwareUpdateStateCollection, and that state can tell this method to
            // skip the event.
            Log(5, string.Format("Firmware update event received:\n{0}", rmdData));
            FirmwareUpdateState fwupState;
            bool ignoreEvent;

            if (GetFirmwareUpdateState(rmdData, out fwupState, out ignoreEvent))
            {
                if (!ignoreEvent)
                {
                    // The queue receives fwupState.Clone() rather than the shared object, which
                    // later events keep updating.
                    FirmwareUpdateState clone = (FirmwareUpdateState)fwupState.Clone();
                    lock (fwUpdateEventQueueSync)
                    {
                        fwUpdateEventQueue.Add(clone);
                        fwUpdateEventNotifier.Set();
                    }
                }
            }
        }
        /// <summary>
        /// Method to parse rmdXml and update OS specific firmware update
        /// state data to create appropriate response that RSM expects from service
        /// </summary>
        /// <param name="rmdXml">Rmd data from corescanner driver in Xml string format</param>
        /// <param name="fwupState">Firmware update state out variable</param>
        /// <param name="ignoreEvent">Firmware update state to ignore updates</param>
        /// <returns>True or false</returns>
        internal bool GetFirmwareUpdateState(string rmdXml, out FirmwareUpdateState fwupState, out bool ignoreEvent)
        {
            // Expects the scanner id element, followed directly by the arg-xml element, whose
            // first child names the event. Model and serial come next, in that order. The reader
            // moves step by step, so reordering those elements makes the lookup fail.
            // Whitespace-only nodes are skipped by the Significant setting.
            fwupState = null;
            ignoreEvent = false;
            XmlTextReader reader = new XmlTextReader(new StringReader(rmdXml));
            reader.WhitespaceHandling = WhitespaceHandling.Significant;
            string scanID = string.Empty;
            string scnModel = string.Empty;
            string scnSerial = string.Empty;
            FirmwareUpdateStateValues updateState = FirmwareUpdateStateValues.Invalid;
            try
            {
                if (reader.ReadToFollowing(TAG_NAME_SCANNERID))
                {
                    // ReadInnerXml moves the reader past the id element, so the name check below
                    // tests the node directly after it.
                    scanID = reader.ReadInnerXml().Trim();
                }

                int scannerIdValue;
                // A missing or non-numeric id returns false, and the event is ignored.
                if (!int.TryParse(scanID, out scannerIdValue))
                {
                    return false;
                }

                if (reader.Name != TAG_NAME_ARGXML)
                {
                    return false;
                }

                // Moves onto the first child of arg-xml. Its element name picks the state, and an
                // unknown name leaves Invalid.
                reader.Read();
                switch (reader.Name)
                {
                    case TAG_NAME_FU_SESS_START:
                        updateState = FirmwareUpdateStateValues.SessionStarted;
                        break;
                    case TAG_NAME_FU_DL_START:
                        updateState = FirmwareUpdateStateValues.DownloadStarted;
                        break;
                    case TAG_NAME_FU_DL_PROG:
                        updateState = FirmwareUpdateStateValues.DownloadInProgress;
                        break;
                    case TAG_NAME_FU_DL_END:
                        updateState = FirmwareUpdateStateValues.DownloadEnded;
                        break;
                    case TAG_NAME_FU_SESS_END:
                        updateState = FirmwareUpdateStateValues.SessionEnded;
                        break;
                    case TAG_NAME_FU_SESS_INFO:
                        updateState = FirmwareUpdateStateValues.Error;
                        break;
                    default:
                        break;
                }
                // Each Read steps to the next node. A model or serial that is missing at that
                // position stays empty, and the lookup below then fails.
                reader.Read();
                if (reader.Name == TAG_NAME_MODEL)
                {
                    scnModel = reader.ReadString().Trim();
                }
                reader.Read();
                if (reader.Name == TAG_NAME_SERIAL)
                {
                    scnSerial = reader.ReadString().Trim();
                }

                // The key is built from model and serial the same way scanner.Key was when
                // UpdateFirmwareInLocalScanner registered the state. Events for updates not
                // started there return false.
                if (!FirmwareUpdateStateCollection.Instance().GetValue(Scanner.CreateKey(scnModel, scnSerial), out fwupState))
                {
                    return false;
                }

                // The previous state is captured before being overwritten. The new state is stored
                // even when it is Invalid.
                FirmwareUpdateStateValues prevState = fwupState.State;
                fwupState.State = updateState;
                IScanner scanner = fwupState.Scanner;
                string tempVal;
                switch (fwupState.State)
                {
                    case FirmwareUpdateStateValues.SessionStarted:
                        // The block count of the whole session comes from the max-count element. A
                        // non-numeric value throws and is caught below, so the method returns
                        // false after State has already changed.
                        if (reader.ReadToFollowing(TAG_NAME_FU_MAX_COUNT))
                        {
                            tempVal = reader.ReadInnerXml();
                            if (!string.IsNullOrEmpty(tempVal))
                            {
                                fwupState.TotalBlocks = Int32.Parse(tempVal);
                            }
                        }
                        scanner.Properties[FWUP_STATUS] = FU_STATUS_SS_STARTED;
                        break;
                    case FirmwareUpdateStateValues.DownloadStarted:
                        // Each download start counts one more component.
                        fwupState.CompCount++;
                        scanner.Properties[FWUP_STATUS] = FU_STATUS_DL_STARTED;
                        break;
                    case FirmwareUpdateStateValues.DownloadInProgress:
                        // Progress that follows an abort is still parsed into the state, but the
                        // event is not queued.
                        if (prevState == FirmwareUpdateStateValues.Aborted)
                            ignoreEvent = true;
                        if (reader.ReadToFollowing(TAG_NAME_FU_SOFT_COMP))
                        {
                            tempVal = reader.ReadInnerXml();
                            int componentIndex = -1;
                            if (!string.IsNullOrEmpty(tempVal))
                            {
                                componentIndex = Int32.Parse(tempVal);
                                int progressValue = 0;
                                // The progress element must directly follow the component index,
                                // because ReadInnerXml leaves the reader on the next sibling.
                                if (reader.Name == TAG_NAME_FU_PROGRESS)
                                {
                                    tempVal = reader.ReadInnerXml();
                                    if (!string.IsNullOrEmpty(tempVal))
                                    {
                                        progressValue = Int32.Parse(tempVal);
                                        if (componentIndex == 0)
                                        {
                                            // For component 0 the progress is the total directly,
                                            // and FWUP_STATUS is not changed.
                                            fwupState.DownloadedBlocks = progressValue;
                                        }
                                        else
                                        {
                                            // The total adds the sizes of all earlier components
                                            // to the current progress. Example: CompSizes[0]=120,
                                            // CompSizes[1]=80, component 2 and progress 30 give
                                            // 120+80+30 = 230 blocks. An index beyond CompSizes
                                            // throws and is caught below.
                                            int downloadCount = 0;
                                            for (int j = 0; j < componentIndex; j++)
                                            {
                                                downloadCount += fwupState.CompSizes[j];
                                            }
                                            downloadCount += progressValue;
                                            fwupState.DownloadedBlocks = downloadCount;
                                            scanner.Properties[FWUP_STATUS] = FU_STATUS_DL_PROGRESS;
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    case FirmwareUpdateStateValues.DownloadEnded:
                        if (reader.ReadToFollowing(TAG_NAME_FU_SOFT_COMP))
                        {
                            tempVal = reader.ReadInnerXml();
                            int componentIndex = -1;
                            if (!string.IsNullOrEmpty(tempVal))
                            {
                                componentIndex = Int32.Parse(tempVal);
                                int fwupSize = 0;
                                if (reader.Name == TAG_NAME_FU_SIZE)
                                {
                                    tempVal = reader.ReadInnerXml();
                                    if (!string.IsNullOrEmpty(tempVal))
                                    {
                                        fwupSize = Int32.Parse(tempVal);
                                        // Recording each component's size here is what lets later
                                        // progress events for higher components compute a running
                                        // total.
                                        fwupState.CompSizes[componentIndex] = fwupSize;
                                        scanner.Properties[FWUP_STATUS] = FU_STATUS_DL_ENDED;
                                    }
                                }
                            }
                        }
                        break;
                    case FirmwareUpdateStateValues.SessionEnded:
                        // An end or error event for a state with no earlier event, that is Invalid
                        // before this one, is not queued. The error case is still logged.
                        if (prevState == FirmwareUpdateStateValues.Invalid)
                            ignoreEvent = true;
                        else
                            scanner.Properties[FWUP_STATUS] = FU_STATUS_SS_ENDED;
                        break;
                    case FirmwareUpdateStateValues.Error:
                        if (prevState == FirmwareUpdateStateValues.Invalid)
                            ignoreEvent = true;
                        Log(1, fwupState);
                        break;
                    default:
                        break;
                }

                // always check for status for confirmation
                if (reader.Name != "status")
                {
                    reader.ReadToFollowing("status");
                }
                tempVal = reader.ReadInnerXml();
                if (!string.IsNullOrEmpty(tempVal))
                {
                    int statusCode = Int32.Parse(tempVal);
                    fwupState.Status = this.TranslateCoreScannerStatus(statusCode, ref scanner);
                }
            }
            catch (Exception ex)
            {
                // Any parse failure returns false. Fields changed before the exception, such as
                // State, stay changed in the shared entry.
                Log(1, ex);
                Log(1, fwupState);
                return false;
            }
            Log(5, fwupState);
            return true;
        }

        /// <summary>
        /// Method to create discovery event data in RSM format
        /// </summary>
        /// <param name="pnpXml">Scanner information from driver in xml string format</param>
        /// <param name="discoveryArgList">Out DiscoveryArgs for rest of the service's device processing</param>
        /// <returns>true or false</returns>
        internal bool CreateDiscoveryArgs(string pnpXml, Int16 eventType, out List<DiscoveryArgs> discoveryArgList)
        {
            // The list is created before parsing, so callers always get a non-null list. LoadXml
            // throws on malformed XML, and nothing in this method catches it.
            discoveryArgList = new List<DiscoveryArgs>();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(pnpXml);
            string status = string.Empty;
            List<IScanner> scannerList = new List<IScanner>();
            string scannerId = string.Empty;

            // Visits every scanner element at any depth, so cradles and the cordless scanners
            // nested inside them each produce their own entry.
            foreach (XmlNode scannerNode in xmlDoc.SelectNodes("//scanner"))
            {
                string parentID = string.Empty; 
                string scannerType = string.Empty;
                string pnpEventType = string.Empty;
                // The scanner id, model and serial elements are required. A missing one throws a
                // null reference exception out of this method.
                scannerId = scannerNode[TAG_NAME_SCANNERID].InnerText;
                if (scannerNode.Attributes[ATTRIB_SCNR_TYPE] != null)
                    scannerType = scannerNode.Attributes[ATTRIB_SCNR_TYPE].InnerText;
                string model = scannerNode[TAG_NAME_MODEL].InnerText;
                string serial = scannerNode[TAG_NAME_SERIAL].InnerText;
                if (scannerNode[TAG_NAME_PNP] != null)
                    pnpEventType = scannerNode[TAG_NAME_PNP].InnerText;
                // A scanner nested inside another scanner element takes its parent's id from that
                // element's scannerID child.
                if (scannerNode.ParentNode.SelectSingleNode(TAG_NAME_SCANNERID) != null)
                    parentID = scannerNode.ParentNode.SelectSingleNode(TAG_NAME_SCANNERID).InnerText;

                int scnid;
                if (!string.IsNullOrEmpty(scannerId))
                {
                    // One non-numeric id aborts the whole event with false, before
                    // scannerIdCollection is touched.
                    if (!Int32.TryParse(scannerId, out scnid))
                    {
                        return false;
                    }
                    Scanner scanner = new Scanner(RsmCommunicationManager.LOCALHOST, serial, model);
                    /*Check if scanner is being dicscovered or lost, device arrival events also contain PNP_STATUS 0 
                     * but for cordless scanners hence we special handle that*/
                    if (string.IsNullOrEmpty(pnpEventType) || pnpEventType == "1" || (pnpEventType == "0" && eventType == SCANNER_ATTACHED))
                    {
                        scanner.Id = scnid;
                        scanner.ScannerType = scannerType;
                        // The parent link is set only when the parent was listed earlier in the
                        // document and so is already in scannerList.
                        if (!string.IsNullOrEmpty(parentID))
                        {
                            if (scannerList.Find(s => s.Id.ToString() == parentID) != null)
                            {
                                scanner.ParentScannerID = scannerList.Find(s => s.Id.ToString() == parentID).Id;
                            }
                        }
                        scannerList.Add(scanner);
                    }
                }
            }

            // One status element covers the whole event. "1" marks every listed scanner as found;
            // any other value marks them all lost. A missing status element throws.
            status = xmlDoc.SelectSingleNode("//status").InnerText;

            // add entry to DiscoveryArg list. 
            // for sub-scanners add separate entries to create seperate events
            foreach (IScanner scanner in scannerList)
            {
                DiscoveryStatusValues discStatusVal;
                if (status == "1")
                {
                    discStatusVal = DiscoveryStatusValues.DeviceFound;
                    // Found scanners are added to scannerIdCollection, and lost ones are removed
                    // from it. This is the only path in this class that keeps the id map used by
                    // the command methods up to date.
                    this.scannerIdCollection.AddScannerId(scanner, scanner.Id);
                }
                else
                {
                    discStatusVal = DiscoveryStatusValues.DeviceLost;
                    this.scannerIdCollection.RemoveScannerId(scanner);
                }

                // Each scanner gets its own DiscoveryArgs holding a one-element array, so
                // sub-scanners raise separate events.
                Scanner[] scnrArr = new Scanner[1];
                scnrArr[0] = (Scanner)scanner;
                discoveryArgList.Add(new DiscoveryArgs(discStatusVal, scnrArr));
            }
            return true;
        }

        /// <summary>
        /// Method to create ScannerNotificationEventArgs for discovery event
        /// in RSM format
        /// </summary>
        /// <param name="pscanData">Scanner information from driver in xml string format</param>
        /// <param name="argScannerNotification">Out ScannerNotificationEventArgs for rest of the service's device processing</param>
        /// <returns>true or false</returns>
        private bool CreateScannerNotificationArgs(string pscanData, Int16 notificationType, out ScannerNotificationEventArgs argScannerNotification)
        {
            // Every &#x3; character reference is removed before parsing. XML 1.0 does not allow a
            // reference to that control character, and XmlTextReader would otherwise reject the
            // text.
            pscanData = pscanData.Replace("&#x3;", string.Empty);
            XmlTextReader reader = new XmlTextReader(new StringReader(pscanData));
            reader.WhitespaceHandling = WhitespaceHandling.Significant;
            argScannerNotification = null;
            int scanID = 0;
            string idString = string.Empty;
            try
            {
                // Without a scannerID element the method returns true with a null arg. A
                // non-numeric id returns false, and so does any parse error.
                if (reader.ReadToFollowing(TAG_NAME_SCANNERID))
                {
                    idString = reader.ReadString().Trim();
                    if (int.TryParse(idString, out scanID))
                    {
                        argScannerNotification = new ScannerNotificationEventArgs(scanID, notificationType);
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Method to create BarcodeDataArgs event object in RSM format
        /// </summary>
        /// <param name="pscanData">Barcode information from driver in xml string format</param>
        /// <param name="argBarcodeData">Out BarcodeDataArgs for rest of the service's device processing</param>
        /// <returns>true or false</returns>
        private bool CreateBarcodeDataArgs(string pscanData, out BarcodeDataArgs argBarcodeData)
        {
            // Returns true with a null arg when no scanner id is present. Returns false for a
            // non-numeric id or barcode type, or for a parse error.
            XmlTextReader reader = new XmlTextReader(new StringReader(pscanData));
            reader.WhitespaceHandling = WhitespaceHandling.Significant;
            argBarcodeData = null;
            string scannerId = string.Empty;
            string model = string.Empty;
            string serial = string.Empty;
            string barcodeType = string.Empty;
            string barcodeData = string.Empty;
            string rawData = string.Empty;
            try
            {
                if (reader.ReadToFollowing(TAG_NAME_SCANNERID))
                {
                    scannerId = reader.ReadString().Trim();
                }

                // After the id, every later start element is checked regardless of order. A
                // repeated tag overwrites the earlier value, and absent tags leave empty strings.
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        if (reader.Name == TAG_NAME_MODEL)
                        {
                            model = reader.ReadString().Trim();
                        }
                        if (reader.Name == TAG_NAME_SERIAL)
                        {
                            serial = reader.ReadString().Trim();
                        }
                        if (reader.Name == TAG_NAME_DATATYPE)
                        {
                            barcodeType = reader.ReadString().Trim();
                        }
                        if (reader.Name == TAG_NAME_DATALABEL)
                        {
                            barcodeData = reader.ReadString().Trim();
                        }
                        if (reader.Name == TAG_NAME_RAWDATA)
                        {
                            rawData = reader.ReadString().Trim();
                        }
                    }
                }

                if (!string.IsNullOrEmpty(scannerId))
                {
                    int scnrID;
                    if (!Int32.TryParse(scannerId, out scnrID))
                    {
                        return false;
                    }
                    int btype;
                    // The data type element is required. Its absence leaves an empty string, which
                    // fails to parse and makes the method return false.
                    if (!Int32.TryParse(barcodeType, out btype))
                    {
                        return false;
                    }
                    Scanner scanner = new Scanner(RsmCommunicationManager.LOCALHOST, serial, model);
                    scanner.Id = scnrID;
                    argBarcodeData = new BarcodeDataArgs(1, scanner, btype, barcodeData, rawData);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to create BarcodeDataArgs event object in RSM format
        /// </summary>
        /// <param name="pscanData">Barcode information from driver in xml string format</param>
        /// <param name="argBarcodeData">Out BarcodeDataArgs for rest of the service's device processing</param>
        /// <returns>true or false</returns>
        private bool CreateBarcodeDataArgs(Int16 imageFormat, MemoryStream imageMemoryStream, string pScannerData, out BarcodeDataArgs argImageData)
        {
            // Image variant of the parser. It reads only id, model and serial, and wraps the given
            // stream and format code into BarcodeDataArgs. It uses the same true-with-null result
            // when no id is found.
            XmlTextReader reader = new XmlTextReader(new StringReader(pScannerData));
            reader.WhitespaceHandling = WhitespaceHandling.Significant;
            argImageData = null;
            string scannerId = string.Empty;
            string model = string.Empty;
            string serial = string.Empty;
            try
            {
                if (reader.ReadToFollowing(TAG_NAME_SCANNERID))
                {
                    scannerId = reader.ReadString().Trim();
                }

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        if (reader.Name == TAG_NAME_MODEL)
                        {
                            model = reader.ReadString().Trim();
                        }
                        if (reader.Name == TAG_NAME_SERIAL)
                        {
                            serial = reader.ReadString().Trim();
                        }
                    }
                }

                if (!string.IsNullOrEmpty(scannerId))
                {
                    int scnrID;
                    if (!Int32.TryParse(scannerId, out scnrID))
                    {
                        return false;
                    }
                    Scanner scanner = new Scanner(RsmCommunicationManager.LOCALHOST, serial, model);
                    scanner.Id = scnrID;
                    argImageData = new BarcodeDataArgs(1, scanner, imageMemoryStream, imageFormat);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to query certain scanner data for given scanner
        /// </summary>
        /// <param name="scanner">Scanner object that contains pnp values</param>
        /// <returns>true or false</returns>
        internal bool GetLocalScannerDetails(ref Scanner scanner)
        {
            // The scanner must be in scannerIdCollection, otherwise the method returns false
            // without sending anything.
            int scannerId;
            if (this.scannerIdCollection.GetScannerId(scanner, out scannerId))
            {
                string cmdResp = string.Empty;
                // ScannerType is saved now because the scanner variable is replaced below by a new
                // object built from the attribute response.
                string scannerType = scanner.ScannerType;
                string cmdXml = string.Format(ATTRIB_LIST_INARG_TEMPL, scannerId);
                // Add some delay for first time connected subscanners
                if (scanner.ParentScannerID > 0)
                {
                    Thread.Sleep(6000);
                }
                int status;
                this.InvokeCoreScannerExecCommand(OP_RSM_ATTR_GET, ref cmdXml, out cmdResp, out status, true);
                // On status 117, up to two more attempts follow, after waits of 2000 ms and then
                // 4000 ms. Retrying stops early when the status becomes anything other than 117 or
                // 112, or when one call took more than 10 seconds.
                if (status == 117)
                {
                    // work around for issue in the firmware. 
                    int RETRY_COUNT = 2;
                    for (int i = 0; i < RETRY_COUNT; i++)
                    {
                        Thread.Sleep((i * 2000) + 2000);
                        DateTime datetimeFirst = DateTime.Now;
                        this.InvokeCoreScannerExecCommand(OP_RSM_ATTR_GET, ref cmdXml, out cmdResp, out status, true);
                        DateTime datetimeSecond = DateTime.Now;
                        if (!(status == 117 || status == 112))
                            break;
                        if ((datetimeSecond - datetimeFirst).TotalSeconds > 10)
                        {
                            break;
                        }
                    }
                }
                // When the status is 0, CreateScannerUsingAttributeXml replaces the caller's
                // scanner through the ref parameter. If parsing then fails, the caller's variable
                // is left null. Other fields of the old object, such as ParentScannerID, are not
                // carried over; PopulateTopologyEx sets the parent and children again from the
                // device topology.
                if (status == 0 && this.CreateScannerUsingAttributeXml(ref cmdResp, out scanner))
                {
                    scanner.ScannerType = scannerType;
                    List<IScanner> scannerList = new List<IScanner>();
                    scannerList.Add(scanner);
                    this.PopulateTopologyEx(ref scannerList);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Method to create a scanner from the response to the attribute list of ATTRIB_LIST_INARG_TEMPL
        /// </summary>
        /// <param name="attributeXml">Response of coreScanner holding the scanner id and the attributes</param>
        /// <param name="scanner">Out Scanner of this host</param>
        /// <returns>true or false</returns>
        internal bool CreateScannerUsingAttributeXml(ref string attributeXml, out Scanner scanner)
        {
            scanner = null;
            try
            {
                // Any failure, whether malformed XML, a missing attribute value or a non-numeric
                // id, is logged and returns false with a null scanner.
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(attributeXml);
                Dictionary<string, string> values = new Dictionary<string, string>();
                // Builds a map from attribute id to value. A repeated id keeps the last value.
                foreach (XmlNode attributeNode in xmlDoc.SelectNodes("//" + TAG_NAME_ATTRIBUTE))
                {
                    values[attributeNode[TAG_NAME_ATTRID].InnerText.Trim()] = attributeNode[TAG_NAME_ATTRVAL].InnerText.Trim();
                }
                // Optional attributes fall back to an empty string through this lookup.
                Func<string, string> value = id => values.ContainsKey(id) ? values[id] : string.Empty;

                // Serial and model are read with the indexer, so a missing one throws and is
                // caught below. The RSM-support flag is true exactly when the RSM version
                // attribute is non-empty.
                scanner = new Scanner(RsmCommunicationManager.LOCALHOST, values[ATTRID_SERIAL_NUM], values[ATTRID_MODEL_NUM],
                    value(ATTRID_FIRMWARE_VER), value(ATTRID_DATE_OF_MANUFACTURE), value(ATTRID_CONFIG_NAME),
                    value(ATTRID_DATE_OF_PROGRAMMING), value(ATTRID_RSM_VERSION).Length > 0);
                // The id comes from the first scannerID element anywhere in the response.
                scanner.Id = Int32.Parse(xmlDoc.SelectSingleNode("//" + TAG_NAME_SCANNERID).InnerText.Trim());
            }
            catch (Exception ex)
            {
                Log(1, ex);
                scanner = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Method to add the new scanners to the scanner collection and set their parents and children
        /// from the device topology of all local scanners
        /// </summary>
        /// <param name="scanners">Scanners found</param>
        internal void PopulateTopology(ref List<IScanner> scanners)
        {
            string inXml = GET_DEVICE_TOPOLOGY_INARG;
            string outXml;
            int status;

            // One topology request covers all local scanners. If it fails, the document stays
            // empty, SetTopology finds no node, and the scanners are still added but without
            // parent or children.
            this.InvokeCoreScannerExecCommand(OP_GET_DEVICE_TOPOLOGY, ref inXml, out outXml, out status, true);
            XmlDocument topology = new XmlDocument();
            if (status == 0)
            {
                topology.LoadXml(outXml);
            }
            foreach (IScanner scanner in scanners)
            {
                Scanner scnr = (Scanner)scanner;
                SetTopology(topology, scnr);
                // Only keys not yet in scannerCollection are added. A known key keeps its stored
                // object, although the passed scanner's topology fields were still updated.
                if (!scannerCollection.Contains(scnr.Key))
                {
                    scannerCollection.AddScanner(scnr);
                }
            }
        }

        /// <summary>
        /// Method to set the parent and children of each scanner from its own device topology
        /// </summary>
        /// <param name="scanners">Scanners</param>
        internal void PopulateTopologyEx(ref List<IScanner> scanners)
        {
            // Unlike PopulateTopology, this sends one topology request per scanner. A failed
            // request leaves that scanner's parent and children unchanged.
            foreach (IScanner scanner in scanners)
            {
                string inXml = string.Format(GET_DEVICE_TOPOLOGY_EX_INARG, scanner.Id);
                string outXml;
                int status;

                this.InvokeCoreScannerExecCommand(OP_GET_DEVICE_TOPOLOGY_EX, ref inXml, out outXml, out status, true);
                if (status == 0)
                {
                    XmlDocument topology = new XmlDocument();
                    topology.LoadXml(outXml);
                    SetTopology(topology, (Scanner)scanner);
                }
            }
        }

        /// <summary>
        /// Sets parent and children of the scanner from a topology of nested scanner elements:
        /// a cordless scanner stands inside its cradle
        /// </summary>
        private static void SetTopology(XmlDocument topology, Scanner scanner)
        {
            // Matches the scanner element whose scannerID child equals the id. The id is an int,
            // so the quoted literal needs no escaping.
            XmlNode scannerNode = topology.SelectSingleNode(string.Format("//{0}[{1}='{2}']", TAG_NAME_SCANNER, TAG_NAME_SCANNERID, scanner.Id));
            if (scannerNode == null)
            {
                // A scanner missing from the topology keeps its current ChildScanners and parent
                // values.
                return;
            }
            // Nesting inside another scanner element marks a sub-scanner. It takes the parent's id
            // and properties, and BluetoothState becomes 2.
            if (scannerNode.ParentNode.Name == TAG_NAME_SCANNER)
            {
                scanner.ParentScannerID = Int32.Parse(scannerNode.ParentNode[TAG_NAME_SCANNERID].InnerText.Trim());
                scanner.ParentScanner = ReadTopologyNode(scannerNode.ParentNode);
                scanner.BluetoothState = 2;
            }
            // ChildScanners is replaced on every match, even with no children, so stale children
            // are dropped. Any child sets BluetoothState to 1, and that overrides the 2 set above
            // when the node has both a parent and children.
            scanner.ChildScanners = new List<Dictionary<string, string>>();
            foreach (XmlNode childNode in scannerNode.SelectNodes(TAG_NAME_SCANNER))
            {
                scanner.ChildScanners.Add(ReadTopologyNode(childNode));
                scanner.BluetoothState = 1;
            }
        }

        /// <summary>
        /// Properties of a scanner element of a topology: its attributes and elements but the nested scanners
        /// </summary>
        private static Dictionary<string, string> ReadTopologyNode(XmlNode scannerNode)
        {
            // XML attributes are copied first, then child elements. A child element with the same
            // name as an attribute overwrites it.
            Dictionary<string, string> properties = new Dictionary<string, string>();
            foreach (XmlAttribute attribute in scannerNode.Attributes)
            {
                properties[attribute.Name] = attribute.Value;
            }
            foreach (XmlNode childNode in scannerNode.ChildNodes)
            {
                // Nested scanner elements are skipped, so a cradle's properties never include its
                // cordless scanners' data.
                if (childNode.Name != TAG_NAME_SCANNER)
                {
                    properties[childNode.Name] = childNode.InnerText.Trim();
                }
            }
            return properties;
        }

        /// <summary>
        /// Method that extracts xmltag inner or outer xml from response
        /// received from coreScanner
        /// </summary>
        /// <param name="respXml"></param>
        /// <param name="tagFilter"></param>
        /// <param name="innerXml"></param>
        /// <returns></returns>
        internal string ExtractXmlDataContent(string respXml, string tagName, bool innerXml)
        {
            // Returns the first element named tagName, either as trimmed text or as outer XML. The
            // result is empty both when the tag is absent and when the XML cannot be parsed, and
            // callers cannot tell the two apart.
            string dataContent = string.Empty;
            try
            {
                XmlTextReader reader = new XmlTextReader(new StringReader(respXml));
                reader.WhitespaceHandling = WhitespaceHandling.Significant;

                if (reader.ReadToFollowing(tagName))
                {
                    if (innerXml)
                    {
                        // ReadString returns only the element's text content and ignores any child
                        // markup.
                        dataContent = reader.ReadString().Trim();
                    }
                    else
                    {
                        dataContent = reader.ReadOuterXml().Trim();
                    }
                }
            }
            catch (Exception)
            {
            }
            return dataContent;
        }
    }
}
