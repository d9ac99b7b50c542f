/*
 * Holds wired network settings using the same pattern as the printer settings: each setter stores
 * its value and marks a matching Available flag true, letting a reader separate assigned fields
 * from defaults. Values are stored as given, with no address format or setting method checked.
 */
namespace BriviBex
{
    public class MivolixJSONWiredLan
    {
        /// <summary>
        /// Plain backing fields. Each is written only by its property setter in this class, which
        /// is what keeps the flags in step with the values.
        /// </summary>
        private string ipAddressSettingMethod;
        private bool usingAPIPA;
        private string ipAddress;
        private string subnetMask;
        private string defaultGateway;
        private bool usingARPPing;
        private string dnsServerSettingMethod;
        private string dnsServerIPAddress1;
        private string dnsServerIPAddress2;
        private string dnsServerIPAddress3;

        public string IPAddressSettingMethod { get => ipAddressSettingMethod; set {
                this.ipAddressSettingMethod = value;
                this.IPAddressSettingMethodAvailable = true;
            } 
        }
        /// <summary>
        /// Example: UsingAPIPA = false stores false, equal to the default, yet UsingAPIPAAvailable
        /// becomes true, so "explicitly off" differs from "never set".
        /// </summary>
        public bool UsingAPIPA { get => usingAPIPA; set {
                this.usingAPIPA = value;
                this.UsingAPIPAAvailable = true;
            } 
        }
        public string IPAddress { get => ipAddress; set {
                this.ipAddress = value;
                this.IPAddressAvailable = true;
            } 
        }
        public string SubnetMask { get => subnetMask; set {
                this.subnetMask = value;
                this.SubnetMaskAvailable = true;
            } 
        }
        public string DefaultGateway { get => defaultGateway; set {
                this.defaultGateway = value;
                this.DefaultGatewayAvailable = true;
            } 
        }
        public bool UsingARPPing { get => usingARPPing; set {
                this.usingARPPing = value;
                this.UsingARPPingAvailable = true;
            } 
        }
        public string DNSServerSettingMethod { get => dnsServerSettingMethod; set {
                this.dnsServerSettingMethod = value;
                this.DNSServerSettingMethodAvailable = true;
            } 
        }
        /// <summary>
        /// The three DNS server address slots are independent. Setting only DNSServerIPAddress3
        /// marks just that flag, leaving slots 1 and 2 null and unflagged.
        /// </summary>
        public string DNSServerIPAddress1 { get => dnsServerIPAddress1; set {
                this.dnsServerIPAddress1 = value;
                this.DNSServerIPAddress1Available = true;
            } 
        }
        public string DNSServerIPAddress2 { get => dnsServerIPAddress2; set {
                this.dnsServerIPAddress2 = value;
                this.DNSServerIPAddress2Available = true;
            } 
        }
        public string DNSServerIPAddress3 { get => dnsServerIPAddress3; set {
                this.dnsServerIPAddress3 = value;
                this.DNSServerIPAddress3Available = true;
            } 
        }

        /// <summary>
        /// Flags can be changed directly, so a flag and its value may disagree; for example,
        /// IPAddress can hold a value while IPAddressAvailable has later been set back to false.
        /// </summary>
        public bool IPAddressSettingMethodAvailable { get; set; }
        public bool UsingAPIPAAvailable { get; set; }
        public bool IPAddressAvailable { get; set; }
        public bool SubnetMaskAvailable { get; set; }
        public bool DefaultGatewayAvailable { get; set; }
        public bool UsingARPPingAvailable { get; set; }
        public bool DNSServerSettingMethodAvailable { get; set; }
        public bool DNSServerIPAddress1Available { get; set; }
        public bool DNSServerIPAddress2Available { get; set; }
        public bool DNSServerIPAddress3Available { get; set; }

    }
}
