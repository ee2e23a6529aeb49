using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace NGCommRSM.Tests
{
    /// <summary>
    /// Firmware files, and updates run to their completion
    /// </summary>
    internal static class FirmwareUpdates
    {
        /// <summary>A firmware file of the given number of blocks, named after the firmware, in a folder with an ampersand</summary>
        public static string File(string firmware, int blocks)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Firmware & Tools")).FullName;
            string path = Path.Combine(folder, firmware + ".DAT");
            // 128 zero bytes per block, so 20 blocks give a 2560-byte file.
            System.IO.File.WriteAllBytes(path, new byte[blocks * 128]);
            return path;
        }

        /// <summary>Updates the scanner's firmware from the file; the completion, and the progress percentages before it</summary>
        public static AsyncCompletedEventArgs Run(RsmCommunicationManager manager, IScanner scanner, string file, out List<int> percents)
        {
            // A fresh state object makes both filters drop events of any other update running on
            // the shared manager.
            object state = new object();
            Events<UpdateFirmwareProgressChangedEventArgs> progress = new Events<UpdateFirmwareProgressChangedEventArgs>(e => e.UserState == state);
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            // Subscribed before the update starts so no early event is missed.
            manager.UpdateFirmwareProgressChanged += progress.Handler;
            manager.UpdateFirmwareCompleted += completed.Handler;
            manager.UpdateFirmwareAsync(scanner, state, file, false);
            AsyncCompletedEventArgs result = completed.Next();
            percents = new List<int>();
            // Zero wait: only progress already received when the completion arrived is collected,
            // none is awaited.
            while (progress.Any(TimeSpan.Zero, out UpdateFirmwareProgressChangedEventArgs e))
            {
                percents.Add(e.ProgressPercentage);
            }
            manager.UpdateFirmwareProgressChanged -= progress.Handler;
            manager.UpdateFirmwareCompleted -= completed.Handler;
            return result;
        }
    }
}
