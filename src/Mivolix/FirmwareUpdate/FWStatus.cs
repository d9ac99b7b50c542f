/*
 * Plain data holder that SendStatusRequest fills from one printer status reply; after a failed
 * request only ResponseSuccess and LastError are set.
 */
using System;

namespace Mivolix.FirmwareUpdate
{
    internal class FWStatus
    {
        
        public bool ResponseSuccess;

        public String LastError;
        public String ModelName;
        public String Version;
        public String Destination;
        public String ModelType;
        public String Status;
        public String AdditionalData;

        public FWStatus()
        {
        }
    }
}
