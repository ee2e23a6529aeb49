using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;


namespace NGCommRSM
{
    #region class RsmCommunicationManager
    /// <summary>
    /// Partial class for core communication between the gui and the service host when selecting RSM as comm type
    /// Implementation of CommunicationManager public class for RSM
    /// </summary>
    public partial class RsmCommunicationManager
    {
        #region Scanner support
        /// <summary>
        /// Get details when given scanner model and serial - essentially used for discovery
        /// </summary>
        /// <param name="scanner"> new scanner added during a discovery attempt </param>
        /// <param name="scannersDiscovered"> retrurned scanner collection after this operation on the passed in scanner </param>
        internal static void GetDiscoveredScannerDetails(IScanner scanner, out IScanner[] scannersDiscovered)
        {
            // log the entry into this function
            Instance().Log(StringResource.MESSAGE_TYPE_DEBUG, string.Format("GetScannerDetails for scanner model:{0}, serial: {1}",
                                                                                scanner.Model, scanner.SerialNumber));

            // initializations
            scannersDiscovered = null;

            ManagedNode node;
            // With no registered node for the host, scannersDiscovered stays null and nothing is
            // logged.
            bool NodeFound = managedNodes.GetNode(scanner.HostIpAddress, out node);
            if (NodeFound)
            {
                // lock the sync object for this node just during discovery and and subsequent update
                lock (node.SyncObject)
                {
                    // declare a locally usable list to be returned
                    List<IScanner> scnrsDiscovered = new List<IScanner>();
                    try
                    {
                        // The node lock stays held across these WMI round trips and the fallback
                        // query, so other work on the same node waits for them.
                        ManagementObject mo = new ManagementObject();
                        mo.Scope = node.MgmtScope;
                        mo.Path = new ManagementPath(ComposePath(scanner.Model, scanner.SerialNumber));

                        // ManagementObject binds lazily: the first indexer read fetches the
                        // instance. A missing instance throws there, and the catch turns that into
                        // a full query of the node. Both serials are trimmed before comparing.
                        if ((mo[SERIAL_NUM] != null) && (mo[SERIAL_NUM].ToString().Trim() == scanner.SerialNumber.Trim()))
                        {
                            // A null model property throws here and also ends in the full-query
                            // fallback.
                            Scanner scnr = new Scanner(scanner.HostIpAddress, mo[SERIAL_NUM].ToString(), mo[MODEL_NUM].ToString());

                            GetAdditionalScannerDetails(node, mo, ref scnr);

                            // test if found scanner already exists 
                            if (!node.Contains(scnr))
                            {
                                scnr.ReadProperties(mo.Properties);
                                node.AddScanner(scnr);
                                scannerCollection.AddScanner(scnr);
                                scnrsDiscovered.Add(scnr);
                                Instance().Log(3, string.Format("Added to node the discovered scanner[model:{0} serial:{1}",
                                                                                                    scnr.Model, scnr.SerialNumber));
                            }
                            else
                            {
                                Instance().Log(3, string.Format("Discovered scanner[model:{0} serial:{1} already in the node",
                                                                                                    scnr.Model, scnr.SerialNumber));
                            }

                            // When the scanner was already in the node this is an empty, non-null
                            // array, so callers must check Length as well as null.
                            scannersDiscovered = scnrsDiscovered.ToArray();

                            // now see if mgmt object already in the mgmt object list
                            scnrMgmtObjects.Add(scanner, mo);
                        }
                        else
                        {
                            Instance().Log(string.Format("Scanner wmi managed object serial number property does not match for scanner serial: {0}, model: {1}",
                                                            scanner.SerialNumber, scanner.Model));

                            if (mo[SERIAL_NUM] != null)
                            {
                                Instance().Log(string.Format("Managed object given serial number: {0}", mo[SERIAL_NUM].ToString()));
                            }

                            // check if a more general discovery type of attempt issue a general query for scanners
                            FindAllAttachedScanners(scanner, out scannersDiscovered);
                        }
                    }
                    catch (Exception e)
                    {
                        Instance().Log(StringResource.MESSAGE_TYPE_ERROR, string.Format("Exception occurred in GetScannerDetails: {0}", e.Message));
                        // FindAllAttachedScanners locks node.SyncObject again. Monitor locks are
                        // re-entrant, so the nested lock on this thread does not block. It
                        // overwrites scannersDiscovered, and returns null when the node already
                        // holds the scanner.
                        FindAllAttachedScanners(scanner, out scannersDiscovered);
                    }

                }
            }
        }

