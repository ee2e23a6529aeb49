/*
 * Manages scanner hosts for the communication manager singleton. It connects to local and remote
 * hosts over WMI, keeps one ManagedNode per address in the shared managedNodes collection, and
 * queries those nodes for scanners, driver versions and attribute values. The register,
 * unregister, discover and get-attributes workers take an AsyncCallState object so they can run on
 * another thread. Each walks one address, an address range or, for unregister and discover, every
 * registered node, checks Cancelled as it goes and reports progress and completion through the
 * instance's events. Local scanners are also reached directly through CoreScanner, where mode
 * switching runs on background threads. The static workers read the instance field directly, so
 * Instance must have created the singleton before they run.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Xml;
using System.Threading;
using System.ComponentModel;
using System.Security.Principal;
using System.Management;
using CoreScanner;


namespace NGCommRSM
{
	/// <summary>
	/// Provides methods for asynchronous symbol system management
	/// </summary>
	public partial class RsmCommunicationManager
	{

			/// <summary>
			/// Shared collection of scanner IDs, taken from its own singleton accessor rather than
			/// created per manager.
			/// </summary>
			private ScannerIdCollection scannerIdCollection = ScannerIdCollection.Instance();
			/// <summary>
			/// Maps a CoreScanner scanner ID to a set of SWITCHING_* bit flags. Flags are ORed in,
			/// so an ID keeps any bits it already had when it is switched again.
			/// </summary>
			private Dictionary<int, int> switchingInProgressDictionary = new Dictionary<int, int>();
			/// <summary>
			/// Keyed by the same scanner type names that SetLocalHostAutoSwitching matches in the
			/// GetScanners XML (USBHIDKB, USBIBMHID, SNAPI).
			/// </summary>
			private Dictionary<string, string> modeSynapseMap = new Dictionary<string, string>() { 
				{"USBHIDKB", "XUA-45001-3"},
				{"USBIBMHID", "XUA-45001-1"},
				{"SNAPI", "XUA-45001-9"}};

			/// <summary>
			/// Private constructor, so the only way to get an instance is through Instance, which
			/// runs it once under syncLock.
			/// </summary>
			RsmCommunicationManager()
			{
				// Logging settings are loaded first so that everything started below can already
				// write to the log.
				SetLogingParams(out this.loglevel, out this.logfileWriter, out this.logging);

				callStateCollection = AsyncCallStateCollection.Instance();
				managedNodes = ManagedNodeCollection.Instance();
				scannerCollection = ScannerCollection.Instance();
				scnrMgmtObjects = ScnrMgmtObjectCollection.Instance();

				// The three dispatch threads are background threads, so they do not keep the
				// process alive once the foreground threads end.
				Thread discoveryDispatchThread = new Thread(DispatchDiscoveryEvents);
                discoveryDispatchThread.Name = "Discovery event dispath thread";
                discoveryDispatchThread.IsBackground = true;
                discoveryDispatchThread.Start();

				Thread firmwareUpdateDispatchThread = new Thread(DispatchFirmwareUpdateProgressEvents);
                firmwareUpdateDispatchThread.Name = "Firmware update event dispatch thread";
                firmwareUpdateDispatchThread.IsBackground = true;
                firmwareUpdateDispatchThread.Start();

				Thread barcodeDispatchThread = new Thread(DispatchBarcodeDataEvents);
                barcodeDispatchThread.Name = "Barcode data event dispatch thread";
                barcodeDispatchThread.IsBackground = true;
                barcodeDispatchThread.Start();

				// Caches the local host's addresses before any host is registered.
				FindHostAddresses();

				this.directCoreScannerAccess = true; //Default directCoreScannerAccess is set to true.

				// Makes at most two attempts to open CoreScanner. For example, if the first try
				// fails the count becomes 1 and the condition 1 <= 1 allows a retry; if that also
				// fails the count becomes 2 and the loop stops with isCoreScnrOpen still false.
				int coreScnrOpenTryCnt = 0;
				do
				{
					InitCoreScanner();
					if (!isCoreScnrOpen)
						coreScnrOpenTryCnt++;
				}
				while (!isCoreScnrOpen && coreScnrOpenTryCnt <= 1);
			}

        /// <summary>
        /// RsmCommunicationManager singleton class instance destructor
        /// </summary>
        ~RsmCommunicationManager()
        {
            // Finalizer that closes the CoreScanner connection when the singleton is collected.
            CloseCoreScanner();
        }

        /// <summary>
        /// Enables or disables automatic mode switching of the scanners attached to the local host
        /// </summary>
        /// <returns>ResponseStatusValues.Success on success, another ResponseStatusValue on error</returns>
        public ResponseStatusValues SetLocalHostAutoSwitching(bool enable)
        {
            // Turning the feature off, or asking for it when it is already on, only records the
            // flag. The scanner sweep below runs only on an off-to-on change.
            if (this.coreScannerAutoSwitching || !enable)
            {
                this.coreScannerAutoSwitching = enable;
                return ResponseStatusValues.Success;
            }

            // Enabling needs a live CoreScanner session, because the sweep asks CoreScanner for
            // its attached scanners.
            if (!isCoreScnrOpen)
                return ResponseStatusValues.CoreScannerOpenFailure;

            //Autoswitch HID Devices
            short numScanners = 0;
            //out strings are initialized to empty string in this case                
            String outXml = String.Empty;
            // Filled in by the GetScanners call. The XML it returns is the only input the sweep
            // uses.
            int status = -1;
            int[] scannerIDList = new int[MAX_NUM_DEVICES];

            // Returns up to MAX_NUM_DEVICES scanner IDs, together with an XML description that has
            // a scanners/scanner element per device carrying a type attribute.
            InvokeCoreScannerGetScanners(out numScanners, scannerIDList, out outXml, out status);

            XmlDocument outXmlDoc = new XmlDocument();

            // LoadXml throwing on malformed or empty XML lands in the outer catch. The flag is
            // then left unchanged and a GetScanners failure is reported, although any switching
            // threads already started keep running.
            try
            {
                outXmlDoc.LoadXml(outXml);
                // XPath selects the text of the scannerID child of every scanner whose type
                // attribute is USBHIDKB. A non-numeric ID fails TryParse and is skipped.
                foreach (XmlNode xnode in outXmlDoc.SelectNodes("/scanners/scanner[@type=\"USBHIDKB\"]" + "/scannerID/text()"))
                {
                    int scnrId = 0;
                    if (Int32.TryParse(xnode.InnerText, out scnrId))
                    {
                        // The ContainsKey guard stops Add from throwing when the same ID is
                        // reported twice or is still present from an earlier sweep.
                        if (!this.switchingInProgressDictionary.ContainsKey(scnrId))
                        {
                            this.switchingInProgressDictionary.Add(scnrId, 0);
                        }

                        // Local scanners are represented with the loopback address and empty
                        // serial and model, since only the ID and type are needed for the switch.
                        Scanner scnr = new Scanner(IPAddress.Loopback, "", "");
                        scnr.Id = scnrId;
                        scnr.ScannerType = SCANNER_HIDKB;

                        this.switchingInProgressDictionary[scnrId] = this.switchingInProgressDictionary[scnrId] | SWITCHING_HIDKB;

                        // Each scanner switches on its own background thread, with the Scanner
                        // passed as the thread's start object, so one slow device does not hold up
                        // the loop or the caller.
                        Thread t = new Thread(switchToRSMAsync);
                        t.IsBackground = true;
                        t.Start(scnr);
                    }
                }
                // Same handling as the HID keyboard loop for USBIBMHID scanners, except that the
                // SWITCHING_OPOS bit is set.
                foreach (XmlNode xnode in outXmlDoc.SelectNodes("/scanners/scanner[@type=\"USBIBMHID\"]" + "/scannerID/text()"))
                {
                    int scnrId = 0;
                    if (Int32.TryParse(xnode.InnerText, out scnrId))
                    {
                        if (!this.switchingInProgressDictionary.ContainsKey(scnrId))
                        {
                            this.switchingInProgressDictionary.Add(scnrId, 0);
                        }

                        Scanner scnr = new Scanner(IPAddress.Loopback, "", "");
                        scnr.Id = scnrId;
                        scnr.ScannerType = SCANNER_IBMHID;

                        this.switchingInProgressDictionary[scnrId] = this.switchingInProgressDictionary[scnrId] | SWITCHING_OPOS;

                        Thread t = new Thread(switchToRSMAsync);
                        t.IsBackground = true;
                        t.Start(scnr);
                    }
                }
                //Autoswitch through USBCDC devices
                foreach (XmlNode xnode in outXmlDoc.SelectNodes("/scanners/scanner[@type=\"SNAPI\"]"))
                {
                    // The outer catch drops a SNAPI entry whose scannerID child is missing,
                    // because SelectSingleNode then yields null and reading InnerText throws. The
                    // loop then moves on to the next entry.
                    try
                    {
                        int scnrId = 0;
                        if (Int32.TryParse(xnode.SelectSingleNode(TAG_NAME_SCANNERID).InnerText, out scnrId))
                        {
                            if (!this.switchingInProgressDictionary.ContainsKey(scnrId))
                            {
                                this.switchingInProgressDictionary.Add(scnrId, 0);
                            }

                            Scanner scnr = new Scanner(IPAddress.Loopback, "", "");
                            scnr.Id = scnrId;
                            scnr.ScannerType = SCANNER_SNAPI;

                            // Catches a missing serial element the same way, skipping only that
                            // scanner.
                            try
                            {
                                // With a serial present, SwitchHostMode runs synchronously on this
                                // thread. With an empty serial the scanner gets the SNAPI and
                                // error bits and is switched on a background thread like the HID
                                // types.
                                if (xnode.SelectSingleNode(TAG_NAME_SERIAL).InnerText == "")
                                {
                                    //snapi scanners without serial number cannot be identified, so they are autoswitched.
                                    this.switchingInProgressDictionary[scnrId] = this.switchingInProgressDictionary[scnrId] | SWITCHING_SNAPI | SWITCHING_SNAPI_ERROR;

                                    Thread t = new Thread(switchToRSMAsync);
                                    t.IsBackground = true;
                                    t.Start(scnr);
                                }
                                else
                                {
                                    SwitchHostMode(scnr, SCANNER_SNAPI);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                    }
                    catch (Exception)
                    {
                    }
                }
                //Autoswitch TT Devices
                foreach (XmlNode xnode in outXmlDoc.SelectNodes("/scanners/scanner[@type=\"USBIBMTT\"]" + "/scannerID/text()"))
                {
                    // USBIBMTT scanners are registered in the dictionary and started on a
                    // switching thread; this loop sets no SWITCHING_* bit before the thread
                    // starts.
                    int scnrId = 0;
                    if (Int32.TryParse(xnode.InnerText, out scnrId))
                    {
                        if (!this.switchingInProgressDictionary.ContainsKey(scnrId))
                        {
                            this.switchingInProgressDictionary.Add(scnrId, 0);
                        }

                        Scanner scnr = new Scanner(IPAddress.Loopback, "", "");
                        scnr.Id = scnrId;
                        scnr.ScannerType = SCANNER_IBMTT;

                        Thread t = new Thread(switchToRSMAsync);
                        t.IsBackground = true;
                        t.Start(scnr);
                    }
                }
            }
            catch (Exception)
            {
                return ResponseStatusValues.CoreScannerGetScannersFailure;
            }

            // Reached only when the whole sweep completed without an exception escaping to the
            // outer catch.
            this.coreScannerAutoSwitching = enable;
            return ResponseStatusValues.Success;
        }

        /// <summary>
        /// Sets the HostAutSwitchingEnbaled property for Host and its peer nodes.
        /// </summary>
        /// <param name="enable">The HostAutSwitchingEnbaled value</param>
        /// <returns>Response status value Success.</returns>
        public ResponseStatusValues SetHostAutoSwitching(bool enable)
        {
            // Walks every registered node. The first node whose WMI update throws ends the method
            // with ManagementError, so nodes earlier in the enumeration keep the new value and
            // later ones are left untouched.
            foreach (KeyValuePair<IPAddress, ManagedNode> kvp in managedNodes)
            {
                ManagedNode node = kvp.Value;
                try
                {
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(node.MgmtScope, new WqlObjectQuery(WMI_RSM_DRIVER_QUERY));
                    foreach (ManagementObject objScnrMgmt in searcher.Get())
                    {
                        // SetPropertyValue changes only the local copy of the WMI object. Put
                        // writes it back to the host's provider.
                        objScnrMgmt.SetPropertyValue(HOST_AUTO_SWITCHING_ENABLED, enable);
                        objScnrMgmt.Put();
                    }
                }
                catch
                {
                    Instance().Log("Failed in setting HostAutSwitchingEnabaled property to True");
                    return ResponseStatusValues.ManagementError;
                }
            }
            return ResponseStatusValues.Success;
        }

		/// <summary>
		/// Gets the RSM Driver Provider version
		/// </summary>
		/// <param name="hostIpAddress">Host IP Address of the scanner</param>
		/// <param name="version">RSM Driver Provider version</param>
		/// <returns>Response status value Success</returns>
		public ResponseStatusValues GetRSMDriverProviderVersion(IPAddress hostIpAddress, out String version)
		{
			// Set before any early return so the out parameter is always empty on failure.
			version = String.Empty;
			ManagedNode hostNode;
			bool isHostRegistered = managedNodes.GetNode(hostIpAddress, out hostNode);
			// An unknown host is connected on demand. The node is then fetched again, because
			// ConnectHost adds a new node to managedNodes instead of returning it.
			if (!isHostRegistered)
			{
				bool isHostConnected = ConnectHost(hostIpAddress);
				if (!isHostConnected)
					{
						Instance().Log("Failed to connect to host. Host IP address: " + hostIpAddress.ToString());
						return ResponseStatusValues.HostRegistrationFailure;
					}
					managedNodes.GetNode(hostIpAddress, out hostNode);
			}
			try
			{
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(hostNode.MgmtScope, new WqlObjectQuery(WMI_RSM_DRIVER_QUERY));
				// Several driver objects may be returned. The first one with a non-null version
				// property wins.
				foreach (ManagementObject objScnrMgmt in searcher.Get())
				{
					object versionObj = objScnrMgmt[RSM_DRIVER_PROVIDER_VERSION];
					if (versionObj != null)
					{
						version = versionObj.ToString();
						break;
					}
				}
				// No object, or only objects without the property, leaves the version empty, and
				// that is reported as PropertyNotSupported rather than Success.
				if (String.IsNullOrEmpty(version))
				{
					return ResponseStatusValues.PropertyNotSupported;
				}
			}
			catch
			{
				Instance().Log("Failed to obtain RSM Driver WMI Object Version property");
				return ResponseStatusValues.PropertyNotSupported;
			}
			return ResponseStatusValues.Success;
		}

		/// <summary>
		/// Send Image mode command to Scanner.
		/// </summary>
		/// <param name="ScannerID">ID of the scanner as obtained from the corescanner.</param>
		/// <returns>Indicates whether the mode switch is successful</returns>
		public bool SwitchToImageMode(int ScannerID)
		{
			String outXML = String.Empty;
			int status = 1;
			String inXML = "<inArgs><scannerID>" + ScannerID + "</scannerID></inArgs>";

			// Runs the CoreScanner command identified by the first argument on the given scanner
			// ID. Only a status of 0 counts as success; any other value gives false.
			InvokeCoreScannerExecCommand(3000, ref inXML, out outXML, out status, true);

			if (status == 0) return true;

			return false;
		}
		/// <summary>
		/// Send Barcode mode command to Scanner.
		/// </summary>
		/// <param name="ScannerID">ID of the scanner as obtained from the corescanner.</param>
		/// <returns>Indicates whether the mode switch is successful</returns>
		public bool SwitchToBarcodeMode(int ScannerID)
		{
			String outXML = String.Empty;
			int status = 1;
			String inXML = "<inArgs><scannerID>" + ScannerID + "</scannerID></inArgs>";

			// Same pattern as SwitchToImageMode, with a different command code.
			InvokeCoreScannerExecCommand(3500, ref inXML, out outXML, out status, true);

            if (status == 0) return true;
			
			return false;
		}

		/// <summary>
		/// Refreshes the scanner.
		/// </summary>
		/// <param name="scanner">The scanner.</param>
		/// <returns>Response status value Success on success</returns>
		public ResponseStatusValues RefreshScanner(ref IScanner scanner)
		{
			ResponseStatusValues returnResult = ResponseStatusValues.Default;
			// Local scanners are refreshed through CoreScanner when it is available. Every other
			// scanner goes through the WMI lookup on its registered host below.
			if (IsLocalScanner(scanner) && IsCoreScannerAvailable())
			{
				Scanner newScanner = new Scanner(scanner.HostIpAddress, scanner.SerialNumber, scanner.Model);

				// The caller's reference is replaced only when the details were read. On failure
				// the old object is kept and GenericFailure is returned.
				if(GetLocalScannerDetails(ref newScanner))
				{
					scanner = newScanner;
					returnResult = ResponseStatusValues.Success;
				}
				else
				{
					returnResult = ResponseStatusValues.GenericFailure;
				}

				return returnResult;
			}

			ManagedNode mgdNode = null;
			bool isHostRegistered = managedNodes.GetNode(scanner.HostIpAddress, out mgdNode);
			if (isHostRegistered)
			{
				// Locks the node so the refresh cannot interleave with DiscoverScannersOnHost,
				// which rebuilds the same node's scanner list under this lock.
				lock (mgdNode.SyncObject)
				{
					ManagementObjectSearcher searcher = new ManagementObjectSearcher(mgdNode.MgmtScope,
                                                    new WqlObjectQuery("SELECT * FROM Symbol_BarcodeScanner WHERE SerialNumber = '" + EscapeWqlString(scanner.SerialNumber) + "'"));
                    try
					{
						foreach (ManagementObject scnrMgmtObj in searcher.Get())
						{
							// The serial is compared again in code, and only an exact string match
							// is accepted. If no object matches, returnResult stays Default.
							if (scnrMgmtObj[SERIAL_NUM] != null && scnrMgmtObj[SERIAL_NUM].ToString() == scanner.SerialNumber)
							{
                                Scanner newScanner = new Scanner(scanner.HostIpAddress, scnrMgmtObj[SERIAL_NUM].ToString(), scnrMgmtObj[MODEL_NUM].ToString());
                                GetAdditionalScannerDetails(mgdNode, scnrMgmtObj, ref newScanner);
								// Properties are read from the WMI object after the additional
								// details are filled in, so values from both sources end up on the
								// new Scanner.
								newScanner.ReadProperties(scnrMgmtObj.Properties);
                                Instance().Log(5, string.Format("Refreshed scanner: {0}",newScanner.ToString()));
								scanner = newScanner;
								returnResult = ResponseStatusValues.Success;
								break;
							}
						}
					}
					catch (Exception ex)
					{
						Instance().Log(ex.Message);
                        Instance().Log(ex.StackTrace);
                        returnResult = ResponseStatusValues.ManagementError;
					}
				}
			}
			else
			{
				returnResult = ResponseStatusValues.HostRegistrationFailure;
			}
			return returnResult;
		}
		/// <summary>
		/// Instance method to get the instance of communication manager
		/// </summary>
		/// <returns>Communication manager instnace</returns>
		public static RsmCommunicationManager Instance()
		{
			// Lazy singleton: the lock makes concurrent first callers create exactly one instance.
			// The constructor, including the CoreScanner open attempts, runs while the lock is
			// held.
			lock (syncLock)
			{
				if (instance == null)
				{
					instance = new RsmCommunicationManager();
				}
			}

			return instance;
		}
		
		#region Private methods
		private static string EscapeWqlString(string value)
		{
			// Null serials become an empty string so the query text can still be built.
			if (value == null)
				return String.Empty;
			// Backslashes are doubled before quotes are escaped, so the backslash added in front
			// of a quote is not doubled again. For example, the input A'B\C becomes A\'B\\C.
			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}
		private void FindHostAddresses()
		{
			// Stores every address resolved for this machine's own host name in hostAddresses.
			string hostName = Dns.GetHostName();
			hostAddresses = Dns.GetHostAddresses(hostName);
		}
		private static void RegisterHosts(object callStateObj)
		{
			// Thread-pool style entry point. Anything other than an AsyncCallState is ignored, and
			// no completion event is raised for it.
			if (!(callStateObj is AsyncCallState)) return;
			AsyncCallState callState = (AsyncCallState)callStateObj;

			Exception operationException = null;

			if (null != callState.HostIpAddress)
			{
				// A single address counts as one host, so its progress goes straight to 100
				// percent after the one attempt.
				callState.TotalCount = 1;
				ConnectHost(callState);
			}
			else
			{
				if (IsValidIpAddressRange(callState.StartIpAddress, callState.EndIpAddress))
				{
					int hostCount = FindHostCount(callState.StartIpAddress, callState.EndIpAddress);
					callState.TotalCount = hostCount;

					IPAddress startIpAddress = callState.StartIpAddress;
					IPAddress currentIpAddress;

					// The do-while always tries the start address first. GetNextIPAddress then
					// writes the following address into startIpAddress and returns false once the
					// range is exhausted, which ends the loop.
					do
					{
						// Cancellation is checked before each host, so a host already being
						// connected finishes first.
						if (callState.Cancelled)
						{
							break;
						}
						currentIpAddress = startIpAddress;
						callState.HostIpAddress = currentIpAddress;

						ConnectHost(callState);
					}
					while (GetNextIPAddress(callState.StartIpAddress, callState.EndIpAddress, currentIpAddress, out startIpAddress));
				}
				else
				{
					// An invalid range raises no progress events. It is reported only through the
					// completion event's Error.
					operationException = new Exception(INVALID_IP_ADDRESS_RANGE);
				}
			}
			// The completion event carries the range error, if any, and the Cancelled flag. Errors
			// for individual hosts go out only through the progress events.
			if (null != RsmCommunicationManager.instance.RegisterHostsCompleted)
			{
				AsyncCompletedEventArgs asyncCompletedEventArgs = new AsyncCompletedEventArgs(operationException,
					callState.Cancelled, callState.UserState);
				RsmCommunicationManager.instance.RegisterHostsCompleted(RsmCommunicationManager.instance, asyncCompletedEventArgs);
			}
            // The call state is removed from the shared collection by its UserState once the
            // operation has finished, cancelled or not.
            callStateCollection.RemoveValue(callState.UserState);
        }        
		private static bool ConnectHost(AsyncCallState callState)
		{
			// Overload used by RegisterHosts, which always wants a progress event per host.
			bool fireProgressEvent = true;
			return ConnectHost(callState, fireProgressEvent);
		}
		private static bool ConnectHost(AsyncCallState callState, bool fireProgressEvent)
		{
			bool hostRegistered = false;
			Exception operationException = null;

			// A cancelled call does nothing, returns false and does not advance TriedCount.
			if (!callState.Cancelled)
			{
				ManagedNode managedNode;
				bool isAlreadyRegistered = managedNodes.GetNode(callState.HostIpAddress, out managedNode);
				// A node whose ErrorCount is above zero, raised by a failed scanner search in
				// DiscoverScannersOnHost, is thrown away and rebuilt with a fresh connection
				// instead of being reused.
				if (isAlreadyRegistered && managedNode.ErrorCount > 0)
				{
					managedNodes.Remove(managedNode.IpAddress); // remove the existing host node and create a new host node.
					isAlreadyRegistered = false;
				}

				if (!isAlreadyRegistered)
				{
					ManagedNode newManagedNode = new ManagedNode(callState.HostIpAddress);
					ConnectionOptions options = new ConnectionOptions();
					// Packet-level authentication with impersonation and enabled privileges is
					// used for the WMI connection. The same options object is stored on the node
					// for later use.
					options.Authentication = AuthenticationLevel.Packet;
					options.Impersonation = ImpersonationLevel.Impersonate;
					options.EnablePrivileges = true;
					// Builds a UNC-style path: two backslashes, the address, then WMI_NAMESPACE.
					ManagementScope scope = new ManagementScope("\\\\" + callState.HostIpAddress.ToString() + WMI_NAMESPACE, options);

					// Connect Host
					try
					{
						// Connect throws if the host cannot be reached or refuses access. The
						// failure becomes this host's progress error, and no node is added.
						scope.Connect();

                        hostRegistered = true;

					}
					catch (Exception ex)
					{
						operationException = new Exception(CONNECTION_FAILURE, ex);
						hostRegistered = false;
						RsmCommunicationManager.Instance().Log(ex.Message);
                        RsmCommunicationManager.Instance().Log(ex.StackTrace);
                    }

					if (hostRegistered)
					{
						// Subscribe events.
						if (!RsmCommunicationManager.instance.DirectCoreScannerAccess || !IsLocalHost(callState.HostIpAddress) || !IsCoreScannerAvailable())
						{
							EventQuery discoveryEventsQuery = new EventQuery(WMI_DISCOVERY_EVENT_QUERY);
							ManagementEventWatcher discoveryEventWatcher = new ManagementEventWatcher(scope, discoveryEventsQuery);

							WmiDiscoveryEventsHandler wmiDiscoveryEventsHandler = new WmiDiscoveryEventsHandler(callState.HostIpAddress);
							discoveryEventWatcher.EventArrived += new EventArrivedEventHandler(wmiDiscoveryEventsHandler.EventArrived);
							discoveryEventWatcher.Stopped += new StoppedEventHandler(wmiDiscoveryEventsHandler.StoppedEvent);

							EventQuery firmwareUpdateEventsQuery = new EventQuery(WMI_FIRMWAREUPDATE_EVENT_QUERY);
							ManagementEventWatcher firmwareUpdateEventWatcher = new ManagementEventWatcher(scope, firmwareUpdateEventsQuery);

							WmiFirmwareUpdateEventsHandler wmiFirmwareUpdateEventsHandler = new WmiFirmwareUpdateEventsHandler(callState.HostIpAddress);
							firmwareUpdateEventWatcher.EventArrived += new EventArrivedEventHandler(wmiFirmwareUpdateEventsHandler.EventArrived);

							// Start event watchers
							try
							{
								// Each watcher is stored on the node only after its Start
								// succeeds. If the firmware watcher fails, the discovery watcher
								// is kept and the firmware one is not.
								discoveryEventWatcher.Start();
								newManagedNode.DiscoveryEventWatcher = discoveryEventWatcher;
								firmwareUpdateEventWatcher.Start();

								newManagedNode.FirmwareUpdateEventWatcher = firmwareUpdateEventWatcher;
							}
							catch (Exception ex)
							{
								operationException = new Exception(EVENT_SUBSCRIPTION_FAILURE, ex);
								RsmCommunicationManager.Instance().Log(ex.Message);
                                RsmCommunicationManager.Instance().Log(ex.StackTrace);
                            }
						}

						// The node is added even if event subscription failed. The subscription
						// error is passed on only through the progress event's Error.
						newManagedNode.MgmtOptions = options;
						newManagedNode.MgmtScope = scope;

						managedNodes.AddNode(newManagedNode);
						try
						{
							ManagementObjectSearcher searcher = new ManagementObjectSearcher(newManagedNode.MgmtScope, new WqlObjectQuery(WMI_RSM_DRIVER_QUERY));
							// Every driver object on a newly registered host gets
							// HostAutoSwitchingEnabled set to true and written back with Put. A
							// failure here is logged and does not undo the registration.
							foreach (ManagementObject objScnrMgmt in searcher.Get())
							{
								objScnrMgmt.SetPropertyValue(HOST_AUTO_SWITCHING_ENABLED, true);
								objScnrMgmt.Put();
							}
						}
						catch
						{
							RsmCommunicationManager.Instance().Log("Failed to set HostAutSwitchingEnbaled property to True");
						}
					}
				}
				else
				{
					// An already registered, error-free node counts as a success without
					// reconnecting.
					hostRegistered = true;
				}

				callState.TriedCount += 1;
				if (fireProgressEvent)
				{
					// Integer percentage of hosts tried so far. For example, with 3 hosts in range
					// the first attempt reports 100 / 3 = 33 and the third reports 100.
					int progressPercentage = (callState.TriedCount * 100) / callState.TotalCount;
					if (null != RsmCommunicationManager.instance.RegisterHostsProgressChanged)
					{
						RegisterHostsProgressChangedEventArgs progressChangedEventArgs = new RegisterHostsProgressChangedEventArgs(callState.HostIpAddress.ToString(),
							operationException, progressPercentage, callState.UserState);
						RsmCommunicationManager.instance.RegisterHostsProgressChanged(RsmCommunicationManager.instance, progressChangedEventArgs);
					}
				}
			}

			return hostRegistered;
		}
		/// <summary>
		/// Synchronous variant used by GetRSMDriverProviderVersion. It follows the same rebuild,
		/// connect, subscribe and auto-switch steps, but with no call state and no events; failures
		/// are only logged.
		/// </summary>
		private static bool ConnectHost(IPAddress hostIPAddress)
		{
			bool hostRegistered = false;

			ManagedNode managedNode;
			bool isAlreadyRegistered = managedNodes.GetNode(hostIPAddress, out managedNode);
			// A node with recorded errors is replaced by a fresh connection, as in the call-state
			// overload.
			if (isAlreadyRegistered && managedNode.ErrorCount > 0)
			{
				managedNodes.Remove(managedNode.IpAddress); // remove the existing host node and create a new host node.
				isAlreadyRegistered = false;
			}

			if (!isAlreadyRegistered)
			{
				ManagedNode newManagedNode = new ManagedNode(hostIPAddress);
				ConnectionOptions options = new ConnectionOptions();
				options.Authentication = AuthenticationLevel.Packet;
				options.Impersonation = ImpersonationLevel.Impersonate;
				options.EnablePrivileges = true;
				ManagementScope scope = new ManagementScope("\\\\" + hostIPAddress.ToString() + WMI_NAMESPACE, options);

				// Connect Host
				try
				{
					scope.Connect();
					hostRegistered = true;

				}
				catch (Exception ex)
				{
					hostRegistered = false;
					RsmCommunicationManager.Instance().Log(CONNECTION_FAILURE);
					RsmCommunicationManager.Instance().Log(ex.Message);
                    RsmCommunicationManager.Instance().Log(ex.StackTrace);
                }

				if (hostRegistered)
				{
					// Subscribe events.
					if (!RsmCommunicationManager.instance.DirectCoreScannerAccess || !IsLocalHost(hostIPAddress) || !IsCoreScannerAvailable())
					{
						EventQuery discoveryEventsQuery = new EventQuery(WMI_DISCOVERY_EVENT_QUERY);
						ManagementEventWatcher discoveryEventWatcher = new ManagementEventWatcher(scope, discoveryEventsQuery);

						WmiDiscoveryEventsHandler wmiDiscoveryEventsHandler = new WmiDiscoveryEventsHandler(hostIPAddress);
						discoveryEventWatcher.EventArrived += new EventArrivedEventHandler(wmiDiscoveryEventsHandler.EventArrived);
						discoveryEventWatcher.Stopped += new StoppedEventHandler(wmiDiscoveryEventsHandler.StoppedEvent);

						EventQuery firmwareUpdateEventsQuery = new EventQuery(WMI_FIRMWAREUPDATE_EVENT_QUERY);
						ManagementEventWatcher firmwareUpdateEventWatcher = new ManagementEventWatcher(scope, firmwareUpdateEventsQuery);

						WmiFirmwareUpdateEventsHandler wmiFirmwareUpdateEventsHandler = new WmiFirmwareUpdateEventsHandler(hostIPAddress);
						firmwareUpdateEventWatcher.EventArrived += new EventArrivedEventHandler(wmiFirmwareUpdateEventsHandler.EventArrived);

						// Start event watchers
						try
						{
							discoveryEventWatcher.Start();
							newManagedNode.DiscoveryEventWatcher = discoveryEventWatcher;
							firmwareUpdateEventWatcher.Start();

							newManagedNode.FirmwareUpdateEventWatcher = firmwareUpdateEventWatcher;
						}
						catch (Exception ex)
						{
							RsmCommunicationManager.Instance().Log(EVENT_SUBSCRIPTION_FAILURE);
							RsmCommunicationManager.Instance().Log(ex.Message);
                            RsmCommunicationManager.Instance().Log(ex.StackTrace);
                        }
					}

					newManagedNode.MgmtOptions = options;
					newManagedNode.MgmtScope = scope;

					// The node goes into managedNodes only after a successful Connect, so a false
					// return always means no node exists for the address.
					managedNodes.AddNode(newManagedNode);
					try
					{
						ManagementObjectSearcher searcher = new ManagementObjectSearcher(newManagedNode.MgmtScope, new WqlObjectQuery(WMI_RSM_DRIVER_QUERY));
						foreach (ManagementObject objScnrMgmt in searcher.Get())
						{
							objScnrMgmt.SetPropertyValue(HOST_AUTO_SWITCHING_ENABLED, true);
							objScnrMgmt.Put();
						}
					}
					catch
					{
						RsmCommunicationManager.Instance().Log("Failed in setting HostAutoSwitchingEnbaled property to True");
					}
				}
			}
			else
			{
				hostRegistered = true;
			}
			return hostRegistered;
		}
		private static void UnregisterHosts(object callStateObj)
		{
			// Ignores anything other than an AsyncCallState.
			if (!(callStateObj is AsyncCallState)) return;
			AsyncCallState callState = (AsyncCallState)callStateObj;
			Exception operationException = null;

			if (null != callState.HostIpAddress)
			{
				callState.TotalCount = 1;
				// DisconnectHost only stops the watchers and reports progress. The node itself is
				// removed from managedNodes right after.
				DisconnectHost(callState);
				managedNodes.Remove(callState.HostIpAddress);
			}
			else
			{
				// The range is required only to have both ends set; it is not run through
				// IsValidIpAddressRange as RegisterHosts does.
				if (null != callState.StartIpAddress && null != callState.EndIpAddress)
				{
					IPAddress startAddress = callState.StartIpAddress;
					IPAddress endAddress = callState.EndIpAddress;
					int hostCount = FindHostCount(startAddress, endAddress);
					callState.TotalCount = hostCount;

					IPAddress startIpAddress = callState.StartIpAddress;
					IPAddress currentIpAddress;

					do
					{
						if (callState.Cancelled)
						{
							break;
						}
						currentIpAddress = startIpAddress;
						callState.HostIpAddress = currentIpAddress;

						DisconnectHost(callState);
						managedNodes.Remove(callState.HostIpAddress);
					}
					while (GetNextIPAddress(startAddress, endAddress, currentIpAddress, out startIpAddress));
				}
				else
				{
					// With no address or range given, every node is dropped under the collection's
					// lock. The loop only leaves HostIpAddress set to the last key, and no
					// per-host progress events or watcher stops happen in this branch.
					lock(managedNodes.SyncObject)
					{
						foreach (KeyValuePair<IPAddress, ManagedNode> kvp in managedNodes)
						{
							callState.HostIpAddress = kvp.Key;
						}
						managedNodes.RemoveAll();
					}
				}
			}
			// The completion event is raised even when the call was cancelled part-way through a
			// range.
			if (null != RsmCommunicationManager.instance.UnregisterHostsCompleted)
			{
				AsyncCompletedEventArgs asyncCompletedEventArgs = new AsyncCompletedEventArgs(operationException,
					callState.Cancelled, callState.UserState);
				RsmCommunicationManager.instance.UnregisterHostsCompleted(RsmCommunicationManager.instance, asyncCompletedEventArgs);
			}
		}
		private static bool DisconnectHost(AsyncCallState callState)
		{
			bool hostUnRegistered = false;
			Exception operationException = null;

			// A cancelled call returns false and reports no progress.
			if (!callState.Cancelled)
			{
				ManagedNode managedNode;
				bool isHostRegistered = managedNodes.GetNode(callState.HostIpAddress, out managedNode);
				if (isHostRegistered)
				{
					// UnSubscribe events.
					if (!RsmCommunicationManager.instance.DirectCoreScannerAccess || !IsLocalHost(callState.HostIpAddress) || !IsCoreScannerAvailable())
					{
						// Either watcher may be null if its subscription never succeeded, hence
						// the null-conditional Stop calls.
						ManagementEventWatcher discoveryEventWatcher = managedNode.DiscoveryEventWatcher;
						ManagementEventWatcher firmwareUpdateEventWatcher = managedNode.FirmwareUpdateEventWatcher;

						discoveryEventWatcher?.Stop();
						firmwareUpdateEventWatcher?.Stop();
					}
				}
				else
				{
					// An unknown address still counts as unregistered and returns true. The
					// missing registration is reported only through this host's progress event.
					operationException = new Exception(HOST_NOT_REGISTERED);
				}
				hostUnRegistered = true;

				callState.TriedCount += 1;
				// Same integer percentage as registration, based on TriedCount over TotalCount.
				int progressPercentage = (callState.TriedCount * 100) / callState.TotalCount;
				UnregisterHostsProgressChangedEventArgs progressChangedEventArgs = new UnregisterHostsProgressChangedEventArgs(callState.HostIpAddress.ToString(),
					operationException, progressPercentage, callState.UserState);
				if (null != RsmCommunicationManager.instance.UnregisterHostsProgressChanged)
				{
					RsmCommunicationManager.instance.UnregisterHostsProgressChanged(RsmCommunicationManager.instance, progressChangedEventArgs);
				}
			}

			return hostUnRegistered;
		}       
		private static void DiscoverScanners(object callStateObj)
		{
			// Overload used when events are wanted, so each host reports progress and the run
			// reports completion.
			bool fireEvents = true;
			DiscoverScanners(callStateObj, fireEvents);
		}
		private static void DiscoverScanners(object callStateObj, bool fireEvents)
		{
			// Non-AsyncCallState input is ignored, and the call state is then not removed from the
			// collection.
			if (!(callStateObj is AsyncCallState)) return;
			AsyncCallState callState = (AsyncCallState)callStateObj;
			Exception operationException = null;

			if (null != callState.HostIpAddress)
			{
				callState.TotalCount = 1;
				DiscoverScannersOnHost(callState, fireEvents);
			}
			else
			{
				if (null != callState.StartIpAddress && null != callState.EndIpAddress)
				{
					// An invalid range is reported only through the completion Error, with no
					// per-host progress.
					if (IsValidIpAddressRange(callState.StartIpAddress, callState.EndIpAddress))
					{
						int hostCount = FindHostCount(callState.StartIpAddress, callState.EndIpAddress);
						callState.TotalCount = hostCount;

						IPAddress startIpAddress = callState.StartIpAddress;
						IPAddress currentIpAddress;

						do
						{
							if (callState.Cancelled)
							{
								break;
							}
							currentIpAddress = startIpAddress;
							callState.HostIpAddress = currentIpAddress;

							DiscoverScannersOnHost(callState, fireEvents);
						}
						while (GetNextIPAddress(callState.StartIpAddress, callState.EndIpAddress, currentIpAddress, out startIpAddress));
					}
					else
					{
						operationException = new Exception(INVALID_IP_ADDRESS_RANGE);
					}
				}
				else
				{
					// With no address or range, every currently registered node is searched.
					// GetKeys gives a snapshot, so TotalCount is the node count at this moment.
					IPAddress[] ipAddresses = managedNodes.GetKeys();
					if (null != ipAddresses)
					{
						callState.TotalCount = ipAddresses.GetLength(0);
						foreach (IPAddress ipAddress in ipAddresses)
						{
							if (callState.Cancelled)
							{
								break;
							}
							callState.HostIpAddress = ipAddress;
							DiscoverScannersOnHost(callState, fireEvents);
						}
					}
				}
			}

			// With fireEvents false, both the completion event and the per-host progress events
			// are suppressed.
			if (fireEvents && null != RsmCommunicationManager.instance.DiscoverScannersCompleted)
			{
				AsyncCompletedEventArgs asyncCompletedEventArgs = new AsyncCompletedEventArgs(operationException,
					callState.Cancelled, callState.UserState);
				RsmCommunicationManager.instance.DiscoverScannersCompleted(RsmCommunicationManager.instance, asyncCompletedEventArgs);
			}
			// The call state is removed whether or not events were raised.
			callStateCollection.RemoveValue(callState.UserState);
		}        
		private static void DiscoverScannersOnHost(AsyncCallState callState, bool fireProgressEvent)
		{
			if (null != callState.HostIpAddress)
			{
				Exception operationException = null;
				ManagedNode managedNode = null;
				DiscoverScannersProgressChangedEventArgs progressChangedEventArgs = null;

				bool isHostRegistered = managedNodes.GetNode(callState.HostIpAddress, out managedNode);
				if (isHostRegistered)
				{
					// Held for the whole search so RefreshScanner and other discovery runs cannot
					// see or change a half-rebuilt scanner list.
					lock(managedNode.SyncObject)
					{
						ManagementObjectSearcher searcher = new ManagementObjectSearcher(managedNode.MgmtScope, new WqlObjectQuery(WMI_BARCODE_SCANNER_QUERY));
						// Cleared before querying so the node lists only what this search returns.
						// If the search throws part-way through, the scanners added before the
						// failure remain.
						managedNode.ClearScanners();
						try
						{
							foreach (ManagementObject scnrMgmtObj in searcher.Get())
							{
								// Each scanner is built from the serial and model properties, then
								// enriched with additional details and the remaining WMI
								// properties.
								Scanner scanner = new Scanner(callState.HostIpAddress, scnrMgmtObj[SERIAL_NUM].ToString(), scnrMgmtObj[MODEL_NUM].ToString());
								GetAdditionalScannerDetails(managedNode, scnrMgmtObj, ref scanner);
								scanner.ReadProperties(scnrMgmtObj.Properties);

								// The scanner goes into the global scanner collection and the
								// node's own list. Its WMI object is cached in scnrMgmtObjects so
								// GetAttributes can reuse it without a new lookup.
								scannerCollection.AddScanner(scanner);
								managedNode.AddScanner(scanner);
                                RsmCommunicationManager.instance.Log(5, string.Format("Discovered scanner: {0}",scanner.ToString()));

								scnrMgmtObjects.Add(scanner, scnrMgmtObj);
							}

						}
						catch (Exception ex)
						{
							RsmCommunicationManager.Instance().Log(ex.Message);
                            RsmCommunicationManager.Instance().Log(ex.StackTrace);
                            operationException = new Exception(SCANNER_SEARCH_ERROR, ex);
							// Marks the node as faulty, which makes the next ConnectHost for this
							// address drop it and reconnect.
							managedNode.ErrorCount++;
						}

						// Generate discovery progress event.
						if (fireProgressEvent)
						{
							// In this branch TriedCount advances only when progress is reported.
							// The event arguments include a snapshot of the node's scanners.
							callState.TriedCount += 1;
							int progressPercentage = (callState.TriedCount * 100) / callState.TotalCount;
							progressChangedEventArgs = new DiscoverScannersProgressChangedEventArgs(managedNode.IpAddress.ToString(),
								operationException, managedNode.GetScanners(), progressPercentage, callState.UserState);
						}
					}
				}
				else
				{
					operationException = new Exception(HOST_NOT_REGISTERED);
					// For an unregistered host TriedCount advances whether or not progress is
					// reported, and the event carries an empty scanner array.
					callState.TriedCount += 1;
					int progressPercentage = (callState.TriedCount * 100) / callState.TotalCount;
					if (fireProgressEvent)
					{
						progressChangedEventArgs = new DiscoverScannersProgressChangedEventArgs(callState.HostIpAddress.ToString(),
							operationException, new IScanner[0], progressPercentage, callState.UserState);
					}
				}
				// The event is raised after the node lock has been released, so handlers do not
				// run while the lock is held.
				if (fireProgressEvent)
				{
					if (null != RsmCommunicationManager.instance.DiscoverScannersProgressChanged)
					{
						RsmCommunicationManager.instance.DiscoverScannersProgressChanged(RsmCommunicationManager.instance, progressChangedEventArgs);
					}
				}
			}
		}        
		private static void GetAttributes(object callStateObj)
		{
			if (!(callStateObj is AsyncCallState)) return;
			Exception operationException = null;
			AsyncCallState callState = (AsyncCallState)callStateObj;
			// TotalCount is the number of queries, so progress advances once per scanner query,
			// not once per host.
			IScannerQuery[] scannerQueries = callState.ScannerQueries;
			callState.TotalCount = scannerQueries.Length;

			int progressPercentage = 0;

			foreach (IScannerQuery scannerQuery in scannerQueries)
			{
				Exception ex = null;
				if (!callState.Cancelled)
				{
					IScanner scanner = scannerQuery.Scanner;
					ScannerResponse response = new ScannerResponse(scanner);
					ManagedNode hostNode;
					if (managedNodes.GetNode(scanner.HostIpAddress, out hostNode))
					{
						try
						{
							ManagementObject scnrMgmtObj = null;
							// Reuses the WMI object cached by discovery. If none exists, one is
							// bound to the composed path in the host's scope and cached for later
							// calls.
							bool scannerObjectExists = scnrMgmtObjects.Get(scanner, out scnrMgmtObj);
							if (!scannerObjectExists)
							{
								scnrMgmtObj = new ManagementObject();
								scnrMgmtObj.Scope = hostNode.MgmtScope;
								scnrMgmtObj.Path = new ManagementPath(ComposePath(scanner.Model, scanner.SerialNumber));
								scnrMgmtObjects.Add(scanner, scnrMgmtObj);
							}

							// Reading a property makes an unbound ManagementObject load itself
							// from its path. The serial check guards against the cached or
							// composed object belonging to a different scanner; on a mismatch the
							// response is left unset and no error is recorded.
							if (scnrMgmtObj[SERIAL_NUM] != null && scnrMgmtObj[SERIAL_NUM].ToString() == scanner.SerialNumber)
							{
								// The IsMethodInvoke context value is attached both to the options
								// used to get the object and to the options of the method
								// invocation.
								ManagementNamedValueCollection methodNVCollection = new ManagementNamedValueCollection();
								methodNVCollection.Add("IsMethodInvoke", "Y");
								ObjectGetOptions objGetOptions = new ObjectGetOptions(methodNVCollection);
								InvokeMethodOptions invMethodOptions = new InvokeMethodOptions();
								invMethodOptions.Context = methodNVCollection;

								scnrMgmtObj.Options = objGetOptions;
								ManagementBaseObject inParams = scnrMgmtObj.GetMethodParameters(GET_ATTRIBUTES);
								if (null != inParams)
								{
									inParams[ATTRIBUTE_NUMBER_LIST] = scannerQuery.Query;
									ManagementBaseObject outParams = scnrMgmtObj.InvokeMethod(GET_ATTRIBUTES, inParams, invMethodOptions);
									if (null != outParams)
									{
										string returnValue = outParams[RETURN_VALUE].ToString();
										// Success is recognised by comparing ReturnValue with
										// STATUS_SUCCESS as a string. A numeric non-success value
										// is cast to ResponseStatusValues and stored both in the
										// response and in the exception's Data.
										if (returnValue.Equals(STATUS_SUCCESS))
										{
											response.SetResponse(outParams[ATTRIBUTE_VALUE_LIST].ToString());
											response.SetStatus(ResponseStatusValues.Success);
										}
										else
										{
											ex = new Exception(METHOD_FAILURE);
											int intReturnValue;
											if (Int32.TryParse(returnValue, out intReturnValue))
											{
												response.SetStatus((ResponseStatusValues)intReturnValue);
												ex.Data.Add(ERROR_STATUS_CODE, (ResponseStatusValues)intReturnValue);
											}
										}
									}
									else
									{
										ex = new Exception(ERROR_GETTING_OUTPUT);
									}
								}
								else
								{
									ex = new Exception(ERROR_SETTING_INPUT);
								}
							}
						}
						catch (Exception exception)
						{
                            RsmCommunicationManager.Instance().Log("Exception occurred in GetAttributes for scanner model:" + scanner.Model + " S/N:" + scanner.SerialNumber);
                            // Any WMI failure becomes a MANAGEMENT_ERROR that wraps the original
                            // exception, and it is reported through this query's progress event
                            // rather than thrown.
                            ex = new Exception(MANAGEMENT_ERROR, exception);
							RsmCommunicationManager.Instance().Log(exception.Message);
                            RsmCommunicationManager.Instance().Log(exception.StackTrace);
                        }
					}
					else
					{
						ex = new Exception(HOST_NOT_REGISTERED);
					}

					callState.TriedCount += 1;
					// Integer percentage of queries processed. For example, the second of four
					// queries reports 50.
					progressPercentage = (callState.TriedCount * 100) / callState.TotalCount;
					if (null != RsmCommunicationManager.instance.GetAttributesProgressChanged)
					{
						RsmProgressChangedEventArgs progressChangedEventArgs = new RsmProgressChangedEventArgs(progressPercentage,
							callState.UserState, response, ex);
						RsmCommunicationManager.instance.GetAttributesProgressChanged(RsmCommunicationManager.instance, progressChangedEventArgs);
					}
				}
				else
				{
					// On cancellation the loop stops, and the remaining queries get no progress
					// events. The completion event carries METHOD_CANCELLED as its Error.
					operationException = new Exception(METHOD_CANCELLED);
					break;
				}
			}
			if (null != RsmCommunicationManager.instance.GetAttributesCompleted)
			{
				AsyncCompletedEventArgs asyncCompletedEventArgs = new AsyncCompletedEventArgs(operationException,
					callState.Cancelled, callState.UserState);
				RsmCommunicationManager.instance.GetAttributesCompleted(RsmCommunicationManager.instance, asyncCompletedEventArgs);
			}
		}      
        private static void GetAttributeIdentities(object callStateObj)
        {
           // Forwards to the two-argument overload, passing true as the second argument.
           GetAttributeIdentities(callStateObj, true);
        }
		#endregion
	}
}
