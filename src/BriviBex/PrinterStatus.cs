using System;
using System.Linq;
using System.Text;

using System.Net.Sockets;


namespace BriviBex
{
    /// <summary>
    /// Holds one four-byte status snapshot. Element 0 is the first status byte, and every Is...()
    /// test reads a status with no bytes (the array is null) as all bits clear.
    /// </summary>
    public class PrinterStatus : IDisposable
    {
        // members
        private bool StatusValid = false;
        public byte[] ASBBytes { get { return m_asbByte; } }  // ASB byte[], element 0 is the 1st byte, element 3 is the 4th byte

        private byte[] m_asbByte = null;  // ASB byte[], element 0 is the 1st byte, element 3 is the 4th byte


        // ctor
        public PrinterStatus( string asbString )
        {
            // An empty string leaves the status invalid with no bytes. A null string would throw
            // at StartsWith below.
            if ( asbString != "" )
            {
                // A string shorter than two characters has no prefix, so "F" reaches the length
                // check and gives an invalid status.
                if ( asbString.StartsWith( "0x" ) )
                {
                    asbString = asbString.Substring( 2 );
                }

                // Only exactly eight hex digits are accepted. For example "0x08000000" gives bytes
                // {0x08,0,0,0}, and "800" gives an invalid status with no bytes. Characters that
                // are not hex make Convert.ToByte throw instead.
                if ( asbString.Length == 8 )
                {
                    m_asbByte = new byte[4];
                    for ( int i = 0; i < 4; i++ )
                    {
                        string hexOctet = asbString.Substring( i * 2, 2 );
                        ASBBytes[i] = Convert.ToByte( hexOctet, 16 );
                    }
                    StatusValid = true;
                }
                else
                {
                    StatusValid = false;
                    m_asbByte = null;
                }

                // 1st, 2nd, 3rd, and 4th byte are all FF, it's FALSE, most likely communication timeout
                if ( m_asbByte != null &&
                    ASBBytes[0] == (byte)0xFF && ASBBytes[1] == (byte)0xFF && ASBBytes[2] == (byte)0xFF && ASBBytes[3] == (byte)0xFF )
                {
                    StatusValid = false;
                }
            }
            else
            {
                StatusValid = false;
                m_asbByte = null;
            }
        }

        /// <summary>
        /// The int is stored big-endian, so its most significant byte becomes element 0. For
        /// example 0x08000000 gives {0x08,0,0,0}, the same bytes as the string form. A negative
        /// value is rejected as invalid, so 0xFFFFFFFF can only arrive through the string
        /// constructor.
        /// </summary>
        public PrinterStatus( int asbValue )
        {
            if ( asbValue >= 0 )
            {
                // GetBytes returns bytes in machine order, so on little-endian hardware they are
                // reversed to put the first status byte at index 0.
                byte[] byteArray = BitConverter.GetBytes( asbValue );
                if ( BitConverter.IsLittleEndian )
                {
                    Array.Reverse( byteArray );
                }

                m_asbByte = byteArray;

                StatusValid = true;
            }
            else
            {
                StatusValid = false;
                m_asbByte = null;
            }

            // 1st, 2nd, 3rd, and 4th byte are all FF, it's FALSE, most likely communication timeout
            if ( m_asbByte != null &&
                ASBBytes[0] == (byte)0xFF && ASBBytes[1] == (byte)0xFF && ASBBytes[2] == (byte)0xFF && ASBBytes[3] == (byte)0xFF )
            {
                StatusValid = false;
            }
        }

        // Dispose()
        public void Dispose()
        {
            // After Dispose the array is null, so the Is...() calls, ToString and GetJSONText read
            // all bits clear.
            StatusValid = false;
            m_asbByte = null;
        }

