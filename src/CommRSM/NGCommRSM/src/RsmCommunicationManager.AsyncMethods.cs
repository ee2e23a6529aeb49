/*
 * Runs the background work behind the manager's asynchronous scanner operations: reading attribute
 * identities, reading configurations, storing or setting attributes, updating firmware and
 * activating new firmware. Each worker takes an AsyncCallState and walks its scanners or attribute
 * sets. For each one it looks up the host's ManagedNode in managedNodes, reuses or creates a
 * cached ManagementObject in scnrMgmtObjects, checks the serial number and invokes a WMI method,
 * then raises the instance's events. GetConfigurations depends on GetAttributeIdentities having
 * filled a scanner's ConfigQueryString, and calls it synchronously when that string is missing.
 * ParseAttributeIdentities turns the identity XML into that query string. Several paths bypass WMI
 * and talk to a local scanner directly when direct access is enabled and available.
 */
using System;
using System.Management;
using System.Threading;
using Microsoft.Win32;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Diagnostics;

namespace NGCommRSM
{
    public partial class RsmCommunicationManager
    {
        #region Private methods called on Asynchronous thread

        /// <summary>
        /// Fetches each scanner's attribute identity list. It serves the list from the cached
        /// Scanner record when present and otherwise asks the scanner's WMI object, then caches
        /// both the raw list and its parsed query string on that record. With fireEvents false it
        /// raises no events, which is how GetConfigurations calls it synchronously for a single
        /// scanner and then reads back callState.Error.
        /// </summary>
        private static void GetAttributeIdentities(object callStateObj, bool fireEvents)
        {
            // Anything but an AsyncCallState is ignored without raising any event, since the
            // worker receives its state as a plain object.
            if (!(callStateObj is AsyncCallState))
                return;

            // Stays null unless the loop stops for cancellation; it becomes the Error of the
            // completed event, while per-scanner failures travel only in progress events.
            Exception canceledError = null;
            AsyncCallState callState = (AsyncCallState)callStateObj;
            IScanner[] scanners = callState.Scanners;
            // TotalCount is the divisor for the progress percentage; with an empty array the loop
            // never runs, so no division by zero happens.
            callState.TotalCount = scanners.Length;
            int percentComplete = 0;
            foreach (IScanner scanner in scanners)
            {
                Exception error = null;
                // Cancellation is checked before each scanner, so the scanner being handled when
                // Cancelled is set still finishes and later ones are skipped.
                if (callState.Cancelled)
                {
                    canceledError = new Exception(METHOD_CANCELLED);
                    break;
                }

                // The response starts with just the scanner and is filled only on success or on a
                // numeric failure status; it goes out in the progress event either way.
                ScannerResponse scannerResponse = new ScannerResponse(scanner);
                Scanner scannerInColl;
                // Only scanners already present in scannerCollection can be served; any other
                // scanner is reported with SCANNER_NOT_FOUND.
                if (scannerCollection.GetScanner(scanner.Key, out scannerInColl))
                {
                    if (scannerInColl.AttributeIdentities != null)
                    {
                        // A cached identity list may lack its parsed form, so the query string is
                        // derived here to keep the two in step before the cached list is returned.
                        if (scannerInColl.ConfigQueryString == null)
                        {
                            scannerInColl.ConfigQueryString =
                                ParseAttributeIdentities(scannerInColl.AttributeIdentities);
                        }
                        scannerResponse.SetResponse(scannerInColl.AttributeIdentities);
                        scannerResponse.SetStatus(ResponseStatusValues.Success);

                    }
                    else
                    {
                        ManagedNode node;
                        // The scanner's host must be registered by IP address; the ManagedNode
                        // supplies the management scope used to reach the scanner.
                        if (managedNodes.GetNode(scanner.HostIpAddress, out node))
                        {
                            try
                            {
                                ManagementObject managementObj = null;
                                
                                // WMI objects are cached per scanner in scnrMgmtObjects, so the
                                // path and scope are built only on first use and later calls reuse
                                // the same object.
                                bool objExist = scnrMgmtObjects.Get(scanner, out managementObj);
                                if( !objExist )
                                {
                                    managementObj = new ManagementObject();
                                    managementObj.Scope = node.MgmtScope;
                                    managementObj.Path = new ManagementPath(ComposePath(scanner.Model, scanner.SerialNumber));
                                    scnrMgmtObjects.Add( scanner, managementObj );
                                }

                                // Reading a property makes the ManagementObject bind to its path,
                                // so an unreachable host or missing instance can surface as an
                                // exception in the catch below. The serial check confirms the
                                // object is the requested scanner; if it does not match, no method
                                // is invoked and error stays null.
                                if (managementObj[SERIAL_NUM] != null &&
                                   managementObj[SERIAL_NUM].ToString() == scanner.SerialNumber)
                                {
                                    // The same context is applied both to the object fetch,
                                    // through Options, and to the method call, through imo, so the
                                    // IsMethodInvoke value accompanies both requests.
                                    ManagementNamedValueCollection newContext = new ManagementNamedValueCollection();
                                    newContext.Add("IsMethodInvoke", "Y");
                                    ObjectGetOptions objGetOptions = new ObjectGetOptions(newContext);
                                    InvokeMethodOptions imo = new InvokeMethodOptions();
                                    imo.Context = newContext;
                                    managementObj.Options = objGetOptions;

                                    // GET_ALL_ATTRIBUTES is invoked without input parameters,
                                    // hence null.
                                    ManagementBaseObject outMgmtParams = managementObj.InvokeMethod(GET_ALL_ATTRIBUTES, null, imo);
                                    if (outMgmtParams != null)
                                    {
                                        // The return value is compared as text. On success the
                                        // list is returned and stored on the cached record, so
                                        // later calls and GetConfigurations can skip this WMI
                                        // round trip.
                                        string mgmtResult = outMgmtParams[RETURN_VALUE].ToString();
                                        if (mgmtResult.Equals(STATUS_SUCCESS))
                                        {
                                            string attributeIdentityList = outMgmtParams[ATTRIBUTES].ToString();
                                            scannerResponse.SetResponse(attributeIdentityList);
                                            scannerResponse.SetStatus(ResponseStatusValues.Success);
                                            scannerInColl.AttributeIdentities = attributeIdentityList;
                                            scannerInColl.ConfigQueryString = ParseAttributeIdentities(attributeIdentityList);
                                            instance.Log(3,"Attribute Identities of Scanner S/N: " + scannerInColl.SerialNumber
                                                + "\r\n" + scannerInColl.ConfigQueryString);
                                        }
                                        else
                                        {
                                            error = new Exception(METHOD_FAILURE);
                                            int status;
                                            // A numeric return value is cast to
                                            // ResponseStatusValues and put on both the response
                                            // and the exception's Data under ERROR_STATUS_CODE; a
                                            // non-numeric one leaves only the METHOD_FAILURE
                                            // message.
                                            if (Int32.TryParse(mgmtResult, out status))
                                            {
                                                scannerResponse.SetStatus((ResponseStatusValues)status);
                                                error.Data.Add(ERROR_STATUS_CODE, (ResponseStatusValues)status);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        error = new Exception(ERROR_SETTING_INPUT);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Instance().Log("Exception occurred in GetAttributeIdentities for scanner model:" + scanner.Model + " S/N:" + scanner.SerialNumber);
                                // The original exception is kept as the inner exception of a
                                // MANAGEMENT_ERROR, so callers see one error kind while the cause
                                // stays available.
                                error = new Exception(MANAGEMENT_ERROR, e);
                                Instance().Log(e.Message);
                                Instance().Log(e.StackTrace);
                            }
                        }
                        else
                        {
                            error = new Exception(HOST_NOT_REGISTERED);
                        }
                    }
                }
                else
                {
                    // Failures are recorded per scanner and the loop continues with the next one.
                    error = new Exception(SCANNER_NOT_FOUND);
                }

                // Progress counts scanners tried, whether they succeeded or not. Example: with 3
                // scanners the integer division gives 33, then 66, then 100.
                ++callState.TriedCount; 
                if ( fireEvents )
                {
                    percentComplete = callState.TriedCount * 100 / callState.TotalCount;
                    RsmProgressChangedEventArgs eventArgs = new RsmProgressChangedEventArgs(percentComplete, callState.UserState,
                        scannerResponse, error);
                    if (instance.GetAttributeIdentitiesProgressChanged != null)
                    {
                        instance.GetAttributeIdentitiesProgressChanged(instance, eventArgs);
                    }
                }
                // callState.Error is overwritten for every scanner, so after the loop it holds the
                // outcome of the last one; GetConfigurations relies on this when it passes a
                // single-scanner state.
                callState.Error = error;
                
            }
            
            // The completed event reports only cancellation in its Error; its Cancelled flag comes
            // straight from the call state.
            if ( fireEvents && instance.GetAttributeIdentitiesCompleted != null)
            {
                System.ComponentModel.AsyncCompletedEventArgs completedArgs = new
                    System.ComponentModel.AsyncCompletedEventArgs(canceledError, callState.Cancelled,
                        callState.UserState);
                instance.GetAttributeIdentitiesCompleted(instance, completedArgs);
            }

        }

        /// <summary>
        /// Reads the current configuration values of each scanner by invoking GET_ATTRIBUTES with
        /// the scanner's ConfigQueryString, the comma list produced by ParseAttributeIdentities.
        /// When that string is missing, it is first rebuilt from cached identities or fetched
        /// through a silent GetAttributeIdentities call.
        /// </summary>
        static void GetConfigurations(object callStateObj)
        {
            if (!(callStateObj is AsyncCallState))
                return;
            
            Exception canceledError = null;
            AsyncCallState callState = (AsyncCallState)callStateObj;
            IScanner[] scanners = callState.Scanners;
            callState.TotalCount = scanners.Length;
            int percentComplete = 0;
            
            // Never changed in this method, so progress and completed events are raised whenever
            // subscribers exist.
            bool fireCallbackFunction = true;

            foreach (IScanner scanner in scanners)
            {
                Exception error = null;
                if (callState.Cancelled)
                {
                    canceledError = new Exception(METHOD_CANCELLED);
                    break;
                }

                ScannerResponse scannerResponse = new ScannerResponse(scanner);
                Scanner scannerInColl;
                if (scannerCollection.GetScanner(scanner.Key, out scannerInColl))
                {
                    // retry until AttributeIdentities are available
                    int retryCount = 0;
                    // Each pass either parses the cached identities or calls
                    // GetAttributeIdentities for just this scanner, and the loop stops once the
                    // query string exists. Because the counter is pre-incremented and compared
                    // with >, the body runs at most GET_ATTRIBUTE_IDENTITIES_RETRY_COUNT + 1
                    // times.
                    while (scannerInColl.ConfigQueryString == null)
                    {
                        if (scannerInColl.AttributeIdentities != null)
                        {
                            scannerInColl.ConfigQueryString = ParseAttributeIdentities(scannerInColl.AttributeIdentities);
                        }
                        else
                        {
                            // A fresh state holding only this scanner, passed with fireEvents
                            // false, keeps the nested call away from this operation's counters and
                            // events. Its Error then holds this scanner's outcome.
                            AsyncCallState syncCallState = new AsyncCallState(callState.UserState,
                                                                              Thread.CurrentThread) {Scanners = new[] {scanner}};
                            GetAttributeIdentities(syncCallState, false);
                            if (scannerInColl.ConfigQueryString == null)
                            {
                                // The nested failure is copied to the outer state so that, if
                                // every retry fails, the branch below can report that error
                                // instead of a generic one.
                                callState.Error = syncCallState.Error;
                                instance.Log(string.Format("Retry of getting ConfigQueryString failed. Error: {0}", syncCallState.Error?.Message));
                            }
                        }
                        // Sleep(0) gives up the rest of the time slice to other ready threads
                        // between attempts without adding a fixed delay.
                        Thread.Sleep(0);
                        if (++retryCount > GET_ATTRIBUTE_IDENTITIES_RETRY_COUNT)
                        {
                            break;
                        }
                    }

                    // once we have config query string, make GetConfig call
                    if (scannerInColl.ConfigQueryString != null)
                    {
                        ManagedNode node;
                        if (managedNodes.GetNode(scanner.HostIpAddress, out node))
                        {
                            try
                            {
                                ManagementObject managementObj = null;
                                bool objExist = scnrMgmtObjects.Get(scanner, out managementObj);
                                if (!objExist)
                                {
                                    managementObj = new ManagementObject();
                                    managementObj.Scope = node.MgmtScope;
                                    managementObj.Path = new ManagementPath(ComposePath(scanner.Model, scanner.SerialNumber));
                                    scnrMgmtObjects.Add(scanner, managementObj);
                                }

                                if (managementObj[SERIAL_NUM] != null &&
                                    managementObj[SERIAL_NUM].ToString() == scanner.SerialNumber)
                                {
                                    ManagementNamedValueCollection newContext = new ManagementNamedValueCollection();
                                    newContext.Add("IsMethodInvoke", "Y");
                                    ObjectGetOptions objGetOptions = new ObjectGetOptions(newContext);
                                    InvokeMethodOptions imo = new InvokeMethodOptions();
                                    imo.Context = newContext;
                                    managementObj.Options = objGetOptions;

                                    // GetMethodParameters returns the input-parameter object for
                                    // GET_ATTRIBUTES; the query string fills its
                                    // ATTRIBUTE_NUMBER_LIST before the call.
                                    ManagementBaseObject inMgmntParams = managementObj.GetMethodParameters(GET_ATTRIBUTES);
                                    if (inMgmntParams != null)
                                    {
                                        inMgmntParams[ATTRIBUTE_NUMBER_LIST] = scannerInColl.ConfigQueryString;
                                        ManagementBaseObject outMgmntParams = managementObj.InvokeMethod(GET_ATTRIBUTES, inMgmntParams, imo);
                                        if (outMgmntParams != null)
                                        {
                                            string mgmtResult = outMgmntParams[RETURN_VALUE].ToString();
                                            if (mgmtResult.Equals(STATUS_SUCCESS))
                                            {
                                                // On success ATTRIBUTE_VALUE_LIST holds the values
                                                // of the requested attributes; they are returned as
                                                // the response text and also logged at level 3.
                                                string configurations = outMgmntParams[ATTRIBUTE_VALUE_LIST].ToString();
                                                scannerResponse.SetResponse(configurations);
                                                scannerResponse.SetStatus(ResponseStatusValues.Success);
                                                instance.Log(3, "Configuration of scanner (S/N " + scanner.SerialNumber + ")\r\n" + configurations);
                                            }
                                            else
                                            {
                                                error = new Exception(METHOD_FAILURE);
                                                int status;
                                                if (Int32.TryParse(mgmtResult, out status))
                                                {
                                                    scannerResponse.SetStatus((ResponseStatusValues)status);
                                                    error.Data.Add(ERROR_STATUS_CODE, (ResponseStatusValues)status);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            error = new Exception(ERROR_GETTING_OUTPUT);
                                        }
                                    }
                                    else
                                    {
                                        error = new Exception(ERROR_SETTING_INPUT);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Instance().Log("Exception occurred in GetConfigurations for scanner model:" + scanner.Model + " S/N:" + scanner.SerialNumber);
                                Instance().Log(e.Message);
                                Instance().Log(e.StackTrace);
                                error = new Exception(MANAGEMENT_ERROR, e);
                                // Besides wrapping the exception, the failure is counted against
                                // the host node's ErrorCount.
                                node.ErrorCount++;
                            }
                        }
                        else
                        {
                            error = new Exception(HOST_NOT_REGISTERED);
                        }
                    }
                    else if (callState.Error != null) // Probably there is a network failure
                    {
                        // This is the error kept from the last failed retry;
                        // ATTRIBUTE_IDENTITIES_MISSING is used only when the retries ended without
                        // recording one.
                        error = callState.Error;
                    }
                    else
                    {
                        error = new Exception(ATTRIBUTE_IDENTITIES_MISSING);
                    }
                }
                else
                {
                    error = new Exception(SCANNER_NOT_FOUND);
                }
                ++callState.TriedCount;
                if (fireCallbackFunction)
                {
                    // Same percentage as in GetAttributeIdentities: scanners tried so far times
                    // 100, divided by the total with integer division.
                    percentComplete = callState.TriedCount * 100 / callState.TotalCount;
                    if (instance.GetConfigurationsProgressChanged != null)

                    {
                          RsmProgressChangedEventArgs eventArgs = new RsmProgressChangedEventArgs(percentComplete, callState.UserState,
                            scannerResponse, error);
                        instance.GetConfigurationsProgressChanged(instance, eventArgs);

                    }
                }
            }

            if (fireCallbackFunction && instance.GetConfigurationsCompleted != null)
            {
                System.ComponentModel.AsyncCompletedEventArgs completedArgs = new
                    System.ComponentModel.AsyncCompletedEventArgs(canceledError, callState.Cancelled,
                        callState.UserState);
                instance.GetConfigurationsCompleted(instance, completedArgs);
            }
        }

        /// <summary>
        /// The four entry points only choose the store flag and the plain or batched variant; store
        /// true invokes STORE_ATTRIBUTES and false invokes SET_ATTRIBUTES.
        /// </summary>
        static void StoreAttributes(object callStateObj)
        {
            StoreOrSetAttributes(callStateObj, true);
        }
        static void StoreAttributesEx(object callStateObj)
        {
            StoreOrSetAttributesEx( callStateObj, true );
        }
        static void SetAttributesEx(object callStateObj)
        {
            StoreOrSetAttributesEx(callStateObj, false);
        }

        static void SetAttributes(object callStateObj)
        {
            StoreOrSetAttributes(callStateObj, false);
        }

        /// <summary>
        /// Sends each IScannerAttributeValues entry's AttributeValues to its scanner in a single
        /// WMI call, one entry per progress step. Unlike GetAttributeIdentities and
        /// GetConfigurations, it does not look scanners up in scannerCollection. The progress and
        /// completed events go to the Store or Set event pair chosen by store.
        /// </summary>
        static void StoreOrSetAttributes(object callStateObj, bool store)
        {
            if (!(callStateObj is AsyncCallState))
                return;

            string methodName = store ? STORE_ATTRIBUTES : SET_ATTRIBUTES;
            Exception canceledError = null;
            AsyncCallState callState = (AsyncCallState)callStateObj;
            // The progress divisor is the number of attribute entries, not of distinct scanners;
            // two entries for one scanner count as two steps.
            IScannerAttributeValues[] scannerAttributes = callState.ScannerAttributeValues;
            callState.TotalCount = scannerAttributes.Length;
            int percentComplete = 0;
            foreach (IScannerAttributeValues scannerAttribute in scannerAttributes)
            {
                Exception error = null;
                if (callState.Cancelled)
                {
                    canceledError = new Exception(METHOD_CANCELLED);
                    break;
                }

                // Each entry names its own scanner, so one call may target several scanners on
                // several hosts.
                IScanner scanner = scannerAttribute.Scanner;
                ScannerResponse scannerResponse = new ScannerResponse(scanner);
                ManagedNode node;
                if (managedNodes.GetNode(scanner.HostIpAddress, out node))
                {
                    try
                    {
                        ManagementObject managementObj = null;
                                
                        bool objExist = scnrMgmtObjects.Get(scanner, out managementObj);
                        if( !objExist )
                        {
                            managementObj = new ManagementObject();
                            managementObj.Scope = node.MgmtScope;
                            managementObj.Path = new ManagementPath(ComposePath(scanner.Model, scanner.SerialNumber));
                            scnrMgmtObjects.Add( scanner, managementObj );
                        }

                        if (managementObj[SERIAL_NUM] != null && 
                            managementObj[SERIAL_NUM].ToString() == scanner.SerialNumber)
                        {
                            ManagementNamedValueCollection newContext = new ManagementNamedValueCollection();
                            newContext.Add("IsMethodInvoke", "Y");
                            ObjectGetOptions objGetOptions = new ObjectGetOptions(newContext);
                            InvokeMethodOptions imo = new InvokeMethodOptions();
                            imo.Context = newContext;
                            managementObj.Options = objGetOptions;

                            ManagementBaseObject inMgmntParams = managementObj.GetMethodParameters(methodName);
                            if (inMgmntParams != null)
                            {
                                // The whole AttributeValues string goes into ATTRIBUTE_SETTINGS
                                // unchanged; splitting into groups happens only in
                                // StoreOrSetAttributesEx.
                                inMgmntParams[ATTRIBUTE_SETTINGS] = scannerAttribute.AttributeValues;
                                ManagementBaseObject outMgmntParams = managementObj.InvokeMethod(methodName, inMgmntParams, imo);
                                if (outMgmntParams != null)
                                {
                                    string mgmtResult = outMgmntParams[RETURN_VALUE].ToString();
                                    if (mgmtResult.Equals(STATUS_SUCCESS))
                                    {
                                        scannerResponse.SetStatus(ResponseStatusValues.Success);
                                    }
                                    else
                                    {
                                        error = new Exception(METHOD_FAILURE);
                                        int status;
                                        if (Int32.TryParse(mgmtResult, out status))
                                        {
                                            scannerResponse.SetStatus((ResponseStatusValues) status);
                                            error.Data.Add(ERROR_STATUS_CODE, (ResponseStatusValues) status);
                                        }
                                    }
                                }
                                else
                                {
                                    error = new Exception(ERROR_GETTING_OUTPUT);
                                }
                            }
                            else
                            {
                                error = new Exception(ERROR_SETTING_INPUT);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Instance().Log("Exception occurred in StoreOrSetAttributes for scanner model:" + scanner.Model + " S/N:" + scanner.SerialNumber);
                        Instance().Log(e.Message);
                        Instance().Log(e.StackTrace);
                        // When present, the inner exception is logged as well before the outer one
                        // is wrapped.
                        if (e.InnerException != null)
                        {
                            Instance().Log(e.InnerException);
                        }
                        error = new Exception(MANAGEMENT_ERROR, e);
                        node.ErrorCount++;
                    }
                }
                else
                {
                    error = new Exception(HOST_NOT_REGISTERED);
                }

                ++callState.TriedCount;
                percentComplete = callState.TriedCount * 100 / callState.TotalCount;
                // Each event carries that entry's error with its response, so one failing entry
                // does not stop the remaining entries.
                RsmProgressChangedEventArgs eventArgs = new RsmProgressChangedEventArgs(percentComplete,
                    callState.UserState, scannerResponse, error);
                if (store)
                {
                    if (instance.StoreAttributesProgressChanged != null)
                    {
                        instance.StoreAttributesProgressChanged(instance, eventArgs);
                    }
                }
                else if (instance.SetAttributesProgressChanged != null)
                {
                    instance.SetAttributesProgressChanged(instance, eventArgs);
                }

            }
            // The completed event is raised even when no entry was tried; its Error is set only by
            // cancellation.
            System.ComponentModel.AsyncCompletedEventArgs completedArgs = new
                System.ComponentModel.AsyncCompletedEventArgs(canceledError, callState.Cancelled,
                    callState.UserState);
            if (store)
            {
                if (instance.StoreAttributesCompleted != null)
                {
                    instance.StoreAttributesCompleted(instance, completedArgs);
                }
            }
            else if (instance.SetAttributesCompleted != null)
            {
                instance.SetAttributesCompleted(instance, completedArgs);
            }
        }

        /// <summary>
        /// Sends one scanner's attribute XML in batches; only the first IScannerAttributeValues
        /// entry is read. Attribute elements are split into groups of GroupSize, with exception ids
        /// sent in groups of their own. Each group then goes to a local scanner or through WMI,
        /// with GroupDelay milliseconds after each group. Any failure stops the sequence and is
        /// reported as the Error of the completed event.
        /// </summary>
        static void StoreOrSetAttributesEx(object callStateObj, bool store)
        {
            if (!(callStateObj is AsyncCallState))
                return;
            
            string methodName = store ? STORE_ATTRIBUTES : SET_ATTRIBUTES;
            Exception canceledError = null;
            AsyncCallState callState = (AsyncCallState)callStateObj;

            IScannerAttributeValues scannerAttributes = callState.ScannerAttributeValues[0];
            // The family and firmware version are used only to pick a batch size when none was
            // given.
            string family = ExtractFamily(scannerAttributes.Scanner.Model);
            string versionNum = scannerAttributes.Scanner.Firmware;
            // Zero means no size was requested; DecideAttributeBatchSize then picks one from the
            // model family and firmware version.
            int attrPerBatch = scannerAttributes.GroupSize;
            int delay = scannerAttributes.GroupDelay;
            List<int> exceptionList = scannerAttributes.ExceptionList;
            List<int> exclusionList = scannerAttributes.ExclusionList;
            if (attrPerBatch == 0)
            {
                attrPerBatch = DecideAttributeBatchSize(family, versionNum);
            }

            // The loop below expects TAG_NAME_ATTRIBUTE elements inside a TAG_NAME_ATTRIBUTE_LIST
            // element; XML the reader cannot parse ends in the catch below.
            StringReader stringReader = new StringReader(scannerAttributes.AttributeValues);
            // Whitespace nodes are skipped, so after each ReadOuterXml the reader lands directly
            // on the next attribute element or on the list's end tag, which the loop condition
            // tests.
            XmlReader xmlReader = XmlReader.Create(stringReader, new XmlReaderSettings { IgnoreWhitespace = true });

            List<string> attrGroup = new List<string>();
            // lastList holds one-attribute groups that are appended after every other group, so
            // their position does not depend on where they appear in the input.
            List<string> lastList = new List<string>();
            int attrCount = 0;
            bool excludeThisAttr = false;
            StringBuilder attrDataBuilder = new StringBuilder();
            
            
            string attrData;
            try
            {
                // Positions the reader on the first attribute element, skipping everything before
                // it.
                xmlReader.ReadToFollowing(TAG_NAME_ATTRIBUTE);
                do
                {
                    // ReadOuterXml returns the element's full markup and advances the reader past
                    // it.
                    attrData = xmlReader.ReadOuterXml();
                    // IsExceptionId decides whether this attribute appears in exceptionList or
                    // exclusionList and, through excludeThisAttr, whether it is dropped entirely.
                    if (IsExceptionId(attrData, exceptionList, exclusionList, out excludeThisAttr))
                    {
                        Instance().Log(3,string.Format("Exception id : {0}  Exclude? {1}",attrData,excludeThisAttr) );
                        
                        // Each kept exception attribute becomes a one-attribute group instead of
                        // joining a batch. One whose text contains >616< goes to the front of
                        // lastList, and one containing >6001< goes to its end. When both are
                        // present, the first is sent before the second, and both after all regular
                        // groups.
                        if (!excludeThisAttr)
                        {
                            // create seperate attrlists to change in batch to avoid missing of required sequence
                            if (attrData.Contains(">616<"))
                            {
                                lastList.Insert(0, START_TAG_ATTRIB_LIST + attrData + END_TAG_ATTRIB_LIST);
                            }
                            else if (attrData.Contains(">6001<"))
                            {
                                lastList.Add(START_TAG_ATTRIB_LIST + attrData + END_TAG_ATTRIB_LIST);
                            }
                            else
                            {
                                attrGroup.Add(START_TAG_ATTRIB_LIST + attrData + END_TAG_ATTRIB_LIST);
                            }
                        }

                    }
                    else
                    {
                        // Regular attributes accumulate in the builder until a batch is full.
                        attrDataBuilder.AppendLine(attrData);
                        attrCount++;
                    }

                    // Only regular attributes advance attrCount, so exception attributes never
                    // fill a batch. Example with attrPerBatch 2 and input A, B, X (exception), C:
                    // [A,B] is flushed after B and [X] is added on its own. [C] is flushed after
                    // the loop, giving [A,B], [X], [C], then lastList.
                    if (attrCount == attrPerBatch)
                    {
                        attrCount = 0;
                        attrGroup.Add(START_TAG_ATTRIB_LIST + attrDataBuilder.ToString() + END_TAG_ATTRIB_LIST);
                        attrDataBuilder = new StringBuilder();
                    }

                } while (!xmlReader.Name.Equals(TAG_NAME_ATTRIBUTE_LIST));

                // A final partial batch is flushed so no regular attribute is dropped.
                if (attrCount != 0)
                {
                    attrGroup.Add(START_TAG_ATTRIB_LIST + attrDataBuilder.ToString() + END_TAG_ATTRIB_LIST);
                    attrCount = 0;
                }
                //adding last list 
                attrGroup.AddRange(lastList);

            }catch(Exception ex){
                // Any parse failure becomes INVALID_PARAMETER in canceledError, which skips all
                // sending but still reaches the completed event.
                instance.Log(ex.Message);
                instance.Log(ex.StackTrace);
                canceledError = new Exception(INVALID_PARAMETER, ex);
            }

            if (canceledError == null)
            {
                IScanner scanner = scannerAttributes.Scanner;
                
                // check if its possible to communicate directly
                if (instance.DirectCoreScannerAccess && IsLocalScanner(scanner) && IsCoreScannerAvailable() )
                {
                    try
                    {
                        // When DirectCoreScannerAccess is set, the scanner is local and
                        // IsCoreScannerAvailable is true, the groups go to ConfigureLocalScanner
                        // instead of WMI. Any exception it throws becomes the completed event's
                        // error.
                        instance.ConfigureLocalScanner(callState, attrGroup, store );
                    }catch(Exception err )
                    {
                       
                        canceledError = err;
                    }
                    
                }
                else 
                {
                    // Captured before the queue is drained, since attrGroup shrinks as groups are
                    // sent and progress is measured against the original count.
                    int totalAttrGroups = attrGroup.Count;
                    int percentComplete = 0;

                    ManagedNode node;
                    if (managedNodes.GetNode(scanner.HostIpAddress, out node))
                    {
                        try
                        {
                            ManagementObject managementObj = null;
                            bool objExist = scnrMgmtObjects.Get(scanner, out managementObj);
                            if (!objExist)
                            {
                                managementObj = new ManagementObject();
                                managementObj.Scope = node.MgmtScope;
                                managementObj.Path = new ManagementPath(ComposePath(scanner.Model, scanner.SerialNumber));
                                scnrMgmtObjects.Add(scanner, managementObj);
                            }

                            // In this method a serial mismatch is reported as MANAGEMENT_ERROR,
                            // because this one scanner is the whole operation.
                            if (managementObj[SERIAL_NUM] != null &&
                                managementObj[SERIAL_NUM].ToString() == scanner.SerialNumber)
                            {
                                ManagementNamedValueCollection newContext = new ManagementNamedValueCollection();
                                newContext.Add("IsMethodInvoke", "Y");
                                ObjectGetOptions objGetOptions = new ObjectGetOptions(newContext);
                                InvokeMethodOptions imo = new InvokeMethodOptions();
                                imo.Context = newContext;
                                managementObj.Options = objGetOptions;
                                // Groups are sent front first, in the order built above.
                                // Cancellation is checked before each group, so a group already in
                                // flight completes.
                                while (attrGroup.Count > 0 && !callState.Cancelled)
                                {
                                    ScannerResponse scannerResponse = new ScannerResponse(scanner);
                                    ManagementBaseObject inMgmntParams = managementObj.GetMethodParameters(methodName);
                                    if (inMgmntParams != null)
                                    {
                                        // The group is removed before the call, so a failed group
                                        // also counts as consumed when the loop breaks.
                                        string groupContent = attrGroup[0];
                                        attrGroup.RemoveAt(0);
                                        inMgmntParams[ATTRIBUTE_SETTINGS] = groupContent;
                                        instance.Log(3, methodName + " to " +
                                            scanner.SerialNumber + "\r\n" + groupContent);
                                        ManagementBaseObject outMgmntParams = managementObj.InvokeMethod(methodName,
                                            inMgmntParams, imo);
                                        if (outMgmntParams != null)
                                        {
                                            string mgmtResult = outMgmntParams[RETURN_VALUE].ToString();
                                            if (mgmtResult.Equals(STATUS_SUCCESS))
                                            {
                                                scannerResponse.SetStatus(ResponseStatusValues.Success);
                                            }
                                            else
                                            {
                                                canceledError = new Exception(METHOD_FAILURE);
                                                int status;
                                                if (Int32.TryParse(mgmtResult, out status))
                                                {
                                                    scannerResponse.SetStatus((ResponseStatusValues) status);
                                                    canceledError.Data.Add(ERROR_STATUS_CODE,
                                                        (ResponseStatusValues) status);
                                                }
                                                // A failure stops the batch: groups already sent
                                                // stay applied on the scanner and the remaining ones
                                                // are not sent.
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            canceledError = new Exception(ERROR_GETTING_OUTPUT);
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        canceledError = new Exception(ERROR_SETTING_INPUT);
                                        break;
                                    }

                                    // Example: with 4 groups, after the first is removed 3 remain,
                                    // so progress is (4 - 3) * 100 / 4 = 25, and the last group
                                    // gives 100. With no groups the loop never runs, so no
                                    // division by zero occurs.
                                    percentComplete = (totalAttrGroups - attrGroup.Count) * 100 / totalAttrGroups;
                                    // These progress events carry no error; a failure is reported
                                    // once, through the completed event.
                                    RsmProgressChangedEventArgs eventArgs = new RsmProgressChangedEventArgs(
                                        percentComplete, callState.UserState, scannerResponse);
                                    if (store)
                                    {
                                        if (instance.StoreAttributesProgressChanged != null)
                                        {
                                            instance.StoreAttributesProgressChanged(instance, eventArgs);
                                        }
                                    }
                                    else if (instance.SetAttributesProgressChanged != null)
                                    {
                                        instance.SetAttributesProgressChanged(instance, eventArgs);
                                    }

                                    // The delay follows every successful group, including the
                                    // last, before the loop checks cancellation again.
                                    Thread.Sleep(delay);
                                }
                                // If the call state was cancelled, METHOD_CANCELLED becomes the
                                // reported error, replacing any failure recorded above.
                                if (callState.Cancelled)
                                {
                                    canceledError = new Exception(METHOD_CANCELLED);
                                }
                            }
                            else
                            {
                                canceledError = new Exception(MANAGEMENT_ERROR);
                            }
                        }
                        catch (Exception e)
                        {
                            Instance().Log("Exception occurred in StoreOrSetAttributesEx for scanner model:" + scanner.Model + " S/N:" + scanner.SerialNumber);
                            canceledError = new Exception(MANAGEMENT_ERROR, e);
                            node.ErrorCount++;
                            Instance().Log(e.Message);
                            Instance().Log(e.StackTrace);
                        }
                    }
                    else
                    {
                        canceledError = new Exception(HOST_NOT_REGISTERED);
                    }
                
                
                }
            }
            // Here canceledError carries every kind of failure, not only cancellation, while
            // Cancelled still comes from the call state.
            System.ComponentModel.AsyncCompletedEventArgs completedArgs = new System.ComponentModel.AsyncCompletedEventArgs(canceledError, callState.Cancelled, callState.UserState);
            if (store)
            {
                if (instance.StoreAttributesCompleted != null)
                {
                    instance.StoreAttributesCompleted(instance, completedArgs);
                }
            }
            else if (instance.SetAttributesCompleted != null)
            {
                instance.SetAttributesCompleted(instance, completedArgs);
            }

            // log scanner error
            if (canceledError != null )
            {
                // Logged at level 3 only when the operation ended with an error, after subscribers
                // have been notified.
                Instance().Log(3, string.Format("ERROR: StoreOrSetAttributes  model: {0}, serial: {1}, error : {2} ", scannerAttributes.Scanner.Model,
                    scannerAttributes.Scanner.SerialNumber, canceledError.Message));
            }
        }
        
        /// <summary>
        /// Starts a firmware update on the first scanner in Scanners using
        /// callState.FirmwareFilePath. A FirmwareUpdateState entry keyed by the scanner guards
        /// against overlapping updates. Only failures raise UpdateFirmwareCompleted here; after a
        /// successful start, the state entry stays registered and this method raises no event.
        /// </summary>
        static void UpdateFirmware(object callStateObj)
        {
            if (!(callStateObj is AsyncCallState))
                return;
            
            AsyncCallState callState = (AsyncCallState)callStateObj;
            Exception error = null ;

            IScanner scanner = callState.Scanners[0];

            FirmwareUpdateState firmwareUpdateState;
            // An existing entry is checked against the scanner's FWUP_STATUS property. An ended or
            // blank status means the earlier update is over, and its entry is dropped. Any other
            // status fails the new request with FirmwareDownloadAlreadyUnderway. If the property
            // cannot be read, the entry is left in place.
            bool existState = FirmwareUpdateStateCollection.Instance().GetValue(scanner.Key, out firmwareUpdateState);
            string fwStatus;
            if ( existState && GetProperty(scanner, FWUP_STATUS, out fwStatus))
            {
                fwStatus = fwStatus.Trim();
                if (fwStatus == FU_STATUS_SS_ENDED || fwStatus == string.Empty)
                {
                    FirmwareUpdateStateCollection.Instance().RemoveValue(scanner.Key);
                }
                else
                {
                    error = new Exception(FIRMWARE_UPDATE_FAILURE);
                    error.Data.Add(ERROR_STATUS_CODE, ResponseStatusValues.FirmwareDownloadAlreadyUnderway);
                }
            }

            // Directly reachable local scanners are updated through UpdateFirmwareInLocalScanner;
            // any exception it throws becomes the error reported below.
            if (instance.DirectCoreScannerAccess && IsLocalScanner(scanner) && IsCoreScannerAvailable())
            {
                try
                {
                    instance.UpdateFirmwareInLocalScanner(callState);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }
            else
            {

                ManagedNode node;
                bool hostIsRegistered = managedNodes.GetNode(scanner.HostIpAddress, out node);
                if (!hostIsRegistered)
                {
                    error = new Exception(HOST_NOT_REGISTERED);
                }

                // The WMI path runs only when no earlier check failed, so a refused request or an
                // unregistered host adds no new state entry.
                if (error == null)
                {
                    // The state is registered before the WMI call, so the check above can refuse a
                    // second request that arrives while this one is under way.
                    FirmwareUpdateState state = new FirmwareUpdateState(scanner, callState);
                    FirmwareUpdateStateCollection.Instance().AddValue(scanner.Key, state);
                    try
                    {
                        ManagementObject managementObj = null;
                        
                        if ( !scnrMgmtObjects.Get(scanner, out managementObj) )
                        {
                            managementObj = new ManagementObject();
                            managementObj.Scope = node.MgmtScope;
                            managementObj.Path = new ManagementPath(ComposePath(scanner.Model, scanner.SerialNumber));
                            scnrMgmtObjects.Add(scanner, managementObj);
                        }
                        
                        if (managementObj[SERIAL_NUM] != null &&
                            managementObj[SERIAL_NUM].ToString() == scanner.SerialNumber)
                        {
                            ManagementNamedValueCollection newContext = new ManagementNamedValueCollection();
                            newContext.Add("IsMethodInvoke", "Y");
                            ObjectGetOptions objGetOptions = new ObjectGetOptions(newContext);
                            InvokeMethodOptions imo = new InvokeMethodOptions();
                            imo.Context = newContext;
                            managementObj.Options = objGetOptions;

                            ManagementBaseObject inMgmntParams = managementObj.GetMethodParameters(UPDATE_FIRMWARE);
                            if (inMgmntParams != null)
                            {
                                // The firmware file path is passed exactly as given in the call
                                // state.
                                inMgmntParams["filePath"] = callState.FirmwareFilePath;
                                ManagementBaseObject outMgmntParams = managementObj.InvokeMethod(UPDATE_FIRMWARE, inMgmntParams, imo);
                                if (outMgmntParams != null)
                                {
                                    string mgmtResult = outMgmntParams[RETURN_VALUE].ToString();
                                    // Only failure is handled here; a success return means the
                                    // update was started, and the method ends without an event.
                                    if (!mgmtResult.Equals(STATUS_SUCCESS))
                                    {
                                        instance.Log(string.Format("UpdateFirmware to scanner S/N:{0} failed. Return value: {1} ", scanner.SerialNumber, mgmtResult));                                        
                                        error = new Exception(METHOD_FAILURE);
                                        int status;
                                        if (Int32.TryParse(mgmtResult, out status))
                                        {                                            
                                            error.Data.Add(ERROR_STATUS_CODE, (ResponseStatusValues)status);
                                        }
                                    }
                                }
                                else
                                {
                                    error = new Exception(ERROR_GETTING_OUTPUT);
                                }
                            }
                            else
                            {
                                error = new Exception(ERROR_SETTING_INPUT);
                            }
                        }
                        else
                        {
                            // In this method a serial mismatch is reported as SCANNER_NOT_FOUND.
                            error = new Exception(SCANNER_NOT_FOUND);
                        }
                    }
                    catch (Exception e)
                    {
                        Instance().Log("Exception occurred in attempting update firmware in scanner model:" + scanner.Model + " S/N:" + scanner.SerialNumber);
                        Instance().Log(e.Message);
                        Instance().Log(e.StackTrace);
                        error = new Exception(MANAGEMENT_ERROR, e);
                        node.ErrorCount++;
                    }
                }
            }

            if (error != null)
            {
                instance.Log(string.Format("UpdateFirmware to scanner S/N:{0} failed. error: {1} ", scanner.SerialNumber, error.Message));
                System.ComponentModel.AsyncCompletedEventArgs completedArgs = new System.ComponentModel.AsyncCompletedEventArgs(error, callState.Cancelled, callState.UserState);
                if (instance.UpdateFirmwareCompleted != null)
                {
                    instance.UpdateFirmwareCompleted(instance, completedArgs);
                }
                // The entry is removed only when it belongs to this call, so a refusal caused by
                // another update still in progress leaves that update's state intact.
                if (FirmwareUpdateStateCollection.Instance().GetValue(scanner.Key, out firmwareUpdateState) && firmwareUpdateState.CallState == callState)
                {
                    FirmwareUpdateStateCollection.Instance().RemoveValue(scanner.Key); 
                }
                
            }
        }

        /// <summary>
        /// Invokes START_NEW_FIRMWARE on each scanner, or ActivateNewFirmwareInLocalScanner for
        /// directly reachable local scanners. It raises a progress event per scanner and a
        /// completed event at the end.
        /// </summary>
        static void ActivateNewFirmware(object callStateObj)
        {
            if (!(callStateObj is AsyncCallState))
                return;
            
            Exception canceledError = null;
            AsyncCallState callState = (AsyncCallState)callStateObj;
            IScanner[] scanners = callState.Scanners;
            callState.TotalCount = scanners.Length;
            int percentComplete = 0;
            foreach (IScanner scanner in scanners)
            {
                Exception error = null;
                if (callState.Cancelled)
                {
                    canceledError = new Exception(METHOD_CANCELLED);
                    break;
                }

                ScannerResponse scannerResponse = new ScannerResponse(scanner);
                if (instance.DirectCoreScannerAccess && IsLocalScanner(scanner) && IsCoreScannerAvailable())
                {
                    // The local call's response replaces the one created above; any status other
                    // than Success becomes a METHOD_FAILURE carrying that status in the error's
                    // Data.
                    scannerResponse = instance.ActivateNewFirmwareInLocalScanner(scanner);
                    if (scannerResponse.Status != ResponseStatusValues.Success)
                    {
                        error = new Exception(METHOD_FAILURE);
                        error.Data.Add(ERROR_STATUS_CODE, scannerResponse.Status);
                    }                    
                }
                else
                {
                    ManagedNode node;
                    if (managedNodes.GetNode(scanner.HostIpAddress, out node))
                    {
                        try
                        {
                            ManagementObject managementObj = null;
                            
                            bool objExist = scnrMgmtObjects.Get(scanner, out managementObj);
                            if( !objExist )
                            {
                                managementObj = new ManagementObject();
                                managementObj.Scope = node.MgmtScope;
                                managementObj.Path = new ManagementPath(ComposePath(scanner.Model, scanner.SerialNumber));
                                scnrMgmtObjects.Add( scanner, managementObj );
                            }
                            
                            if (managementObj[SERIAL_NUM] != null &&
                                managementObj[SERIAL_NUM].ToString() == scanner.SerialNumber)
                            {
                                ManagementNamedValueCollection newContext = new ManagementNamedValueCollection();
                                newContext.Add("IsMethodInvoke", "Y");
                                ObjectGetOptions objGetOptions = new ObjectGetOptions(newContext);
                                InvokeMethodOptions imo = new InvokeMethodOptions();
                                imo.Context = newContext;
                                managementObj.Options = objGetOptions;

                                // No input parameters are passed for START_NEW_FIRMWARE, hence
                                // null.
                                ManagementBaseObject outMgmntParams = managementObj.InvokeMethod(START_NEW_FIRMWARE, null, imo);
                                if (outMgmntParams != null)
                                {
                                    string mgmtResult = outMgmntParams[RETURN_VALUE].ToString();
                                    if (mgmtResult.Equals(STATUS_SUCCESS))
                                    {
                                        scannerResponse.SetStatus(ResponseStatusValues.Success);
                                    }
                                    else
                                    {
                                        error = new Exception(METHOD_FAILURE);
                                        int status;
                                        if (Int32.TryParse(mgmtResult, out status))
                                        {
                                            scannerResponse.SetStatus((ResponseStatusValues)status);
                                            error.Data.Add(ERROR_STATUS_CODE, (ResponseStatusValues)status);
                                        }
                                    }
                                }
                                else
                                {
                                    error = new Exception(ERROR_GETTING_OUTPUT);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Instance().Log("Exception occurred in ActivateNewFirmware for scanner model:" + scanner.Model + " S/N:" + scanner.SerialNumber);
                            error = new Exception(MANAGEMENT_ERROR, e);
                            Instance().Log(e.Message);
                            Instance().Log(e.StackTrace);
                        }
                    }
                    else
                    {
                        error = new Exception(HOST_NOT_REGISTERED);
                    }
                }

                ++callState.TriedCount;
                // Same progress formula as the other per-scanner loops: tried count times 100 over
                // the total, with integer division.
                percentComplete = callState.TriedCount * 100 / callState.TotalCount;
                RsmProgressChangedEventArgs eventArgs = new RsmProgressChangedEventArgs(percentComplete,
                    callState.UserState, scannerResponse, error);
                if (instance.ActivateNewFirmwareProgressChanged != null)
                {
                    instance.ActivateNewFirmwareProgressChanged(instance, eventArgs);
                }
            }
            if (instance.ActivateNewFirmwareCompleted != null)
            {
                System.ComponentModel.AsyncCompletedEventArgs completedArgs = new
                    System.ComponentModel.AsyncCompletedEventArgs(canceledError, callState.Cancelled,
                        callState.UserState);
                instance.ActivateNewFirmwareCompleted(instance, completedArgs);
            }
        }
        #endregion

        /// <summary>
        /// Turns identity XML into the query string GetConfigurations sends: the text of every
        /// TAG_NAME_ATTRIBUTE element, joined by commas and wrapped in the attribute-list start and
        /// end tags. Example: two such elements with text 1 and 2 give START_TAG_ATTRIB_LIST +
        /// "1,2" + END_TAG_ATTRIB_LIST.
        /// </summary>
        internal static string ParseAttributeIdentities(string attributeIdentities)
        {
            StringBuilder builder = new StringBuilder(START_TAG_ATTRIB_LIST, STRING_BUILDER_DEFAULT_CAPACITY);
            XmlReader rdr = XmlReader.Create(new StringReader(attributeIdentities));
            while (rdr.Read())
            {
                // ReadString returns the element's text and leaves the reader on its end tag, from
                // which the next Read moves on.
                if (rdr.IsStartElement() && rdr.Name == TAG_NAME_ATTRIBUTE)
                {
                    builder.Append(rdr.ReadString());
                    builder.Append(","); 
                }
            }
            // Removes the comma appended after the last element's text.
            if (builder[builder.Length - 1] == ',')
            {
                builder.Remove(builder.Length - 1, 1);
            }
            builder.Append(END_TAG_ATTRIB_LIST);
            return builder.ToString();

        }
    }
}
