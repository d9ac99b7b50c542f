using System;

namespace Mivolix.FirmwareUpdate
{
    /// <summary>
    /// One section of an RCX firmware file, as RCXFile fills it from the file's header and data.
    /// </summary>
    public class RCXFileSection
    {
        public String Name = "";
        public String Action = "";
        public Int32 Status = 0;
        public Int64 Size = 0;
        public Byte[] Data = null;
    }
}