        //  GetASBStatus()
        public int GetASBStatus()
        {
            // ToInt32 reads the array in machine order, and the bytes are held big-endian, so on
            // little-endian hardware a reversed copy is read: 0x08000000 passed in comes back as
            // 0x08000000. An invalid status returns -1.
            if ( StatusValid )
            {
                byte[] byteArray = (byte[])ASBBytes.Clone();
                if ( BitConverter.IsLittleEndian )
                {
                    Array.Reverse( byteArray );
                }
                return BitConverter.ToInt32( byteArray, 0 );
            }
            else
            {
                return -1;
            }
        }

        //  GetASBStatusHex()
        public string GetASBStatusHex()
        {
            if ( StatusValid )
            {
                // This gives uppercase hex with the dashes removed, e.g. "08000000", which the
                // string constructor can parse back. An invalid status gives "".
                return BitConverter.ToString( ASBBytes ).Replace( "-", "" );
            }
            else
            {
                return "";
            }
        }

        // SetNoResponse()
        public void SetNoResponse( bool noResponse )
        {
            // Passing false marks the status valid even when no bytes are held, which lets later
            // GetASBStatus, GetASBStatusHex or IsStatusDifferent calls reach a null array.
            if ( noResponse )
            {
                StatusValid = false;
            }
            else
            {
                StatusValid = true;
            }
        }

        // IsNoResponse()
        public bool IsNoResponse()
        {
            return ( StatusValid == false );
        }

