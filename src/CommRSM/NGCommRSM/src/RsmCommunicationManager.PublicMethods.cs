/*
 * Exposes the manager's public operations on scanners. Each ...Async method creates a background
 * thread for a worker, packs its arguments into an AsyncCallState, stores it in
 * callStateCollection under userState, and then starts the thread. Most synchronous methods first
 * send a local scanner to a core-scanner routine when direct access is on and the core is
 * available or open. Other scanners go through the ManagedNode found for their host in
 * managedNodes. A ManagementObject cached per scanner in scnrMgmtObjects has its serial checked,
 * runs a WMI method, and its RETURN_VALUE is mapped to ResponseStatusValues.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Management;
using System.Threading;
using System.Xml.Serialization;

namespace NGCommRSM
{
	/// <summary>
	/// NGCommRSM is a .NET assembly to communicate with scanners.
	/// </summary>
	public partial class RsmCommunicationManager
	{
		/// <summary>
		/// Registers the hosts of the given address range asynchronously.
		/// </summary>
		/// <param name="ipAddressSlashFixedMaskBits">
		/// Host IP address followed by the number of fixed bits, in the form A.B.C.D/xy.
		/// The range of host addresses is computed from it.
		/// </param>
		/// <param name="userState">
		/// State parameter used in all asynchronous calls
		/// </param>
		public void RegisterHostsAsync(string ipAddressSlashFixedMaskBits, object userState)
		{
            // The range is computed on the calling thread, before any thread or call state exists,
            // so the worker only ever receives the two resulting addresses.
            IPAddress startIpAddress, endIpAddress;
            FindIpAddressRange(ipAddressSlashFixedMaskBits, out startIpAddress, out endIpAddress);

            // A background thread does not keep the process alive, so an unfinished registration
            // ends when the process exits.
            Thread thrd = new Thread(RegisterHosts);
            thrd.IsBackground = true;

			AsyncCallState acs = new AsyncCallState(userState, thrd, startIpAddress, endIpAddress);

			// The call state is stored under userState before Start, so the entry already exists
			// when the worker begins. Starting first would let the worker run before its entry is
			// present.
			callStateCollection.AddValue(userState, acs);

			// The worker receives acs as its only argument, so everything it needs must be on the
			// call state.
			thrd.Start(acs);
		}

		/// <summary>
		/// Obsolete with the error flag set, so any source that calls this overload fails to
		/// compile.
		/// </summary>
		[Obsolete("Deprecated",true)]
		public void UnregisterHostsAsync(IPAddress startIpAddress, IPAddress endIpAddress, object userState)
		{
			// Same pattern as the other async calls, with the UnregisterHosts worker and a
			// start/end address pair on the call state.
			Thread thrd = new Thread(UnregisterHosts);
			thrd.IsBackground = true;

			AsyncCallState acs = new AsyncCallState(userState, thrd, startIpAddress, endIpAddress);

			callStateCollection.AddValue(userState, acs);

			thrd.Start(acs);
		}

		[Obsolete("Deprecated",true)]
		public void UnregisterHostsAsync(IPAddress hostIpAddress, object userState)
		{
			Thread thrd = new Thread(UnregisterHosts);
			thrd.IsBackground = true;
			
			// The single-address AsyncCallState constructor is used here instead of a start/end
			// pair.
			AsyncCallState acs = new AsyncCallState(userState, thrd, hostIpAddress);
			
			callStateCollection.AddValue(userState, acs);

			thrd.Start(acs);
		}


		/// <summary>
		/// No address is given, so the call state carries only userState and the thread. Which
		/// hosts the worker acts on is decided inside UnregisterHosts.
		/// </summary>
		public void UnregisterHostsAsync(object userState)
		{
			Thread thrd = new Thread(UnregisterHosts);
			thrd.IsBackground = true;

			AsyncCallState acs = new AsyncCallState(userState, thrd);
			
			callStateCollection.AddValue(userState, acs);

			thrd.Start(acs);
		}

		/// <summary>
		/// Discovers scanners on the registered set of hosts.
		/// </summary>
		/// <param name="userState">
		/// A user defined object used to track the coorespondence between the 
		/// original asynchronous request and the callback event.
		/// </param>
		public void DiscoverScannersAsync(object userState)
		{
			// The three DiscoverScannersAsync overloads run the same DiscoverScanners worker. They
			// differ only in the AsyncCallState constructor: no address, one host, or a start/end
			// range.
			Thread thrd = new Thread(DiscoverScanners);
			thrd.IsBackground = true;

			AsyncCallState acs = new AsyncCallState(userState, thrd);

			callStateCollection.AddValue(userState, acs);

			thrd.Start(acs);
		}

		/// <summary>
		/// Single-host form: the host address rides on the call state.
		/// </summary>
		public void DiscoverScannersAsync(IPAddress hostIpAddress, object userState)
		{
			Thread thrd = new Thread(DiscoverScanners);
			thrd.IsBackground = true;

			AsyncCallState acs = new AsyncCallState(userState, thrd, hostIpAddress);

			callStateCollection.AddValue(userState, acs);

			thrd.Start(acs);
		}

		/// <summary>
		/// Range form: both bounds ride on the call state.
		/// </summary>
		public void DiscoverScannersAsync(IPAddress startIpAddress, IPAddress endIpAddress, object userState)
		{
			Thread thrd = new Thread(DiscoverScanners);
			thrd.IsBackground = true;

			AsyncCallState acs = new AsyncCallState(userState, thrd, startIpAddress, endIpAddress);

			callStateCollection.AddValue(userState, acs);

			thrd.Start(acs);
		}
		
		[Obsolete("Deprecated", true)]
		public void GetAttributesAsync(IScannerQuery[] scannerQueries, object userState)
		{
			// The queries are attached through a property after construction, not passed to the
			// constructor.
			Thread thrd = new Thread(GetAttributes);
			thrd.IsBackground = true;

			AsyncCallState acs = new AsyncCallState(userState, thrd);

			// Set before AddValue and Start, so the worker sees the queries when it runs.
			acs.ScannerQueries = scannerQueries;

			callStateCollection.AddValue(userState, acs);

			thrd.Start(acs);
		}

		/// <summary>
		/// Reads attributes synchronously. A local scanner goes to the core-scanner routine when
		/// allowed. Otherwise the scanner's WMI object on its host runs GET_ATTRIBUTES with
		/// query.Query, and the returned value list and status go into the response.
		/// </summary>
		public IScannerResponse GetAttributes(IScannerQuery query)
		{
			IScanner scanner  = query.Scanner;
			// Created before any branch, so its constructor status is what the caller gets when
			// the serial check fails or the catch runs.
			ScannerResponse response = new ScannerResponse(scanner);
			// All three conditions must hold. If any is false, even a local scanner takes the
			// management path below.
			if (directCoreScannerAccess && IsLocalScanner(scanner) && IsCoreScannerAvailable())
			{
				response = GetLocalScannerAttributes(query);
				return response;
			}
			ManagedNode node;
			string returnVal = string.Empty;
			// A host with no ManagedNode in managedNodes has not been registered or connected, and
			// gets ScannerUnreachable further down.
			if (managedNodes.GetNode(scanner.HostIpAddress, out node)) 
			{
				try 
				{
					ManagementObject mgmtObject = null;
					// scnrMgmtObjects is keyed by scanner. A miss builds an object on the node's
					// scope, with a path from the model and serial, and caches it for later calls.
					bool result = scnrMgmtObjects.Get(scanner, out mgmtObject);
					if (!result)
					{
						// create new mgmt object for scanner.
						mgmtObject = new ManagementObject();
						mgmtObject.Scope = node.MgmtScope;
						mgmtObject.Path = new ManagementPath(
							ComposePath(scanner.Model, scanner.SerialNumber));
						// Cached before anything is read from it, so every later call for this
						// scanner reuses this same object.
						scnrMgmtObjects.Add(scanner, mgmtObject);
					}

					// Reading a property of a ManagementObject makes System.Management fetch the
					// instance its Path names. A null or different serial means the object is not
					// this scanner, so no method runs and the status stays as constructed.
					if ((mgmtObject[SERIAL_NUM] != null) && (mgmtObject[SERIAL_NUM].ToString() == scanner.SerialNumber)) 
					{
						ManagementNamedValueCollection context = new ManagementNamedValueCollection();
						// The same named value goes into the get options and the invoke options,
						// so the provider receives it on both the fetch and the call.
						context.Add("IsMethodInvoke", "Y");

						ObjectGetOptions options = new ObjectGetOptions(context);
						
						InvokeMethodOptions invokeOptions = new InvokeMethodOptions();
						invokeOptions.Context = context;

						// Set only after the serial read above, so that first fetch used whatever
						// options the object already had.
						mgmtObject.Options = options;
						
						// A null parameter object from GetMethodParameters gives GenericFailure.
						ManagementBaseObject methodParameters = mgmtObject.GetMethodParameters(GET_ATTRIBUTES);
						if (methodParameters != null) 
						{
							// The caller's query is passed as the attribute-number list input.
							methodParameters[ATTRIBUTE_NUMBER_LIST] = query.Query;
							ManagementBaseObject outParams = mgmtObject.InvokeMethod(GET_ATTRIBUTES,
								methodParameters, invokeOptions);
							
							if (outParams != null)
							{
								// The return value is compared as a string with STATUS_SUCCESS.
								returnVal = outParams[RETURN_VALUE].ToString();
								if (returnVal.Equals(STATUS_SUCCESS))
								{
									// On success, the value-list output is stored as text before
									// the status is set.
									response.SetResponse(outParams[ATTRIBUTE_VALUE_LIST].ToString());
									response.SetStatus(ResponseStatusValues.Success);
								}
								else
								{
									int status;
									// A non-success numeric return is cast straight to the enum.
									// For example, "7" becomes (ResponseStatusValues)7 whether or
									// not a member has that value. Non-numeric text leaves the
									// status unchanged.
									if (int.TryParse(returnVal, out status))
									{
										response.SetStatus((ResponseStatusValues)status);
									}
								}
							}								
							else
							{
								response.SetStatus(ResponseStatusValues.GenericFailure);
							}
						}
						else
						{
							response.SetStatus(ResponseStatusValues.GenericFailure);
						}						
					}
				}
				catch (Exception e) 
				{
					// This catch only logs. Unlike SetAttributes, it neither changes the status
					// nor increments node.ErrorCount.
					Instance().Log("Exception occurred in GetAttributes for scanner model:" + scanner.Model +
						" S/N:" + scanner.SerialNumber);
					Instance().Log(e.Message);
					Instance().Log(e.StackTrace);
				}
			} 
			else 
			{
				response.SetStatus(ResponseStatusValues.ScannerUnreachable);
			}

			if (response.Status != ResponseStatusValues.Success)
			{
				// Logged at level 3 for every non-success status, including ScannerUnreachable.
				// Placeholders are numbered by argument position, so {4} is returnVal even though
				// it appears second in the text.
				Instance().Log(3, string.Format(
					"ERROR: GetAttributes Status: {0} , returnVal {4}, model: {1}, serial: {2},  query: {3}",
					response.Status,
					scanner.Model, scanner.SerialNumber, query.Query, returnVal));
			}

			return response;
		}

		/// <summary>
		/// Only the local core-scanner route exists here. Every other scanner, remote or not, gets
		/// ScannerUnreachable without any management query.
		/// </summary>
		public IScannerResponse GetAllAttributes(IScannerQuery query)
		{
			IScanner scanner  = query.Scanner;
			ScannerResponse response = new ScannerResponse(scanner);
			if (directCoreScannerAccess && IsLocalScanner(scanner) && IsCoreScannerAvailable())
			{
				response = GetLocalScannerAllAttributes(query);
			}
			else
			{
				response.SetStatus(ResponseStatusValues.ScannerUnreachable);
			}
			return response;
		}
		
		[Obsolete("Deprecated",true)]
		public void GetAttributeIdentitiesAsync(IScanner[] scanners, object userState)
		{
			Thread thrd = new Thread(GetAttributeIdentities);
			thrd.IsBackground = true;

			AsyncCallState acs = new AsyncCallState(userState, thrd);

			acs.Scanners = scanners;

			callStateCollection.AddValue(userState, acs);

			thrd.Start(acs);
		}

		/// <summary>
		/// The worker GetConfigurations receives the scanner array through the call state's
		/// Scanners property.
		/// </summary>
		public void GetConfigurationsAsync(IScanner[] scanners, object userState)
		{
			Thread thrd = new Thread(GetConfigurations);
			thrd.IsBackground = true;
			
			AsyncCallState acs = new AsyncCallState(userState, thrd);
			
			acs.Scanners = scanners;
			
			callStateCollection.AddValue(userState, acs);
			
			thrd.Start(acs);
		}

		[Obsolete("Deprecated",true)]
		public void StoreAttributesAsync(IScannerAttributeValues[] attributeValues, object userState)
		{
			// Obsolete with the error flag set, so calls to this array overload fail to compile.
			Thread thrd = new Thread(StoreAttributes);
			thrd.IsBackground = true;
			
			AsyncCallState acs = new AsyncCallState(userState, thrd);
			
			acs.ScannerAttributeValues = attributeValues;
			
			callStateCollection.AddValue(userState, acs);
			
			thrd.Start(acs);
		}

		public void StoreAttributesAsync(IScannerAttributeValues scannerAttributes, object userState)
		{
			// This overload runs StoreAttributesEx, not the StoreAttributes worker of the array
			// overload.
			Thread thrd = new Thread(StoreAttributesEx);
			thrd.IsBackground = true;

			AsyncCallState acs = new AsyncCallState(userState, thrd);

			// The single value is wrapped in a one-element array because the call state holds
			// attribute values only as an array.
			IScannerAttributeValues[] attributeValues = new IScannerAttributeValues[]{scannerAttributes};

			acs.ScannerAttributeValues = attributeValues;

			callStateCollection.AddValue(userState, acs);

			thrd.Start(acs);	
		}

		public void SetAttributesAsync(IScannerAttributeValues scannerAttributes, object userState)
		{
			// Same wrapping as StoreAttributesAsync, but runs the SetAttributesEx worker.
			Thread thrd = new Thread(SetAttributesEx);
			thrd.IsBackground = true;

			AsyncCallState acs = new AsyncCallState(userState, thrd);

			IScannerAttributeValues[] attributeValues = new IScannerAttributeValues[]{scannerAttributes};

			acs.ScannerAttributeValues = attributeValues;

			callStateCollection.AddValue(userState, acs);

			thrd.Start(acs);
		}

		[Obsolete("Deprecated", true)]
		public void SetAttributesAsync(IScannerAttributeValues[] attributeValues, object userState)
		{
			Thread thrd = new Thread(SetAttributes);
			thrd.IsBackground = true;
			
			AsyncCallState acs = new AsyncCallState(userState, thrd);
			
			acs.ScannerAttributeValues = attributeValues;
			
			callStateCollection.AddValue(userState, acs);
			
			thrd.Start(acs);
		}

		
		/// <summary>
		/// One method serves both operations: persist true invokes STORE_ATTRIBUTES, false invokes
		/// SET_ATTRIBUTES, with identical parameters and status handling.
		/// </summary>
		public IScannerResponse SetAttributes(IScannerAttributeValues attributeValues, bool persist)
		{
			string returnVal = string.Empty; 
			string methodName = persist ? STORE_ATTRIBUTES : SET_ATTRIBUTES;

			IScanner scanner = attributeValues.Scanner;
			if (directCoreScannerAccess && IsLocalScanner(scanner) && IsCoreScannerAvailable())
			{
				// The local route receives persist as well, so the choice of store or set is kept
				// there.
				return SetLocalScannerAttributes(attributeValues, persist);
			}
			ScannerResponse resp = new ScannerResponse(scanner);
			ManagedNode node;
			if (managedNodes.GetNode(scanner.HostIpAddress, out node)) 
			{
				try 
				{
					ManagementObject mgmtObject = null;
					bool result = scnrMgmtObjects.Get(scanner, out mgmtObject);
					if (!result)
					{
						// create new mgmt object for scanner.
						mgmtObject = new ManagementObject();
						mgmtObject.Scope = node.MgmtScope;
						mgmtObject.Path = new ManagementPath(
							ComposePath(scanner.Model, scanner.SerialNumber));
						scnrMgmtObjects.Add(scanner, mgmtObject);
					}

					if ((mgmtObject[SERIAL_NUM] != null) && (mgmtObject[SERIAL_NUM].ToString() == scanner.SerialNumber)) 
					{
						ManagementNamedValueCollection context = new ManagementNamedValueCollection();
						context.Add("IsMethodInvoke", "Y");

						ObjectGetOptions options = new ObjectGetOptions(context);
						
						InvokeMethodOptions invokeOptions = new InvokeMethodOptions();
						invokeOptions.Context = context;

						mgmtObject.Options = options;

						ManagementBaseObject methodParameters = mgmtObject.GetMethodParameters(methodName);
						if (methodParameters != null) 
						{
							// The caller's attribute values are passed as the ATTRIBUTE_SETTINGS
							// input.
							methodParameters[ATTRIBUTE_SETTINGS] = attributeValues.AttributeValues;
							ManagementBaseObject outParams = mgmtObject.InvokeMethod(methodName,methodParameters,invokeOptions);
							if (outParams != null)
							{
								// The return value is compared as a string with STATUS_SUCCESS.
								returnVal = outParams[RETURN_VALUE].ToString();
								if (returnVal.Equals(STATUS_SUCCESS))
								{
									resp.SetStatus(ResponseStatusValues.Success);
								}
								else
								{
									int status;
									// A numeric non-success code is cast to the enum. Non-numeric
									// text leaves the constructed status.
									if (int.TryParse(returnVal, out status))
									{
										resp.SetStatus((ResponseStatusValues)status);
									}
								}
							}
							else
							{
								// Unlike GetAttributes, a missing result or missing parameters map
								// to ManagementError rather than GenericFailure.
								resp.SetStatus(ResponseStatusValues.ManagementError);
							}
						}
						else
						{
							resp.SetStatus(ResponseStatusValues.ManagementError);
						}
					}
				}
				catch (Exception e) 
				{
					Instance().Log("Exception occurred in SetAttributes for scanner model:" + scanner.Model +
						" S/N:" + scanner.SerialNumber);
					Instance().Log(e.Message);
					Instance().Log(e.StackTrace);
					// The inner exception is logged too, when present.
					if (e.InnerException != null)
					{
						Instance().Log(e.InnerException);
					}
					resp.SetStatus(ResponseStatusValues.ManagementError);
					// node is non-null here, because the try block runs only after GetNode found
					// it, so the host's error counter always advances on an exception.
					node.ErrorCount++;
				}
			} 
			else 
			{
				resp.SetStatus(ResponseStatusValues.ScannerUnreachable);
			}

			if (resp.Status != ResponseStatusValues.Success)
			{
				// Every non-success outcome, including an unreachable host, is logged at level 3
				// with the raw return text. That text is empty when no call returned.
				Instance().Log(3, string.Format("ERROR: SetAttributes model: {0}, serial: {1}, status: {2}, returnVal: {3}", 
					scanner.Model, 
					scanner.SerialNumber, 
					resp.Status, 
					returnVal));
			}

			return resp;
		}

		/// <summary>
		/// UpdateFirmwareAsync handles one scanner at a time. It is wrapped in a one-element array
		/// to fit the call state's Scanners property.
		/// </summary>
		public void UpdateFirmwareAsync(IScanner scanner, object userState, string filePath, bool UseBulkChannel)
		{
			Thread thrd = new Thread(UpdateFirmware);
			thrd.IsBackground = true;

			AsyncCallState acs = new AsyncCallState(userState, thrd);

			IScanner[] scnrArray =  new IScanner[1] {scanner} ;
			acs.Scanners = scnrArray;
			// The file path, the update-called flag and the bulk-channel choice are all set on the
			// call state before it is stored and the thread starts.
			acs.FirmwareFilePath = filePath;
			acs.FirmwareUpdateCalled = true;
			acs.BulkFirmwareDownload = UseBulkChannel;

			callStateCollection.AddValue(userState, acs);

			thrd.Start(acs);
		}

		public void ActivateNewFirmwareAsync(IScanner[] scanners, object userState)
		{
			// ActivateNewFirmware here resolves to the overload that takes an object, so the
			// worker receives acs.
			Thread thrd = new Thread(ActivateNewFirmware);
			thrd.IsBackground = true;
			
			AsyncCallState acs = new AsyncCallState(userState, thrd);
			
			acs.Scanners = scanners;
			
			callStateCollection.AddValue(userState, acs);
			
			thrd.Start(acs);
		}

		/// <summary>
		/// Invokes START_NEW_FIRMWARE on the scanner's WMI object with no input parameters, after
		/// the usual local check, cache lookup and serial check.
		/// </summary>
		public IScannerResponse ActivateNewFirmware(IScanner scanner)
		{
			if (directCoreScannerAccess && IsLocalScanner(scanner) && IsCoreScannerAvailable())
			{
				return ActivateNewFirmwareInLocalScanner(scanner);
			}
			string methodName = START_NEW_FIRMWARE;
			ManagedNode node;
			ScannerResponse resp = new ScannerResponse(scanner);
			if (managedNodes.GetNode(scanner.HostIpAddress, out node)) 
			{
				try 
				{
					ManagementObject mgmtObject = null;
					bool result = scnrMgmtObjects.Get(scanner, out mgmtObject);
					if (!result)
					{
						// create new mgmt object for scanner.
						mgmtObject = new ManagementObject();
						mgmtObject.Scope = node.MgmtScope;
						mgmtObject.Path = new ManagementPath(
							ComposePath(scanner.Model, scanner.SerialNumber));
						scnrMgmtObjects.Add(scanner, mgmtObject);
					}

					if ((mgmtObject[SERIAL_NUM] != null) && (mgmtObject[SERIAL_NUM].ToString() == scanner.SerialNumber)) 
					{
						ManagementNamedValueCollection context = new ManagementNamedValueCollection();
						context.Add("IsMethodInvoke", "Y");
						
						ObjectGetOptions options = new ObjectGetOptions(context);
						
						InvokeMethodOptions invokeOptions = new InvokeMethodOptions();
						invokeOptions.Context = context;
												
						mgmtObject.Options = options;

						// null is passed for the parameters because this method is invoked without
						// building an input object.
						ManagementBaseObject outParams = mgmtObject.InvokeMethod(methodName, null, invokeOptions);
						if (outParams != null)
						{
							string returnVal = outParams[RETURN_VALUE].ToString();
							if (returnVal.Equals(STATUS_SUCCESS))
							{
								resp.SetStatus(ResponseStatusValues.Success);
							}
							else
							{
								int status;
								// A non-numeric non-success code leaves the constructed status in
								// place.
								if (int.TryParse(returnVal, out status))
								{
									resp.SetStatus((ResponseStatusValues)status);
								}
							}
						}
						else
						{
							resp.SetStatus(ResponseStatusValues.ManagementError);
						}						
					}
				}
				catch (Exception e) 
				{
					Instance().Log("Exception occurred in ActivateNewFirmware for scanner model:" + scanner.Model +
						" S/N:" + scanner.SerialNumber);
					Instance().Log(e.Message);
					Instance().Log(e.StackTrace);
					if (e.InnerException != null)
					{
						Instance().Log(e.InnerException);
					}
					resp.SetStatus(ResponseStatusValues.ManagementError);
					// The host's error counter advances on any exception during activation.
					node.ErrorCount++;
				}
			}
			return resp;
		}

		public IScannerResponse SetScannerDefaults(IScanner scanner, int defaultsType)
		{
			if (directCoreScannerAccess && IsLocalScanner(scanner) && IsCoreScannerAvailable())
			{
                return SetScannerDefaultsLocalScanner(scanner, defaultsType);
			}

			// Any scanner not handled by the local route gets GenericFailure here, and no host is
			// contacted.
			ScannerResponse resp = new ScannerResponse(scanner);


			resp.SetStatus(ResponseStatusValues.GenericFailure);
			
			return resp;
		}

		/// <summary>
		/// Reboots one scanner. The WMI method is chosen from the host driver version and the
		/// scanner object's RSM_VERSION value.
		/// </summary>
		public IScannerResponse RebootDevice(IScanner scanner)
		{
			if (directCoreScannerAccess && IsLocalScanner(scanner) && IsCoreScannerAvailable())
			{
				return RebootLocalScanner(scanner);
			}
			string methodName;
			ManagedNode node;
			ScannerResponse resp = new ScannerResponse(scanner);
			if (managedNodes.GetNode(scanner.HostIpAddress, out node)) 
			{
				try 
				{
					ManagementObject mgmtObject = null;
					bool result = scnrMgmtObjects.Get(scanner, out mgmtObject);
					if (!result)
					{
						// create new mgmt object for scanner.
						mgmtObject = new ManagementObject();
						mgmtObject.Scope = node.MgmtScope;
						mgmtObject.Path = new ManagementPath(
							ComposePath(scanner.Model, scanner.SerialNumber));
						scnrMgmtObjects.Add(scanner, mgmtObject);
					}

					if ((mgmtObject[SERIAL_NUM] != null) && (mgmtObject[SERIAL_NUM].ToString() == scanner.SerialNumber)) 
					{
						ManagementNamedValueCollection context = new ManagementNamedValueCollection();
						context.Add("IsMethodInvoke", "Y");
						
						ObjectGetOptions options = new ObjectGetOptions(context);
						
						InvokeMethodOptions invokeOptions = new InvokeMethodOptions();
						invokeOptions.Context = context;
						
						mgmtObject.Options = options;
						
						// Find out if this RSM supports the RebootDevice()
						if (node.DriverVersion == DRIVER_VER_1_5)
						{
							// RebootDevice() is not supported in this RSM driver. Let's call StartNewFirmware in case 
							// the host and scanner have new RSM while the RSM driver is stable version 1.5
							methodName = START_NEW_FIRMWARE;
						}
						else
						{
							// The method is chosen in this order. Driver version DRIVER_VER_1_5
							// gives START_NEW_FIRMWARE. Otherwise a null or whitespace-only
							// RSM_VERSION gives START_NEW_FIRMWARE, and any non-blank value, such
							// as " x ", gives REBOOT_DEVICE.
							object rsmVersion = mgmtObject[RSM_VERSION];
							if (rsmVersion != null)
							{
								if (rsmVersion.ToString().Trim() == string.Empty)
								{
									methodName = START_NEW_FIRMWARE;
								}
								else
								{
									methodName = REBOOT_DEVICE;
								}
							}
							else
							{
								// This should not execute the path because all RSM drivers > vesion 1.5 will have RSMVersion
								methodName = START_NEW_FIRMWARE;
							}
						}

						// Whichever method was chosen is invoked without input parameters, and its
						// result is mapped the same way in both cases.
						ManagementBaseObject outParams = mgmtObject.InvokeMethod(methodName, null, invokeOptions);
						if (outParams != null)
						{
							string returnVal = outParams[RETURN_VALUE].ToString();
							if (returnVal.Equals(STATUS_SUCCESS))
							{
								resp.SetStatus(ResponseStatusValues.Success);
							}
							else
							{
								int status;
								if (int.TryParse(returnVal, out status))
								{
									resp.SetStatus((ResponseStatusValues)status);
								}
							}
						}
						else
						{
							resp.SetStatus(ResponseStatusValues.ManagementError);
						}						
					}
				}
				catch (Exception e) 
				{
					Instance().Log("Exception occurred in RebootDevice for scanner model:" + scanner.Model +
						" S/N:" + scanner.SerialNumber);
					Instance().Log(e.Message);
					Instance().Log(e.StackTrace);
					if (e.InnerException != null)
					{
						Instance().Log(e.InnerException);
					}
					resp.SetStatus(ResponseStatusValues.ManagementError);
					// The host's error counter advances on any exception during the reboot.
					node.ErrorCount++;
				}
			}
			return resp;
		}

		/// <summary>
		/// Used to reboot all the scanners in one shot. The central host using RSMAgent
		/// registry settings is available through the RsmDriver WMI Object.
		/// </summary>
		public bool RebootAllScanners()
		{
			// if there are any local scanners then reboot all local scanners
			if (directCoreScannerAccess && IsCoreScannerAvailable())
			{
				// Don't need to check for the return value.
				RebootAllLocalScanners();
			}

			// Continue with remote scanners after local scanners
			foreach (KeyValuePair<IPAddress,ManagedNode> keyValuePair in managedNodes)
			{
				// Nodes are visited in the enumeration order of managedNodes. The local reboot's
				// result above does not affect the return value.
				ManagedNode node = keyValuePair.Value;
				try
				{
					// Queries the node's scope for RSM driver objects. The reboot is sent to those
					// driver objects, not to per-scanner objects.
					ManagementObjectSearcher mgmtQuery = 
						new ManagementObjectSearcher(node.MgmtScope, new WqlObjectQuery(WMI_RSM_DRIVER_QUERY));
				
					foreach(ManagementObject mgmtObject in mgmtQuery.Get())
					{
						ManagementBaseObject methodParameters = mgmtObject.GetMethodParameters(REBOOT_SCANNER);
						if (methodParameters != null)
						{
							ManagementNamedValueCollection context = new ManagementNamedValueCollection();
							context.Add("IsMethodInvoke", "Y");
						
							ObjectGetOptions options = new ObjectGetOptions(context);
						
							InvokeMethodOptions invokeOptions = new InvokeMethodOptions();
							invokeOptions.Context = context;
						
							mgmtObject.Options = options;
						
							// Silent mode is set, and the identity is the all-scanners group, so
							// one invocation names every scanner rather than a single one.
							methodParameters[IS_SILENT] = true;
							methodParameters[SCNR_IDENTITY] = ALL_SCNRS_GROUP;

							ManagementBaseObject outParams = mgmtObject.InvokeMethod(REBOOT_SCANNER,
								methodParameters, invokeOptions);				
							if (outParams != null)
							{
								string returnVal = outParams[RETURN_VALUE].ToString();
								if (returnVal.Equals(STATUS_SUCCESS))
								{
									// break leaves only the inner loop. After the first driver
									// object on a node reports success, that node's remaining
									// objects are skipped and the next node is processed. A failed
									// result just moves on to the next object.
									break;
								}
							}

						}
					}

				}
				catch
				{
					// Any exception on any node returns false at once. Later nodes are not
					// attempted, while earlier nodes have already been sent the reboot.
					Instance().Log("Failed in RebootScanners");
					return false;
				}
			}
			// true means no exception occurred. It does not mean any invocation reported success.
			return true;
		}

		public bool AbortFirmwareUpdate(IScanner scnr)
		{
			// This check uses the DirectCoreScannerAccess property, where the other methods read
			// the directCoreScannerAccess field.
			if (DirectCoreScannerAccess && IsLocalScanner(scnr) && IsCoreScannerAvailable()) 
			{
				return AbortFirmwareUpdateInLocalScanner(scnr);
			}
			ManagedNode node;
			if (managedNodes.GetNode(scnr.HostIpAddress,out node)) 
			{
				try 
				{
					ManagementObject mgmtObject = null;
					bool result = scnrMgmtObjects.Get(scnr, out mgmtObject);
					if (!result)
					{
						// create new mgmt object for scanner.
						mgmtObject = new ManagementObject();
						mgmtObject.Scope = node.MgmtScope;
						mgmtObject.Path = new ManagementPath(
							ComposePath(scnr.Model, scnr.SerialNumber));
						scnrMgmtObjects.Add(scnr, mgmtObject);
					}

					if ((mgmtObject[SERIAL_NUM] != null) && (mgmtObject[SERIAL_NUM].ToString() == scnr.SerialNumber)) 
					{
						ManagementNamedValueCollection context = new ManagementNamedValueCollection();
						context.Add("IsMethodInvoke", "Y");

						ObjectGetOptions options = new ObjectGetOptions(context);
						
						InvokeMethodOptions invokeOptions = new InvokeMethodOptions();
						invokeOptions.Context = context;

						mgmtObject.Options = options;

						ManagementBaseObject outParams = null;
						// For a host on DRIVER_VER_1_5, START_NEW_FIRMWARE is invoked in place of
						// ABORT_FIRMWARE_UPDATE.
						if (node.DriverVersion == DRIVER_VER_1_5) 
						{
							outParams = mgmtObject.InvokeMethod(START_NEW_FIRMWARE,null,invokeOptions);					
						} 
						else 
						{
							outParams = mgmtObject.InvokeMethod(ABORT_FIRMWARE_UPDATE,null,invokeOptions);					
						}

						if (outParams != null)
						{
							string returnVal = outParams[RETURN_VALUE].ToString();
							// Only success or failure is reported. Unlike the other methods, a
							// numeric return code is not parsed into a status.
							if (!returnVal.Equals(STATUS_SUCCESS))
							{
								return false;
							}
						}						
						else
						{
							return false;
						}						
					}
				}
				catch (Exception e) 
				{
					Instance().Log(e.Message);
					Instance().Log(e.StackTrace);
					// Any exception gives false after logging. The node's error counter is not
					// touched here.
					return false;
				}
			} 
			else 
			{
				// An unregistered host gives false.
				return false;
			}
			return true;
		}

		public IScannerResponse ControlBeeperLED(IScanner scnr, int code)
		{
			// Here the local route requires isCoreScnrOpen rather than a call to
			// IsCoreScannerAvailable.
			if (directCoreScannerAccess && IsLocalScanner(scnr) && isCoreScnrOpen) 
			{
				return ControlBeeperLedInLocalScanner(scnr,code);
			}
			string methodName = CONTROL_BEEPER_LED;
			ManagedNode node;
			ScannerResponse resp = new ScannerResponse(scnr);
			if (managedNodes.GetNode(scnr.HostIpAddress,out node)) 
			{
				try 
				{
					// ControlBeeperLED() is currently valid only if the RSM version is 1.2 and above 
					// which will correspond to RSM Driver Version 2.0 and above as of now. Version 1.0 
					// of RSM included in the 2.00.049 driver also supports this method, which can be used when
					// automation plugin can support the discovery of host RSM driver version.
					if (node.DriverVersion == DRIVER_VER_1_5)
					{
						// This returns from inside the try, before any management object is
						// created or cached for the scanner.
						resp.SetStatus(ResponseStatusValues.MethodNotSupported);
						return resp;
					}

					ManagementObject mgmtObject = null;
					bool result = scnrMgmtObjects.Get(scnr, out mgmtObject);
					if (!result)
					{
						// create new mgmt object for scanner.
						mgmtObject = new ManagementObject();
						mgmtObject.Scope = node.MgmtScope;
						mgmtObject.Path = new ManagementPath(
							ComposePath(scnr.Model, scnr.SerialNumber));
						scnrMgmtObjects.Add(scnr, mgmtObject);
					}

					if ((mgmtObject[SERIAL_NUM] != null) && (mgmtObject[SERIAL_NUM].ToString() == scnr.SerialNumber)) 
					{
						// Here the parameters are fetched before the invocation context is built,
						// which is the reverse of the order in the attribute methods.
						ManagementBaseObject methodParameters = mgmtObject.GetMethodParameters(methodName);
						if (methodParameters != null) 
						{
							// The single beeper/LED code is the only input parameter.
							methodParameters[BEEPER_LED_CODE] = code;

							ManagementNamedValueCollection context = new ManagementNamedValueCollection();
							context.Add("IsMethodInvoke", "Y");
						
							ObjectGetOptions options = new ObjectGetOptions(context);
						
							InvokeMethodOptions invokeOptions = new InvokeMethodOptions();
							invokeOptions.Context = context;
	
							mgmtObject.Options = options;

							ManagementBaseObject outParams = mgmtObject.InvokeMethod(methodName, methodParameters, invokeOptions);					
							if (outParams != null)
							{
								string returnVal = outParams[RETURN_VALUE].ToString();
								if (returnVal.Equals(STATUS_SUCCESS))
								{
									resp.SetStatus(ResponseStatusValues.Success);
								}
								else
								{
									int status;
									if (int.TryParse(returnVal, out status))
									{
										// A numeric non-success code is cast to the enum as-is.
										resp.SetStatus((ResponseStatusValues)status);
									}
								}
							}
							else
							{
								resp.SetStatus(ResponseStatusValues.ManagementError);
							}
						}
						else
						{
							resp.SetStatus(ResponseStatusValues.ManagementError);
						}
					}
				}
				catch (Exception e) 
				{
					Instance().Log("Exception occurred in ControlBeeperLED for scanner model:" + scnr.Model +
						" S/N:" + scnr.SerialNumber);
					Instance().Log(e.Message);
					Instance().Log(e.StackTrace);
					if (e.InnerException != null)
					{
						Instance().Log(e.InnerException);
					}
					resp.SetStatus(ResponseStatusValues.ManagementError);
					// The host's error counter advances on any exception.
					node.ErrorCount++;
				}
			}
			else
			{
				resp.SetStatus(ResponseStatusValues.ScannerUnreachable);
			}
			// Every call is logged at level 3, successful or not, including the MethodNotSupported
			// early exit only if it reached here. That exit returns before this line, so it is not
			// logged.
			Instance().Log(3, string.Format("ControlBeeperLED serial: {0}, model: {1}, code: {2}, response: {3} ", 
				scnr.SerialNumber, 
				scnr.Model,
				code,
				resp.Status
				));
			return resp;
		}

		/// <summary>
		/// Sends each code in codeList to the scanner in turn, pausing by delay between codes, and
		/// reports one combined status.
		/// </summary>
		public IScannerResponse ControlBeeperLED(IScanner scnr, List<int> codeList, TimeSpan delay)
		{
			if (directCoreScannerAccess && IsLocalScanner(scnr) && isCoreScnrOpen)
			{
				// The list and the delay pass unchanged to the local route, which does its own
				// sequencing.
				return ControlBeeperLedInLocalScanner(scnr,codeList,delay);
			}
			string methodName = CONTROL_BEEPER_LED;
			ManagedNode node;
			ScannerResponse resp = new ScannerResponse(scnr);
			if (managedNodes.GetNode(scnr.HostIpAddress,out node)) 
			{
				try 
				{
					// ControlBeeperLED() is currently valid only if the RSM version is 1.2 and above 
					// which will correspond to RSM Driver Version 2.0 and above as of now. Version 1.0 
					// of RSM included in the 2.00.049 driver also supports this method, which can be used when
					// automation plugin can support the discovery of host RSM driver version.
					if (node.DriverVersion == DRIVER_VER_1_5)
					{
						resp.SetStatus(ResponseStatusValues.MethodNotSupported);
						return resp;
					}

					ManagementObject mgmtObject = null;
					bool result = scnrMgmtObjects.Get(scnr, out mgmtObject);
					if (!result)
					{
						// create new mgmt object for scanner.
						mgmtObject = new ManagementObject();
						mgmtObject.Scope = node.MgmtScope;
						mgmtObject.Path = new ManagementPath(
							ComposePath(scnr.Model, scnr.SerialNumber));
						scnrMgmtObjects.Add(scnr, mgmtObject);
					}

					if ((mgmtObject[SERIAL_NUM] != null) && (mgmtObject[SERIAL_NUM].ToString() == scnr.SerialNumber)) 
					{
						ManagementBaseObject methodParameters = mgmtObject.GetMethodParameters(methodName);
						if (methodParameters != null)
						{
							// codeCount lets the loop skip the pause after the last code.
							int codeCount = codeList.Count;
							int invokeCount = 0;

							ManagementNamedValueCollection context = new ManagementNamedValueCollection();
							context.Add("IsMethodInvoke", "Y");
						
							ObjectGetOptions options = new ObjectGetOptions(context);
						
							InvokeMethodOptions invokeOptions = new InvokeMethodOptions();
							invokeOptions.Context = context;
	
							mgmtObject.Options = options;

							// One parameter object is reused, and each pass overwrites its code
							// before invoking. An empty list invokes nothing and returns the
							// constructed status.
							foreach (int code in codeList)
							{
								methodParameters[BEEPER_LED_CODE] = code;
								
								ManagementBaseObject outParams = mgmtObject.InvokeMethod(methodName, methodParameters, invokeOptions);					
								invokeCount++;
								// With three codes, the loop sleeps after the first and second
								// invocations only: invokeCount 1<3 and 2<3 sleep, 3<3 does not.
								// That is two sleeps in total.
								if (invokeCount < codeCount)
								{
									Thread.Sleep(delay);
								}
								if (outParams != null)
								{
									string returnVal = outParams[RETURN_VALUE].ToString();
									if (returnVal.Equals(STATUS_SUCCESS))
									{
										// a later code's success keeps an earlier code's failure
										resp.SetStatus(invokeCount == 1 ? ResponseStatusValues.Success : resp.Status);
									}
									else
									{
										int status;
										// A numeric failure from any code overwrites the status,
										// so with mixed results the last failing code's status is
										// what is returned.
										if (int.TryParse(returnVal, out status))
										{
											resp.SetStatus((ResponseStatusValues)status);
										}
									}
								}
								else
								{
									// A missing result for any code sets ManagementError. A later
									// success does not clear it, because only the first invocation
									// sets Success.
									resp.SetStatus(ResponseStatusValues.ManagementError);
								}								
							}

						}
						else
						{
							resp.SetStatus(ResponseStatusValues.ManagementError);
						}						
					}
				}
				catch (Exception e) 
				{
					Instance().Log("Exception occurred in ControlBeeperLED for scanner model:" + scnr.Model +
						" S/N:" + scnr.SerialNumber);
					Instance().Log(e.Message);
					Instance().Log(e.StackTrace);
					if (e.InnerException != null)
					{
						Instance().Log(e.InnerException);
					}
					resp.SetStatus(ResponseStatusValues.ManagementError);
					// The host's error counter advances on any exception, and the remaining codes
					// are not sent.
					node.ErrorCount++;
				}
			}
			else
			{
				// An unregistered host gets ScannerUnreachable without any attempt to connect,
				// unlike SetHostAutoSwitching.
				resp.SetStatus(ResponseStatusValues.ScannerUnreachable);
			}
			return resp;
		}

		/// <summary>
		/// Turns host auto-switching on or off by writing the HOST_AUTO_SWITCHING_ENABLED property
		/// on every RSM driver object of one host. It connects the host first if it has no node
		/// yet.
		/// </summary>
		public ResponseStatusValues SetHostAutoSwitching(bool enable, IPAddress hostIpAddress)
		{
            ManagedNode node = null;
			bool nodeFound = managedNodes.GetNode(hostIpAddress, out node);
			if (!nodeFound)
			{
				// An unknown host is connected on demand. If that fails, HostRegistrationFailure
				// is returned before any management call.
				bool connected = ConnectHost(hostIpAddress);
                if (!connected) 
                {
				    Instance().Log(
				        "Failed to connect to host. " +
				        "Host IP address: " + hostIpAddress.ToString());
				    return ResponseStatusValues.HostRegistrationFailure;
                }
                // After a successful connect, the node is looked up again to get the one now
                // present in managedNodes.
                managedNodes.GetNode(hostIpAddress, out node);
			}

			try
			{
				ManagementObjectSearcher mgmtQuery = 
					new ManagementObjectSearcher(node.MgmtScope, new WqlObjectQuery(WMI_RSM_DRIVER_QUERY));
				
				// Each driver object found gets the property set locally, and Put writes it back
				// to the host.
				foreach(ManagementObject mgmtObject in mgmtQuery.Get())
				{
					mgmtObject.SetPropertyValue(HOST_AUTO_SWITCHING_ENABLED, enable);
					mgmtObject.Put();
				}
			}
			catch
			{
				// Any exception gives ManagementError. Objects earlier in the loop may already
				// have been written.
				Instance().Log("Failed in setting HostAutSwitchingEnabaled property to True");
				return ResponseStatusValues.ManagementError;
			}

			return ResponseStatusValues.Success;
		}
	}

}