        /// <summary>
        /// Get details of all scanners on a given node
        /// </summary>
        /// <param name="scanner"> new scanner added during a discovery attempt </param>
        /// <param name="scannersDiscovered"> collection of scanners for the specified scanners node </param>
        internal static void FindAllAttachedScanners(IScanner scanner, out IScanner[] scannersDiscovered)
        {
            // initializations
            scannersDiscovered = null;

            ManagedNode node;
            bool NodeFound = managedNodes.GetNode(scanner.HostIpAddress, out node);
            if (NodeFound)
            {
                // lock the sync object for this node just during discovery and and subsequent update
                lock (node.SyncObject)
                {
                    // see if this scanner exists in the node
                    if (!node.Contains(scanner))
                    {
                        using ManagementObjectSearcher searcher = new ManagementObjectSearcher(node.MgmtScope,
                                                                                            new WqlObjectQuery(WMI_BARCODE_SCANNER_QUERY));

                        // declare a locally usable list to be returned
                        List<IScanner> scnrsDiscovered = new List<IScanner>();
                        // An exception part way through the enumeration keeps the scanners already
                        // added to the node and the collection, and they are still returned below.
                        // A missing serial or model on any instance throws and ends the
                        // enumeration.
                        try
                        {
                            using ManagementObjectCollection scannerObjects = searcher.Get();
                            foreach (ManagementObject mo in scannerObjects)
                            {
                                // store the details of the scanners
                                Scanner scnr = new Scanner(scanner.HostIpAddress, mo[SERIAL_NUM].ToString(), mo[MODEL_NUM].ToString());

                                GetAdditionalScannerDetails(node, mo, ref scnr);

                                // test if found scanner already exists 
                                bool foundScnr = false;
                                // Only scanners new to the node are read, added and cached;
                                // existing ones are skipped silently.
                                if (node.Contains(scnr))
                                {
                                    foundScnr = true;
                                }

                                if (!foundScnr)
                                {
                                    scnr.ReadProperties(mo.Properties);
                                    scannerCollection.AddScanner(scnr);
                                    scnrsDiscovered.Add(scnr);
                                    node.AddScanner(scnr);

                                    scnrMgmtObjects.Add(scnr, mo);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Instance().Log(string.Format("Exception occurred in FindAllAttachedScanners: {0} ", e.Message));
                        }

                        // return the newly discovered scanners for this discovery
                        if (scnrsDiscovered.Count > 0)
                        {
                            // When nothing new is found the result stays null rather than an empty
                            // array.
                            scannersDiscovered = scnrsDiscovered.ToArray();
                        }
                    }
                    else
                    {
                        Instance().Log(string.Format("FindAllAttachedScanners: Node already contains scanner model: {0} serial: {1}",
                                                        scanner.Model, scanner.SerialNumber));
                    }
                }
            }
            else
            {
                Instance().Log("FinaAllAttachedScanners: node not registered");
            }
        }

        /// <summary>
        /// Find all scanner no longer on specified host node
        /// </summary>
        /// <param name="scanner"> new scanner added during a detach attempt </param>
        /// <param name="scannersLost"> return the scanner(s) which is now contained by the passed in node and no longer managed by WMI </param>
        /// <returns> true for success, false otherwise </returns>
        internal static bool FindAllDetachedScanners(IScanner scanner, out IScanner[] scannersLost)
        {
            // initializations
            bool Successful = true;
            scannersLost = null;

            ManagedNode node;
            bool NodeFound = managedNodes.GetNode(scanner.HostIpAddress, out node);
            // remember these 2 dictionaries are local as the Scanner & IScanner keymaps for equality testing
            ManagementObjectSearcher mosearchscnr;
            List<IScanner> scannersDetached = new List<IScanner>();
            Dictionary<string, IScanner> scannersAttached = new Dictionary<string, IScanner>();

            // handle registered node
            if (NodeFound)
            {
                // lock the sync object for this node just around the read/write access to the node's data structures
                lock (node.SyncObject)
                {
                    // Every path that removes nothing sets Successful to false, except the cradle
                    // rescan. That path returns true with an empty array when all bluetooth
                    // scanners are still present.
                    if (node.Contains(scanner))
                    {
                        // bluetooth cradle families need a rescan of the node to find the detached scanners
                        if (scanner.Model.StartsWith(SCNR_FAM_STB4278) || scanner.Model.StartsWith(SCNR_FAM_STB3578))
                        {
                            // Only a cradle family triggers a rescan. The removal below then
                            // selects node scanners whose model contains SCNR_FAM_4278 or
                            // SCNR_FAM_3578 anywhere.
                            mosearchscnr = new ManagementObjectSearcher(node.MgmtScope, new WqlObjectQuery(WMI_BARCODE_SCANNER_QUERY));

                            try
                            {
                                // create a initial scanners dictionary to use to strip the scanners[for the node] current available state
                                foreach (ManagementObject mo in mosearchscnr.Get())
                                {
                                    Scanner scnr = new Scanner(scanner.HostIpAddress, mo[SERIAL_NUM].ToString(), mo[MODEL_NUM].ToString());
                                    // Dictionary.Add throws on a duplicate Key, and a missing
                                    // serial or model throws too. Either lands in the catch with
                                    // Successful set to false.
                                    scannersAttached.Add(scnr.Key, scnr);
                                }

                                // for this node go through all the existing scanners in this node
                                IScanner[] Scanners = node.GetScanners();
                                foreach (IScanner scnr in Scanners)
                                {
                                    // select only bluetooth scnrs from the node, 
                                    // as they are the only ones that are removed if they don't appear in the current scanners
                                    if (scnr.Model.Contains(SCNR_FAM_4278) ||
                                            scnr.Model.Contains(SCNR_FAM_3578) )
                                    {
                                        // Attachment is judged by Key alone.
                                        if (!scannersAttached.ContainsKey(scnr.Key))
                                        {
                                            // bluetooth scanner no longer on the node, so needs deletion
                                            scannersDetached.Add(scnr);
                                            // remove the scanner from the scanner list
                                            scannerCollection.RemoveScanner(scnr);
                                        }
                                    }
                                }

                                // remove the locally detached scanners from the node's list [if any bluetooth scnrs removed]
                                foreach (IScanner scnr in scannersDetached)
                                {
                                    node.RemoveScanner(scnr);
                                }

                                // return the info if any scanners were removed
                                scannersLost = scannersDetached.ToArray();                                
                            }
                            catch (Exception e)
                            {
                                Instance().Log(String.Format("Exception occurred in FindAllDetachedScanners: {0}", e.Message));
                                // log error and return as unsuccessful, but still remove the specified scanner
                                Successful = false;
                                if (scannersLost == null || scannerCollection.Contains(scanner.Key))
                                {
                                    Scanner scnr;
                                    // scannersDetached may already hold bluetooth scanners
                                    // gathered before the exception. They are reported together
                                    // with the specified one and removed from scannerCollection
                                    // again.
                                    if (scannerCollection.GetScanner(scanner.Key, out scnr))
                                    {
                                        scannersDetached.Add(scnr);
                                        node.RemoveScanner(scnr);
                                        // if the exception was raised by the check of the buetooth collection, we 
                                        // need to cope with any remaining ghost scnrs
                                        node.RemoveUncoupledBluetoothScanners(ref scannersDetached);     
                                        foreach (IScanner sc in scannersDetached)                           
                                            scannerCollection.RemoveScanner(sc);
                                        
                                        // The lost event still receives scannersLost even though
                                        // this method returns false.
                                        scannersLost = scannersDetached.ToArray();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // only need to remove specified scanner
                            Scanner scnr;

                            // special processing as the remove scnr does not fill in all the props expected to identify scnr to remove in return set
                            if (scannerCollection.GetScanner(scanner.Key, out scnr))
                            {
                                // Reassigning the parameter only affects this method; the caller's
                                // argument is unchanged.
                                scanner = scnr;
                                node.RemoveScanner(scnr);
                                scannerCollection.RemoveScanner(scnr);
                                scannersLost = new IScanner[1] { scanner };
                            }
                            else
                            {
                                Instance().Log(StringResource.MESSAGE_TYPE_DEBUG,
                                                    string.Format("FindAllDetachedScanners: the scannerCollection does not contain the scanner, model {0} serial {1}",
                                                                    scanner.Model, scanner.SerialNumber));
                                Successful = false;
                            }
                        }
                    }
                    else
                    {
                        Instance().Log(StringResource.MESSAGE_TYPE_DEBUG,
                                            string.Format("FindAllDetachedScanners: the node does not contain the scanner, model {0} serial {1}",
                                                            scanner.Model, scanner.SerialNumber));
                        Successful = false;
                    }
                } // end of lock
            }
            else
            {
                Instance().Log(StringResource.MESSAGE_TYPE_DEBUG,
                                    string.Format("FindAllDetachedScanners: the node does not represent a registered host, ( scanner model {0} serial {1})",
                                                    scanner.Model, scanner.SerialNumber));
                Successful = false;
            }

            return Successful;
        }

        /// <summary>
        /// Get additional details of scanner from WMI  - RSM 2.0 changed ATTID's to get config name, prog date
        /// </summary>
        /// <param name="node"></param>
        /// <param name="mo"></param>
        /// <param name="scnr"></param>
        private static void GetAdditionalScannerDetails(ManagedNode node, ManagementObject mo, ref Scanner scnr)
        {
            // get the FW version
            object objValue = mo[FIRMWARE_VER];
            if (objValue != null)
            {
                scnr.Firmware = objValue.ToString();
            }

            // get the date of manufacture
            objValue = mo[DATE_OF_MANUFACTURE];
            if (objValue != null)
            {
                scnr.ManufactureDate = objValue.ToString();
            }

            // Assume driver 1.5 unless otherwise indicated by "driver_version" property
            objValue = mo[DRIVER_VERSION];
            string version = string.Empty;                          // Assume driver 1.5 unless otherwise indicated by "driver_version" property
            if (objValue != null)
            {
                version = objValue.ToString();
            }
            // node.DriverVersion is overwritten by each scanner read, so it holds the value of the
            // last one read on that node.
            node.DriverVersion = version;                           // Save driver version for the scnr node

            // Any version other than DRIVER_VER_1_5 or empty takes the driver 3.0 path.
            if ((version == DRIVER_VER_1_5) || (version == string.Empty))        // Driver 1.5
            {
                // GetAttributeValue returns null on any failure, and the existing value is then
                // left in place.
                string attribRes = GetAttributeValue(mo, ATTRID_CONFIG_NAME);
                if (attribRes != null)
                {
                    scnr.ConfigName = attribRes;
                }

                attribRes = GetAttributeValue(mo, ATTRID_DATE_OF_PROGRAMMING);
                if (attribRes != null)
                {
                    scnr.DateOfFirstElectronicProgramming = attribRes;
                }

                scnr.IsRSM2 = false;                                              // Denote that the scnr is not connected to a RSM 2.0
            }
            else                                                    // Driver 3.0
            {
                // The WMI property is preferred; the attribute call is the fallback for scanners
                // that lack it.
                objValue = mo[CONFIG_NAME];
                if (objValue != null)
                {
                    scnr.ConfigName = objValue.ToString();
                }
                else // Driver 3.0 but old scnr without config_name implemetnation
                {
                    string attribRes = GetAttributeValue(mo, ATTRID_CONFIG_NAME);
                    if (attribRes != null)
                    {
                        scnr.ConfigName = attribRes;
                    }
                }

                objValue = mo[DATE_OF_PROGRAMMING];
                if (objValue != null)
                {
                    scnr.DateOfFirstElectronicProgramming = objValue.ToString();
                }
                else // Driver 3.0 but old scnr without date_of_programming implemetnation
                {
                    string attribRes = GetAttributeValue(mo, ATTRID_DATE_OF_PROGRAMMING);
                    if (attribRes != null)
                    {
                        scnr.DateOfFirstElectronicProgramming = attribRes;
                    }
                }

                objValue = mo[RSM_VERSION];     // RSM 2 define the RSM version in the scanner WMI attributes.
                // An empty RSM_VERSION counts as missing. In this branch IsRSM2 is only set to
                // true, so without either version it keeps its previous value.
                if ((objValue != null) && (objValue.ToString().Length > 0))
                {
                    scnr.IsRSM2 = true;                                              // Denote that the scnr is connected to a RSM 2.0                    
                }
                else // when connected to RSM1 , the RSM_VERSION will be missing from WMI attributes
                {
                    string attribRes = GetAttributeValue(mo, ATTRID_RSM_VERSION);
                    if ((attribRes != null) && (attribRes.Length > 0))
                    {
                        scnr.IsRSM2 = true;
                    }
                }
            }
        }
        #endregion

        #region threads
        /// <summary>
        /// Processing thread for scanner discovery arrivals and removals
        /// </summary>
        internal static void DispatchDiscoveryEvents()
        {
            Instance().Log(4, string.Format("{0} entered thread proc", Thread.CurrentThread.Name));
            int RunTimeout = 5000;

            // This loop has no exit condition.
            while (true)
            {
                DiscoveryArgs processArgs = null;

                // The Count read outside the lock is only a hint. The 5 s timeout means a missed
                // signal delays an item by at most that long, and the queue is checked again under
                // discoveryEventQueueSync.
                if (discoveryEventQueue.Count == 0)
                {
                    // Wait for notification
                    discoveryEventNotifier.WaitOne(RunTimeout, false);
                }

                lock (discoveryEventQueueSync)
                {
                    if (discoveryEventQueue.Count == 0)
                    {
                        // Continuing from inside the lock block still releases
                        // discoveryEventQueueSync.
                        continue;
                    }

                    processArgs = discoveryEventQueue.Dequeue();

                    // Every queued DiscoveryArgs must hold at least one scanner. Scanners[0] is
                    // read here and below with no guard, and nothing in this loop catches an
                    // exception.
                    Instance().Log(4, string.Format("Dequed discovery arg for scanner model:{0}, serial:{1}",
                                                        processArgs.Scanners[0].Model, processArgs.Scanners[0].SerialNumber));
                }

                IScanner[] scanners = null;

                // Args with any other status are dequeued and dropped.
                if (processArgs.Status == DiscoveryStatusValues.DeviceFound)
                {
                    Scanner dummyScanner;
                    if (IsLocalScanner(processArgs.Scanners[0]) && IsCoreScannerAvailable())
                    {
                        // The cast throws InvalidCastException if the queued IScanner is not a
                        // Scanner, and it sits outside the try below.
                        dummyScanner = (Scanner)processArgs.Scanners[0];
                        // Any exception leaves scanners null, so no arrival event is raised for
                        // this item.
                        try
                        {
                            if (dummyScanner != null)
                            {
                                // A scanner whose details could not be read is still added and
                                // reported when its Id is in autoSwitchExceptionScannerIDList.
                                if (Instance().GetLocalScannerDetails(ref dummyScanner) || autoSwitchExceptionScannerIDList.Contains(dummyScanner.Id))
                                {
                                    scannerCollection.AddScanner(dummyScanner);
                                    scanners = new IScanner[1] { dummyScanner };
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // if we get here, just let a possibly less than optimal scanner description on
                        }
                    }
                    else
                    {
                        // This may return null, or an empty array when the scanner is already in
                        // its node; both are filtered below.
                        GetDiscoveredScannerDetails(processArgs.Scanners[0], out scanners);
                    }

                    // Raise event only as a result of a discovery
                    if (scanners != null)
                    {
                        if (scanners.Length > 0)
                        {
                            // Handlers run synchronously on this thread after
                            // discoveryEventQueueSync is released. A slow handler delays every
                            // later discovery event, but not while the queue lock is held.
                            processArgs.SetScanners(scanners);

                            // prepare to call the gui
                            if (Instance().ScannerFound != null)
                            {
                                // invoke the component interface client-registered arrival event handler
                                Instance().ScannerFound.Invoke(Instance(), processArgs);
                            }
                        }
                    }
                }
                else if (processArgs.Status == DiscoveryStatusValues.DeviceLost)
                {
                    // initializations
                    Scanner dummyScanner = (Scanner)processArgs.Scanners[0];
                    IScanner[] scannersLost = null;             // container for the lost scanners (if any)

                    if (IsLocalScanner(processArgs.Scanners[0]) && IsCoreScannerAvailable())
                    {
                        // dummyScanner is overwritten through the out parameter, and that value is
                        // what gets removed and reported.
                        if (scannerCollection.GetScannerEx(dummyScanner.Key, dummyScanner, out dummyScanner))
                        {
                            scannerCollection.RemoveScanner(dummyScanner);
                            scannersLost = new IScanner[1] { dummyScanner };
                        }
                    }
                    else
                    {
                        // The bool result is ignored. A call that returns false can still hand
                        // back scanners in scannersLost, and those are reported.
                        FindAllDetachedScanners(dummyScanner, out scannersLost);
                    }

                    // Raise event , if any scanners were lost
                    if (scannersLost != null)
                    {
                        if (scannersLost.Length > 0)
                        {
                            processArgs.SetScanners(scannersLost);
                            Instance().Log(StringResource.MESSAGE_TYPE_DEBUG, string.Format("Lost scanners : {0}", processArgs.ToString()));

                            // prepare to call the gui (lost scanners version)
                            if (Instance().ScannerLost != null)
                            {
                                // invoke the component interface client-registered removal event handler
                                Instance().ScannerLost.Invoke(Instance(), processArgs);                                
                            }
                        }
                    }
                }                
            } // end of while
        }

        /// <summary>
        /// Switch the host mode of a local scanner
        /// </summary>
        /// <param name="scannerObject"></param>
        private void switchToRSMAsync(object scannerObject)
        {
            Scanner scanner = (Scanner)scannerObject;
            string strPayload = string.Empty;
            int ret = 1;

            switch (scanner.ScannerType)
            {
                case SCANNER_HIDKB:
                    // Or-ing in SWITCHING_HIDKB and comparing with it is true only when the flags
                    // hold no bit outside SWITCHING_HIDKB. So an entry that already carries
                    // SWITCHING_SNAPI or its error bit skips the SNAPI attempt and goes straight
                    // to IBMHID. The indexer throws KeyNotFoundException if scanner.Id was never
                    // added.
                    if ((switchingInProgressDictionary[scanner.Id] | SWITCHING_HIDKB) == SWITCHING_HIDKB)
                    {
                        string inXml1 = string.Format(SWITCH_TO_SNAPI, scanner.Id);
                        // Each failed attempt is followed by a 500 ms sleep, including the last,
                        // so three failures cost about 1.5 s. The HIDKB case can run two such
                        // loops on this thread.
                        for (int i = 0; i < 3; i++)
                        {
                            // inXml1 is passed by ref, so if the call rewrites it, a retry sends
                            // the rewritten text.
                            InvokeCoreScannerExecCommand(6200, ref inXml1, out strPayload, out ret, true);                               
                            if (ret == 0)
                            {
                                return;
                            }
                            else if (ret == 117)   //NGC-50740 scn command locked
                            {
                                // Return code 117 stops the SNAPI retries at once. Both flags are
                                // recorded, so a later call for this scanner in SNAPI mode takes
                                // the IBMHID branch, and this call falls through to the IBMHID
                                // attempt below.
                                switchingInProgressDictionary[scanner.Id] |= SWITCHING_SNAPI | SWITCHING_SNAPI_ERROR;
                                break;
                            }
                            else
                            {
                                Thread.Sleep(500);
                            }
                        }
                    }

                    // Reached when the SNAPI attempt was skipped, hit 117, or failed three times.
                    string inXml = string.Format(SWITCH_TO_IBMHID, scanner.Id);
                    for (int i = 0; i < 3; i++)
                    {
                        InvokeCoreScannerExecCommand(6200, ref inXml, out strPayload, out ret, true);
                        if (ret == 0)
                        {
                            return;
                        }
                        else if (ret == 117)   //NGC-50740 scn command locked
                        {
                            // Here 117 ends the method without further retries and without
                            // touching the switching flags.
                            return;
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                    break;

                case SCANNER_IBMHID:
                    string inXml2 = string.Format(SWITCH_TO_SNAPI, scanner.Id);
                    for (int i = 0; i < 3; i++)
                    {
                        InvokeCoreScannerExecCommand(6200, ref inXml2, out strPayload, out ret, true);
                        if (ret == 0)
                        {
                            return;
                        }
                        else if (ret == 117)   //NGC-50740 scn command locked
                        {
                            return;
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                    break;

                case SCANNER_SNAPI:
                    // In this method SWITCHING_SNAPI_ERROR is set only on a 117 during the
                    // HIDKB-to-SNAPI attempt. Only after that does a SNAPI scanner get sent on to
                    // IBMHID; otherwise nothing is sent.
                    if ((switchingInProgressDictionary[scanner.Id] & SWITCHING_SNAPI_ERROR) == SWITCHING_SNAPI_ERROR)
                    {
                        string inXml3 = string.Format(SWITCH_TO_IBMHID, scanner.Id);
                        for (int i = 0; i < 3; i++)
                        {
                            InvokeCoreScannerExecCommand(6200, ref inXml3, out strPayload, out ret, true);
                            if (ret == 0)
                            {
                                return;
                            }
                            else if (ret == 117)   //NGC-50740 scn command locked
                            {
                                return;
                            }
                            else
                            {
                                Thread.Sleep(500);
                            }
                        }
                    }
                    break;

                default:
                    // This branch has no special case for 117; every non-zero code is retried up
                    // to three times.
                    string inXml4 = string.Format(SWITCH_TO_SNAPI, scanner.Id);
                    // lead back to SNAPI
                    for (int i = 0; i < 3; i++)
                    {
                        InvokeCoreScannerExecCommand(6200, ref inXml4, out strPayload, out ret, true);
                        if (ret == 0)
                        {
                            return;
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                    break;
            }
        }


        /// <summary>
        /// Thread-proc. to process picklist barcodes asynchronously
        /// </summary>
        internal static void DispatchBarcodeDataEvents()
        {
            Instance().Log(4, string.Format("{0} entered thread proc", Thread.CurrentThread.Name));
            // A 100 ms wait makes this loop recheck its queue far more often than the discovery
            // loop.
            int RunTimeout = 100;

            while (true)
            {
                BarcodeDataArgs processArgs = null;

                if (barcodeDataEventQueue.Count == 0)
                {
                    // Wait for notification
                    barcodeDataEventNotifier.WaitOne(RunTimeout, false);
                }

                lock (barcodeDataEventQueueSync)
                {
                    if (barcodeDataEventQueue.Count == 0)
                    {
                        continue;
                    }

                    processArgs = barcodeDataEventQueue.Dequeue();

                    Instance().Log(4, string.Format("Dequed barcode arg for scanner model:{0}, serial:{1}",
                                                        processArgs.Scanner.Model, processArgs.Scanner.SerialNumber));
                }

                // Barcode events with any other status are dropped without notice.
                if (processArgs.Status == StatusValues.Success)
                {
                    // Check if from client transactional agent service
                    if (IsLocalScanner(processArgs.Scanner) && IsCoreScannerAvailable())
                    {
                        // Local scanners are added to scannerCollection on every successful
                        // barcode event, before the handler sees them.
                        Scanner scanner = (Scanner)processArgs.Scanner;

                        // here we may need more qualification to find the scanner above  - NOT as the WMI object returned is sparsely populated
                        // so we need to check the scannerCollection
                        scannerCollection.AddScanner(scanner);
                        processArgs.Scanner = scanner;
                    }

                    // prepare to call the gui
                    if (processArgs.Scanner != null)
                    {
                        if (Instance().BarcodeDataEvent != null)
                        {
                            // invoke the component interface client-registered triggered event handler
                            Instance().BarcodeDataEvent.Invoke(Instance(), processArgs);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processing thread for firmware update progess events
        /// </summary>
        internal static void DispatchFirmwareUpdateProgressEvents()
        {
            while (true)
            {
                // Unlike the other dispatchers, this wait has no timeout: with an empty queue the
                // thread sleeps until fwUpdateEventNotifier is signalled. The Count read outside
                // the lock is only a hint and is checked again under fwUpdateEventQueueSync.
                if (fwUpdateEventQueue.Count == 0)
                {
                    // Wait for notification
                    fwUpdateEventNotifier.WaitOne();
                }

                FirmwareUpdateState fwup;
                lock (fwUpdateEventQueueSync)
                {
                    if (fwUpdateEventQueue.Count == 0)
                    {
                        continue;
                    }

                    // Check if the scanner is in abort state
                    fwup = fwUpdateEventQueue[0];
                    // The list is used as a FIFO; RemoveAt(0) shifts the remaining items down.
                    fwUpdateEventQueue.RemoveAt(0);
                    // Events for a scanner no longer in FirmwareUpdateStateCollection are
                    // discarded. An abort or a completion removes the scanner, so stale progress
                    // after either is never reported.
                    if (false == FirmwareUpdateStateCollection.Instance().Contains(fwup.Scanner.Key))
                    {
                        continue;
                    }
                }

                if (fwup.State == FirmwareUpdateStateValues.Invalid)
                {
                    // Do nothing
                }
                else if (fwup.CallState.Cancelled == true)
                {
                    // Cancellation is acted on when the next queued event for that scanner is
                    // dequeued. The completed args carry no error, only the Cancelled flag and the
                    // user state.
                    Instance().AbortFirmwareUpdate(fwup.Scanner);
                    AsyncCompletedEventArgs args = new AsyncCompletedEventArgs(null,
                                                                                fwup.CallState.Cancelled,
                                                                                fwup.CallState.UserState);

                    if (Instance().UpdateFirmwareCompleted != null)
                    {
                        Instance().UpdateFirmwareCompleted(Instance(), args);
                    }

                    fwup.State = FirmwareUpdateStateValues.Aborted;
                    FirmwareUpdateStateCollection.Instance().RemoveValue(fwup.Scanner.Key);
                }
                else
                {
                    int Progress = 0;
                    if (fwup.TotalBlocks != 0)
                    {
                        // Integer division truncates: 37 of 120 blocks gives 3700 / 120 = 30. A
                        // zero total skips this and tries the WMI value instead.
                        Progress = fwup.DownloadedBlocks * 100 / fwup.TotalBlocks;
                    }
                    else
                    {
                        string strTotalBlk;
                        // If the property cannot be read, or is not a non-zero integer, Progress
                        // stays 0 for this event.
                        if (GetProperty(fwup.Scanner, FWUP_TOTAL_BLOCKS, out strTotalBlk))
                        {
                            int total = 0;
                            if (int.TryParse(strTotalBlk, out total) && (total != 0))
                            {
                                Progress = fwup.DownloadedBlocks * 100 / total;
                            }
                        }
                    }

                    //NGC 44196 don't allow notifications of 100% until later
                    if (Progress > 95)
                    {
                        if (fwup.State == FirmwareUpdateStateValues.SessionEnded ||
                            fwup.State == FirmwareUpdateStateValues.DownloadEnded)
                        {
                            Progress = 100;
                        }
                    }

                    // The response is built before the DownloadEnded-to-SessionEnded promotion
                    // below, so this progress event still shows the state as it was dequeued.
                    FirmwareUpdateResponse response = new FirmwareUpdateResponse(fwup.Scanner,
                                                                                fwup.State,
                                                                                fwup.Status,
                                                                                fwup.DownloadedBlocks);   
    
                    //NGC 44196 fix for the ordering and number of firmware update events
                    if (Progress >= 99)
                    {
                        Progress = 99;
                    }
  
                    UpdateFirmwareProgressChangedEventArgs progressArgs = new UpdateFirmwareProgressChangedEventArgs(Progress,                                                                                                        
                                                                                                        fwup.CallState.UserState,
                                                                                                        response);

                    if (Instance().UpdateFirmwareProgressChanged != null)
                    {
                        Instance().UpdateFirmwareProgressChanged(Instance(), progressArgs);
                    }

                    if (fwup.State == FirmwareUpdateStateValues.DownloadEnded)
                    {
                        // Check if there's pending "sessionEnd" attribute notification
                        string strFwupStatus;
                        // A download that ended while WMI already reports the session ended is
                        // finished here, without waiting for a separate session-end event.
                        if (GetProperty(fwup.Scanner, FWUP_STATUS, out strFwupStatus) &&
                            strFwupStatus == FU_STATUS_SS_ENDED)
                        {
                            fwup.State = FirmwareUpdateStateValues.SessionEnded;
                            fwup.Status = ResponseStatusValues.Success;
                        }
                    }

                    // Only SessionEnded and Error end the update. Any other state just reports
                    // progress and moves on to the next queued item.
                    if ((fwup.State != FirmwareUpdateStateValues.SessionEnded) &&
                        (fwup.State != FirmwareUpdateStateValues.Error))
                    {
                        continue;
                    }

                    // update progress is finished
                    Exception exception = null;
                    if (fwup.Status == ResponseStatusValues.Success)
                    {
                        // Check if 6.3 supplement reason code can be read from WMI
                        string strFwupStatusCodeEx;
                        if (GetProperty(fwup.Scanner, FWUP_STATUS_CODE_EX, out strFwupStatusCodeEx))
                        {
                            // On success, a readable supplementary code replaces the status. A
                            // numeric code other than Success then turns the completion into a
                            // failure below.
                            fwup.Status = (ResponseStatusValues)int.Parse(strFwupStatusCodeEx);
                        }
                    }

                    if (fwup.Status != ResponseStatusValues.Success)
                    {
                        exception = new Exception(FIRMWARE_UPDATE_FAILURE);
                        exception.Data.Add(ERROR_STATUS_CODE, fwup.Status);                        
                    }

                    AsyncCompletedEventArgs args = new AsyncCompletedEventArgs(exception,
                                                                                fwup.CallState.Cancelled,
                                                                                fwup.CallState.UserState);
                    // The entry leaves FirmwareUpdateStateCollection before the completed handler
                    // runs, so events still queued for this scanner are dropped by the membership
                    // check after dequeueing.
                    fwup.State = FirmwareUpdateStateValues.Invalid;
                    FirmwareUpdateStateCollection.Instance().RemoveValue(fwup.Scanner.Key);

                    // time to quit the firmware update procedure
                    if (Instance().UpdateFirmwareCompleted != null)
                    {
                        Instance().UpdateFirmwareCompleted(Instance(), args);
                    }                    
                }
            } // end of while
        }
        #endregion

        #region common methods

        /// <summary>
        /// Read the specified WMI property of the scanner
        /// </summary>
        internal static bool GetProperty(IScanner scnr, string propertyName, out string propertyValue)
        {
            propertyValue = string.Empty;

            ManagedNode node;
            if (managedNodes.GetNode(scnr.HostIpAddress, out node))
            {
                try
                {
                    // Get a new_management_object
                    ManagementObject mo = new ManagementObject();
                    mo.Scope = node.MgmtScope;
                    mo.Path = new ManagementPath(ComposePath(scnr.Model, scnr.SerialNumber)); ;
                    // The serial is compared exactly here, without the trimming used during
                    // discovery.
                    if ((mo[SERIAL_NUM] != null) && (mo[SERIAL_NUM].ToString() == scnr.SerialNumber))
                    {
                        // A property that is missing or null throws and is reported as false, so
                        // true means a non-null value was read.
                        propertyValue = mo[propertyName].ToString();                                                                           
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reboot the scanner
        /// </summary>
        /// <param name="scnr"></param>
        /// <returns></returns>
        internal static bool RebootScanner(IScanner scnr)
        {
            ManagedNode node;
            if (managedNodes.GetNode(scnr.HostIpAddress, out node))
            {
                try
                {
                    // Get a new_management_object
                    ManagementObject mo = null;

                    // A cached object is reused when present. Otherwise a new one is built and
                    // cached, so later calls for an equal key share it.
                    bool Found = scnrMgmtObjects.Get(scnr, out mo);
                    if (!Found)
                    {
                        mo = new ManagementObject();
                        mo.Scope = node.MgmtScope;
                        mo.Path = new ManagementPath(ComposePath(scnr.Model, scnr.SerialNumber));
                        scnrMgmtObjects.Add(scnr, mo);
                    }

                    if ((mo[SERIAL_NUM] != null) && (mo[SERIAL_NUM].ToString() == scnr.SerialNumber))
                    {
                        // initialize it for later storage by the remote agent
                        ManagementNamedValueCollection Qualifiers = new ManagementNamedValueCollection();
                        Qualifiers.Add("IsMethodInvoke", "Y");
                        ObjectGetOptions OGOptions = new ObjectGetOptions(Qualifiers);
                        InvokeMethodOptions IMOptions = new InvokeMethodOptions();
                        IMOptions.Context = Qualifiers;

                        // mo may be the cached object, so these options stay on it for later
                        // users.
                        mo.Options = OGOptions;
                        ManagementBaseObject outParams = mo.InvokeMethod(START_NEW_FIRMWARE, null, IMOptions);
                        if (outParams != null)
                        {
                            string RetVal = outParams[RETURN_VALUE].ToString();
                            // Success needs the RETURN_VALUE text to equal STATUS_SUCCESS; a null
                            // result also counts as failure.
                            if (!RetVal.Equals(STATUS_SUCCESS))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }                        
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Instance().Log(e.Message);
                    Instance().Log(e.StackTrace);
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }
        #endregion
        #region utility functions

        /// <summary>
        /// Get specified attribute's value
        /// </summary>
        private static string GetAttributeValue(ManagementObject mo, string attribute)
        {
            // Null means not found or failed, and every exception is swallowed.
            string ReturnValue = null;

            try
            {
                // Initialize IMO
                ManagementNamedValueCollection Qualifiers = new ManagementNamedValueCollection();
                Qualifiers.Add("IsMethodInvoke", "Y");
                ObjectGetOptions OGOptions = new ObjectGetOptions(Qualifiers);
                InvokeMethodOptions IMOptions = new InvokeMethodOptions();
                IMOptions.Context = Qualifiers;

                // This replaces the Options of the caller's object, which discovery also caches.
                mo.Options = OGOptions;
                ManagementBaseObject inParams = mo.GetMethodParameters(GET_ATTRIBUTES);
                if (inParams != null)
                {
                    // One attribute number is requested, wrapped in the list tags.
                    inParams[ATTRIBUTE_NUMBER_LIST] = START_TAG_ATTRIB_LIST + attribute + END_TAG_ATTRIB_LIST;
                    ManagementBaseObject outParams = mo.InvokeMethod(GET_ATTRIBUTES, inParams, IMOptions);
                    if (outParams != null)
                    {
                        string RetVal = outParams[RETURN_VALUE].ToString();
                        if (RetVal.Equals(STATUS_SUCCESS))
                        {
                            string XMLAttribute = outParams[ATTRIBUTE_VALUE_LIST].ToString();
                            if (XMLAttribute.Contains(START_TAG_VALUE))
                            {
                                // This takes the text between the first value start tag and the
                                // first value end tag, trimmed. A missing end tag gives a negative
                                // length, so Substring throws and null is returned.
                                int valueStart = XMLAttribute.IndexOf(START_TAG_VALUE) + START_TAG_VALUE.Length;
                                int valueEnd = XMLAttribute.IndexOf(END_TAG_VALUE);
                                ReturnValue = XMLAttribute.Substring(valueStart, valueEnd - valueStart);
                                ReturnValue = ReturnValue.Trim();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return ReturnValue;
        }

        /// <summary>
        /// determine if the address range specified for a scan is plausible
        /// </summary>
        /// <param name="startIpAddress"></param>
        /// <param name="endIpAddress"></param>
        /// <returns>true if address range is doable, false otherwise</returns>
        internal static bool IsValidIpAddressRange(IPAddress startIpAddress, IPAddress endIpAddress)
        {
            // Only the first four bytes are read, so both addresses must be IPv4.
            byte[] startAbytes = startIpAddress.GetAddressBytes();
            byte[] endAbytes = endIpAddress.GetAddressBytes();

            // The first octet of the start address decides how much must match. From 192 up the
            // first three octets must be equal, from 128 the first two, otherwise the first one,
            // and the remaining octets must not decrease.
            if (startAbytes[0] >= 192)
            {                
                if ( (startAbytes[0] == endAbytes[0]) && 
                     (startAbytes[1] == endAbytes[1]) &&
                     (startAbytes[2] == endAbytes[2]) ) 
                {
                    if ( endAbytes[3] >= startAbytes[3] )
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
            else if (startAbytes[0] >= 128)
            {
                if ((startAbytes[0] == endAbytes[0]) &&
                     (startAbytes[1] == endAbytes[1]))
                {
                    ushort start = startAbytes[2];
                    start <<= 8;
                    start += startAbytes[3];
                    ushort end = endAbytes[2];
                    end <<= 8;
                    end += endAbytes[3];
                    if (end >= start )
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
            else if (startAbytes[0] >= 0)
            {
                if (startAbytes[0] == endAbytes[0])
                {
                    uint start = startAbytes[1];
                    start <<= 8;
                    start += startAbytes[2];
                    start <<= 8;
                    start += startAbytes[3];
                    uint end = endAbytes[1];
                    end <<= 8;
                    end += endAbytes[2];
                    end <<= 8;
                    end += endAbytes[3];
                    if (end >= start)
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// given a start, or an end Ip address, compute the number (count) of hosts in the range inclusive
        /// </summary>
        /// <param name="startIpAddress"></param>
        /// <param name="endIpAddress"></param>
        /// <returns>number of hosts in the range inclusive</returns>
        internal static int FindHostCount(IPAddress startIpAddress, IPAddress endIpAddress)
        {
            int Count = 0;

            byte[] startAbytes = startIpAddress.GetAddressBytes();
            byte[] endAbytes = endIpAddress.GetAddressBytes();

            uint start = startAbytes[0];
            start <<= 8;
            start += startAbytes[1];
            start <<= 8;
            start += startAbytes[2];
            start <<= 8;
            start += startAbytes[3];
            //
            uint end = endAbytes[0];
            end <<= 8;
            end += endAbytes[1];
            end <<= 8;
            end += endAbytes[2];
            end <<= 8;
            end += endAbytes[3];

            Count = (int)(end - start) + 1;

            return Count;
        }

        /// <summary>
        /// given an Ip address followed by the number of fixed (network) bits, as A.B.C.D/bits, compute the range
        /// of host addresses of that network
        /// </summary>
        /// <param name="ipAddressSlashFixedMaskBits"></param>
        /// <param name="startIpAddress">first host address</param>
        /// <param name="endIpAddress">last host address</param>
        internal static void FindIpAddressRange(string ipAddressSlashFixedMaskBits, out IPAddress startIpAddress,
                                                    out IPAddress endIpAddress)
        {
            // Expects A.B.C.D/bits with bits from 0 to 32; a missing slash or non-numeric bits
            // throws.
            string[] parts = ipAddressSlashFixedMaskBits.Split('/');
            byte[] Abytes = IPAddress.Parse(parts[0].Trim()).GetAddressBytes();
            int fixedBits = Int32.Parse(parts[1].Trim());

            uint address = ((uint)Abytes[0] << 24) | ((uint)Abytes[1] << 16) | ((uint)Abytes[2] << 8) | Abytes[3];
            // Zero is special-cased because a uint shift uses only the low five bits of the count.
            // Shifting by 32 would leave all ones instead of an empty mask.
            uint mask = (fixedBits == 0) ? 0 : uint.MaxValue << (32 - fixedBits);
            uint start = address & mask;
            uint end = start | ~mask;

            // the network and broadcast addresses are no host addresses, but in a network of two or one
            if (end - start > 1)
            {
                // A /31 (difference 1) or a /32 (difference 0) keeps every address as a host.
                start++;
                end--;
            }

            startIpAddress = new IPAddress(new byte[] { (byte)(start >> 24), (byte)(start >> 16), (byte)(start >> 8), (byte)start });
            endIpAddress = new IPAddress(new byte[] { (byte)(end >> 24), (byte)(end >> 16), (byte)(end >> 8), (byte)end });
        }

        /// <summary>
        /// computes next Ip address in the range specified given the current successfully pinged Ip address
        /// </summary>
        /// <param name="startIpAddress"></param>
        /// <param name="endIpAddress"></param>
        /// <param name="currentIpAddress"></param>
        /// <param name="nextIpAddress"></param>
        /// <returns></returns>
        internal static bool GetNextIPAddress(IPAddress startIpAddress, IPAddress endIpAddress, IPAddress currentIpAddress,
                                                    out IPAddress nextIpAddress)
        {
            nextIpAddress = null;

            byte[] startAbytes = startIpAddress.GetAddressBytes();
            byte[] endAbytes = endIpAddress.GetAddressBytes();
            byte[] currAbytes = currentIpAddress.GetAddressBytes();

            uint start = startAbytes[0];
            start <<= 8;
            start += startAbytes[1];
            start <<= 8;
            start += startAbytes[2];
            start <<= 8;
            start += startAbytes[3];
            //
            uint end = endAbytes[0];
            end <<= 8;
            end += endAbytes[1];
            end <<= 8;
            end += endAbytes[2];
            end <<= 8;
            end += endAbytes[3];
            //
            uint current = currAbytes[0];
            current <<= 8;
            current += currAbytes[1];
            current <<= 8;
            current += currAbytes[2];
            current <<= 8;
            current += currAbytes[3];

            uint val = 0;

            // The end is the last address handed out. A current address at or beyond it, or before
            // the start, yields false and null.
            if (current >= end)
            {
                return false;
            }
            else if (current < start)
            {
                return false;
            }
            else
            {
                val = current + 1;
            }

            // create the next ip address
            byte[] newAbytes = new byte[4];
            newAbytes[3] = (byte)val;
            newAbytes[2] = (byte)(val >> 8);
            newAbytes[1] = (byte)(val >> 16);
            newAbytes[0] = (byte)(val >> 24);

            string address = string.Format("{0}.{1}.{2}.{3}", newAbytes[0], newAbytes[1], newAbytes[2], newAbytes[3]);
            if (IPAddress.TryParse(address, out nextIpAddress))
            {
                return true;
            }

            return false;           
        }
        #endregion

        #region classhelp functions
        /// <summary>
        /// compose management path using WMIscanner management object characteristic elements
        /// </summary>
        /// <param name="model"></param>
        /// <param name="serial"></param>
        /// <returns></returns>
        private static string ComposePath(string model, string serial)
        {
            // The path names the instance by both key values. If either does not match, there is
            // no instance and the first property read throws.
            string Path = "Symbol_BarcodeScanner.PartNumber='" + model + "',SerialNumber='" + serial + "'";
            return Path;
        }

        /// <summary>
        /// Decide the attribute batch size for the scanner family
        /// </summary>
        /// <param name="family"></param>
        /// <param name="firmware"></param>
        /// <returns></returns>
        private static int DecideAttributeBatchSize(string family, string firmware)
        {
            // Only SCNR_FAM_LS9208 gets 5; every other family, SCNR_FAM_DS6707 included, gets 10.
            // The family is compared exactly.
            int BatchSize = 0;

            // Decide batch size acc to the RSM particular behavior for series exceptions of the scanner families
            // For LS9208 the ids should be reduced to batches of 5 ids
            if (family == SCNR_FAM_DS6707)
            {
                BatchSize = 10;
            }
            else if (family == SCNR_FAM_LS9208)
            {
                BatchSize = 5;
            }
            else // other scnr
            {
                BatchSize = 10;
            }
            return BatchSize;
        }

        /// <summary>
        /// Extract the family down to dash level of the scnr model - do not include the dash and hardware info
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private static string ExtractFamily(string model)
        {
            string family;

            // Example: "AB1234-56" gives "AB1234". A model with no dash must be at least six
            // characters, or Substring throws.
            int dashIndex = model.IndexOf('-');
            if (dashIndex != -1 )
            {
                family = model.Substring(0, dashIndex);
            }
            else
            {
                family = model.Substring(0, 6);
            }

            return family;
        }

        /// <summary>
        /// Check attribute with exception ID for specific models
        /// </summary>
        /// <param name="xmlAttribute"></param>
        /// <param name="family"></param>
        /// <param name="firmware"></param>
        /// <param name="isExclusionId"></param>
        /// <returns></returns>
        private static bool IsExceptionId(string xmlAttribute, string family, string firmware, out bool isExclusionId)
        {
            isExclusionId = false;
            bool returnException = false;

            // The first <id>...</id> pair must be present; without it the length goes negative and
            // Substring throws, which is not caught here. A non-numeric id yields false.
            int start = xmlAttribute.IndexOf("<id>");
            int end = xmlAttribute.IndexOf("</id>");
            string strId = xmlAttribute.Substring(start + 4, end - (start + 4));
            int attId = 0;
            if (Int32.TryParse(strId, out attId))
            {
                if ((attId == 392) ||
                    (attId == 135) ||
                    (attId == 614) ||
                    (attId == 686) ||
                    (attId == 547) ||
                    (attId == 699) ||
                    (attId == 661))
                {
                    returnException = true;
                }

                // The family is compared exactly. The extra ids apply only to SCNR_FAM_DS6707, and
                // the exclusion flag is set only when its firmware also ends in "AF". Every
                // exclusion is also an exception.
                if (family == SCNR_FAM_DS6707)
                {
                    if ((attId == 361) ||
                        (attId == 366) ||
                        (attId == 576) ||
                        (attId == 579) ||
                        (attId == 580))
                    {
                        returnException = true;
                    }

                    if (firmware.EndsWith("AF"))
                    {
                        if ((attId >= 315 && attId <= 318) ||
                            (attId == 366) ||
                            (attId == 367) ||
                            (attId == 561) || 
                            (attId == 567) ||
                            (attId == 579) ||
                            (attId == 580))
                        {
                            isExclusionId = true;
                            returnException = true;
                        }
                    }
                }
            }

            return returnException;
        }

        /// <summary>
        /// Check attribute with exception ID and exclusion ID
        /// </summary>
        /// <param name="xmlAttribute"></param>
        /// <param name="exceptionList"></param>
        /// <param name="exclusionList"></param>
        /// <param name="isExclusionId"></param>
        /// <returns></returns>
        private static bool IsExceptionId(string xmlAttribute, List<int> exceptionList, List<int> exclusionList, out bool isExclusionId)
        {
            isExclusionId = false;
            bool returnException = false;

            int start = xmlAttribute.IndexOf("<id>");
            int end = xmlAttribute.IndexOf("</id>");
            string strId = xmlAttribute.Substring(start + 4, end - (start + 4));
            int attId = 0;
            if (Int32.TryParse(strId, out attId))
            {
                // Either list may be null. An id in the exclusion list is also reported as an
                // exception.
                if (exceptionList != null && exceptionList.Contains(attId))
                {
                    returnException = true;
                }
                if ( exclusionList !=null && exclusionList.Contains(attId))
                {
                    returnException = true;
                    isExclusionId = true;
                }
            }

            return returnException;
        }
        #endregion
    }
    #endregion
}