        // IsStatusDifferent
        public bool IsStatusDifferent( PrinterStatus newStatus )
        {
            // compare validity, if different then return TRUE, 
            // compare each byte, if different then return TRUE, 
            // if same return FALSE,
            // otherwise return TRUE;
            if ( StatusValid && newStatus.StatusValid )
            {
                // This compares content, not references. Reaching this branch means both arrays
                // were set from input bytes, unless SetNoResponse(false) has forced validity.
                if ( ASBBytes.SequenceEqual( newStatus.ASBBytes ) == false )
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
                return true;
        }

        // IsOnline()
        public bool IsOnline()
        {
            // Bit 0x08 of byte 0 set means offline, so a clear bit reads as online.
            if ( m_asbByte != null && ( ASBBytes[0] & 0x08 ) == 0x08 )  // offline
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        // IsCoverOpen()
        public bool IsCoverOpen()
        {
            if ( m_asbByte != null && ( ASBBytes[0] & 0x20 ) == 0x20 )  // cover open
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // IsPaperNearEnd()
        public bool IsPaperNearEnd()
        {
            // Both bits 0x01 and 0x02 of byte 2 must be set. For example 0x01 alone reads as not
            // near end.
            if ( m_asbByte != null && ( ASBBytes[2] & 0x03 ) == 0x03 )  // paper near end
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // IsPaperOut()
        public bool IsPaperOut()
        {
            // Both bits 0x04 and 0x08 of byte 2 must be set. For example 0x0C is out and 0x04 is
            // not.
            if ( m_asbByte != null && ( ASBBytes[2] & 0x0C ) == 0x0C ) // paper out
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // IsErrAutoCutter()
        public bool IsErrAutoCutter()
        {
            if ( m_asbByte != null && ( ASBBytes[1] & 0x08 ) == 0x08 )
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // IsErrUnrecoverable()
        public bool IsErrUnrecoverable()
        {
            if ( m_asbByte != null && ( ASBBytes[1] & 0x20 ) == 0x20 )
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // IsErrAutoRecoverable()
        public bool IsErrAutoRecoverable()
        {
            if ( m_asbByte != null && ( ASBBytes[1] & 0x40 ) == 0x40 )
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // IsDrawerKickHigh()
        public bool IsDrawerKickHigh()
        {
            if ( m_asbByte != null && ( ASBBytes[0] & 0x04 ) == 0x04 )
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // GetSimpleStatus()
        public string GetSimpleStatus()
        {
            // Paper and the error bits are only looked at on one branch each. Online reports
            // PaperLow or Online, while offline reports Error only when a byte 1 error bit is set.
            // No response wins over everything.
            string simpleStatus = "";
            if ( StatusValid == true )
            {
                if ( IsOnline() == true )
                {
                    if ( IsPaperNearEnd() == true )
                    {
                        simpleStatus = "PaperLow";
                    }
                    else
                    {
                        simpleStatus = "Online";
                    }
                }
                else
                {
                    if ( IsErrAutoCutter() == true || IsErrUnrecoverable() == true || IsErrAutoRecoverable() == true )
                    {
                        simpleStatus = "Error";
                    }
                    else
                    {
                        simpleStatus = "Offline";
                    }
                }
            }
            else
            {
                simpleStatus = "No response";
            }

            return simpleStatus;
        }


        // GetPaperStatus()
        public string GetPaperStatus()
        {
            string paperStatus = "";

            // Paper out takes precedence over near end when both bit pairs are set.
            if ( IsPaperOut() == false )
            {
                if ( IsPaperNearEnd() == true )
                {
                    paperStatus = "PaperLow";
                }
                else
                {
                    paperStatus = "PaperOk";
                }
            }
            else
            {
                paperStatus = "PaperOut";
            }
            return paperStatus;
        }

        // GetDrawerKickPin()
        public string GetDrawerKickPin()
        {
            string pinLevel = "";

            if ( IsDrawerKickHigh() )
            {
                pinLevel = "High";
            }
            else
            {
                pinLevel = "Low";
            }
            return pinLevel;
        }

        // GetJSONText()
        public string GetJSONText()
        {
            // This JSON is built by hand, and only the two string values are quoted.
            // BatteryOffline, PaperFeed, PanelSwitchPressed, MechanicalError, BatteryAmount and
            // ACAdapterConnected are fixed and never derived from the bytes. The bytes are read
            // even when NoResponse is true, and a status with no bytes reads as all bits clear.
            return "{ \"PrinterStatus\": { " +
                "\"NoResponse\": " + ( StatusValid != true ).ToString().ToLower() +
                ", \"DrawerKickPin\": \"" + GetDrawerKickPin() + "\"" +
                ", \"BatteryOffline\": false" +
                ", \"PrinterOffline\": " + ( IsOnline() != true ).ToString().ToLower() +
                ", \"CoverOpen\": " + ( IsCoverOpen() ).ToString().ToLower() +
                ", \"PaperFeed\": false" +
                ", \"PanelSwitchPressed\": false" +
                ", \"MechanicalError\": false" +
                ", \"AutoCutterError\": " + ( IsErrAutoCutter() ).ToString().ToLower() +
                ", \"UnrecoverableError\": " + ( IsErrUnrecoverable() ).ToString().ToLower() +
                ", \"AutoRecoverableError\": " + ( IsErrAutoRecoverable() ).ToString().ToLower() +
                ", \"ReceiptPaperStatus\": \"" + GetPaperStatus() + "\"" +
                ", \"BatteryAmount\": 0" +
                ", \"ACAdapterConnected\": false" +
                " } }";
        }

        // ToString()
        public override string ToString()
        {
            // Values are written as 1/0 through To10String. Like the JSON, a status with no bytes
            // reads as all bits clear.
            return string.Format(
                "StatusValid={0}," +
                "Online={1}," +
                "CoverOpen={2}," +
                "PaperNearEnd={3}," +
                "PaperOut={4}," +
                "DrawerKickHigh={5}," +
                "ErrorCutter={6}," +
                "ErrorRecov={7}," +
                "ErrorUnRecov={8}",
                StatusValid.To10String(),
                IsOnline().To10String(),
                IsCoverOpen().To10String(),
                IsPaperNearEnd().To10String(),
                IsPaperOut().To10String(),
                IsDrawerKickHigh().To10String(),
                IsErrAutoCutter().To10String(),
                IsErrAutoRecoverable().To10String(),
                IsErrUnrecoverable().To10String() );
        }
    }
}
