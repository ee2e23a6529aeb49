/*
 * Applies WMI firmware update events to the FirmwareUpdateState tracked for a scanner and posts a
 * snapshot of each accepted state to the manager's firmware event list. The state is found by the
 * Key built from the event's PartNumber and SerialNumber, and events for scanners with no tracked
 * state are only logged. The event's Type becomes the new state and its Status the response
 * status, and the per-state fields track total blocks, component count, component sizes and
 * cumulative downloaded blocks. A late event after Aborted or Invalid is not posted, and the
 * earlier state is put back.
 */
using System;
using System.Net;
using System.Management;

namespace NGCommRSM
{
  class WmiFirmwareUpdateEventsHandler
  {
    private IPAddress hostIpAddress;
    public WmiFirmwareUpdateEventsHandler(IPAddress hostIpAddress)
    {
      this.hostIpAddress = hostIpAddress;
    }

    public void EventArrived( object sender, EventArrivedEventArgs e )
    {
      ManagementBaseObject _newEvent = e.NewEvent;
      string serialNumber = _newEvent["SerialNumber"].ToString();
      string model = _newEvent["PartNumber"].ToString();
      FirmwareUpdateState fwUpdateState;
      // CreateKey trims both parts, so whitespace around the event fields does not affect the
      // lookup.
      bool found = FirmwareUpdateStateCollection.Instance().GetValue(Scanner.CreateKey(model, serialNumber),      
          out fwUpdateState);
      RsmCommunicationManager.Instance().Log(OPTraceLevels.Data2, String.Format("Firmware Update Event:\r\n{0}", _newEvent["EventData"].ToString())); 
      if (found)
      {
        // The earlier state is kept so the late-event checks can compare against it and a
        // discarded event can be rolled back.
        FirmwareUpdateStateValues prevState = fwUpdateState.State;
        // Type is parsed as Int16 and cast with no range check, so a number with no named state
        // matches no case and is posted as it is.
        int state = Int16.Parse(_newEvent["Type"].ToString());
        fwUpdateState.State = (FirmwareUpdateStateValues)state;
        fwUpdateState.Status = (ResponseStatusValues)Int32.Parse(_newEvent["Status"].ToString());
        bool discardState = false;
        switch (fwUpdateState.State)
        {
          case FirmwareUpdateStateValues.SessionStarted:
            // The Size carried by SessionStarted becomes TotalBlocks.
            fwUpdateState.TotalBlocks = Int32.Parse(_newEvent["Size"].ToString());
            break;
          case FirmwareUpdateStateValues.DownloadStarted:
            // Counts components, one for each download start.
            fwUpdateState.CompCount++;
            break;
          case FirmwareUpdateStateValues.DownloadInProgress:
            // late WMI events discarding after app gets notification of device removal or error, May 11 2012
            if (prevState == FirmwareUpdateStateValues.Aborted)
            {
              discardState = true;
              // don't queue the FirmwareUpdateState
            }
            // Progress is reported per component, so earlier component sizes are added in: with
            // CompSizes[0]=100 and CompSizes[1]=50, component 2 at Progress 10 gives
            // DownloadedBlocks 160. Those sizes come from DownloadEnded events, which therefore
            // have to arrive before a later component's progress.
            int sw = Int32.Parse(_newEvent["SoftwareComponent"].ToString());
            if (sw == 0)
            {
              // 1st componet progress
              fwUpdateState.DownloadedBlocks = Int32.Parse(_newEvent["Progress"].ToString());
            }
            else
            {
              int prog = 0;
              for (int i = 0; i < sw; i++)
              {
                prog += fwUpdateState.CompSizes[i];
              }
              prog += Int32.Parse(_newEvent["Progress"].ToString());
              fwUpdateState.DownloadedBlocks = prog;
            }
            break;
          case FirmwareUpdateStateValues.DownloadEnded:
            int sc = Int32.Parse(_newEvent["SoftwareComponent"].ToString());           
            // Stores the component's final size by its index, which has to fit in CompSizes; later
            // progress sums read these values.
            fwUpdateState.CompSizes[sc] = Int32.Parse(_newEvent["Size"].ToString());
            break;
          case FirmwareUpdateStateValues.SessionEnded:
            // late WMI events discarding after app gets notification of device removal or error, May 11 2012
            if (prevState == FirmwareUpdateStateValues.Invalid)
            {
              discardState = true;
              // don't queue the FirmwareUpdateState
            }
            break;
          case FirmwareUpdateStateValues.Error:
            // late WMI events discarding after app gets notification of device removal or error, May 11 2012
            if (prevState == FirmwareUpdateStateValues.Invalid)
            {
              discardState = true;
              // don't queue the FirmwareUpdateState
            }
            break;
        }
        // Rolling back to prevState keeps the Aborted or Invalid marker, so further late events
        // are discarded as well; fields changed above, such as DownloadedBlocks, are not rolled
        // back.
        if (!discardState)
        {
          FirmwareUpdateState fws = (FirmwareUpdateState)fwUpdateState.Clone();
          // Add and Set both happen inside fwUpdateEventQueueSync, so a consumer that takes the
          // same lock sees the item once it is signaled.
          lock (RsmCommunicationManager.fwUpdateEventQueueSync)
          {
            RsmCommunicationManager.fwUpdateEventQueue.Add(fws);
            RsmCommunicationManager.fwUpdateEventNotifier.Set();
          }
        }
        else
        {
          // keep the state that discards the late events after this one
          fwUpdateState.State = prevState;
        }
      }

    }
    public void StoppedEvent(object sender, StoppedEventArgs e)
    {
      // Do nothing
    }
  }
}
