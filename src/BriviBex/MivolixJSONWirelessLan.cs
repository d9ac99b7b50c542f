/*
 * Holds wireless network settings: network mode and SSID, security options (authentication,
 * encryption, four WEP key slots, pre-shared key, EAP fields), dongle version strings, and the
 * same ten IP and DNS members found in MivolixJSONWiredLan. Every property setter stores the value
 * and marks a matching Available flag true, and getters leave flags alone. A fresh instance has
 * all flags false with values at 0, false or null, so the flags are the only record of which
 * members were assigned. Nothing validates values or ties related members together.
 */
namespace BriviBex
{
    public class MivolixJSONWirelessLan
    {
        /// <summary>
        /// One backing field per public property. Each is written only through its setter here,
        /// which keeps value and flag in step.
        /// </summary>
        private string networkMode;
        private string ssid;
        private int adhocChannel;
        private string communicationStandard;
        private string authenticationMethod;
        private string encryptionMethod;
        private int defaultWEPKey;
        private string wepKey1;
        private string wepKey2;
        private string wepKey3;
        private string wepKey4;
        private string presharedKey;
        private string eapMethod;
        private string eapIdentity;
        private string peapPassword;
        private string eapCaCert;
        private string eapClCert;
        private string eapAnonymousIdentity;
        private string dongleHardwareVersion;
        private string dongleSoftwareVersion;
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

        /// <summary>
        /// Example: NetworkMode = null sets NetworkModeAvailable true while NetworkMode stays null,
        /// so an assigned null differs from an untouched member.
        /// </summary>
        public string NetworkMode { get => networkMode;
            set {
                this.networkMode = value;
                this.NetworkModeAvailable = true;
            } 
        }
        public string SSID { get => ssid; set {
                this.ssid = value;
                this.SSIDAvailable = true;
            } 
        }
        /// <summary>
        /// Any int is accepted, including zero and negatives. AdhocChannel = 0 looks like the
        /// default but still sets AdhocChannelAvailable.
        /// </summary>
        public int AdhocChannel { get => adhocChannel; set {
                this.adhocChannel = value;
                this.AdhocChannelAvailable = true;
            } 
        }
        public string CommunicationStandard { get => communicationStandard; set {
                this.communicationStandard = value;
                this.CommunicationStandardAvailable = true;
            } 
        }
        /// <summary>
        /// Authentication and encryption methods are free strings; nothing checks that they match
        /// the keys or EAP members that are filled.
        /// </summary>
        public string AuthenticationMethod { get => authenticationMethod; set {
                this.authenticationMethod = value;
                this.AuthenticationMethodAvailable = true;
            }
        }
        public string EncryptionMethod { get => encryptionMethod; set {
                this.encryptionMethod = value;
                this.EncryptionMethodAvailable = true;
            } 
        }
        /// <summary>
        /// Stored with no range check and not linked in code to WEPKey1 through WEPKey4; a value
        /// such as 7 is kept as is.
        /// </summary>
        public int DefaultWEPKey { get => defaultWEPKey; set {
                this.defaultWEPKey = value;
                this.DefaultWEPKeyAvailable = true;
            } 
        }
        /// <summary>
        /// The four WEP key slots are independent, each with its own flag, so setting WEPKey2 alone
        /// flags only that slot.
        /// </summary>
        public string WEPKey1 { get => wepKey1; set {
                this.wepKey1 = value;
                this.WEPKey1Available = true;
            } 
        }
        public string WEPKey2 { get => wepKey2; set {
                this.wepKey2 = value;
                this.WEPKey2Available = true;
            } 
        }
        public string WEPKey3 { get => wepKey3; set {
                this.wepKey3 = value;
                this.WEPKey3Available = true;
            } 
        }
        public string WEPKey4 { get => wepKey4; set {
                this.wepKey4 = value;
                this.WEPKey4Available = true;
            } 
        }
        /// <summary>
        /// The pre-shared key, the WEP keys and PeapPassword are kept as plain strings in memory,
        /// readable through their getters.
        /// </summary>
        public string PresharedKey { get => presharedKey; set {
                this.presharedKey = value;
                this.PresharedKeyAvailable = true;
            } 
        }
        public string EapMethod { get => eapMethod; set {
                this.eapMethod = value;
                this.EapMethodAvailable = true;
            }
        }
        public string EapIdentity { get => eapIdentity; set {
                this.eapIdentity = value;
                this.EapIdentityAvailable = true;
            } 
        }
        public string PeapPassword { get => peapPassword; set {
                this.peapPassword = value;
                this.PeapPasswordAvailable = true;
            } 
        }
        /// <summary>
        /// Certificate members are plain strings; nothing here loads, parses or checks their
        /// content.
        /// </summary>
        public string EapCaCert { get => eapCaCert; set {
                this.eapCaCert = value;
                this.EapCaCertAvailable = true;
            } 
        }
        public string EapClCert { get => eapClCert; set {
                this.eapClCert = value;
                this.EapClCertAvailable = true;
            } 
        }
        public string EapAnonymousIdentity { get => eapAnonymousIdentity; set {
                this.eapAnonymousIdentity = value;
                this.EapAnonymousIdentityAvailable = true;
            }
        }
        /// <summary>
        /// Dongle version strings follow the same setter pattern. They are flagged only when
        /// assigned, and the class does not read them from any device.
        /// </summary>
        public string DongleHardwareVersion { get => dongleHardwareVersion; set {
                this.dongleHardwareVersion = value;
                this.DongleHardwareVersionAvailable = true;
            } 
        }
        public string DongleSoftwareVersion { get => dongleSoftwareVersion; set {
                this.dongleSoftwareVersion = value;
                this.DongleSoftwareVersionAvailable = true;
            } 
        }
        /// <summary>
        /// These ten IP and DNS members repeat those of MivolixJSONWiredLan by name and behaviour,
        /// but the two classes share no base type, so changing one does not change the other.
        /// </summary>
        public string IPAddressSettingMethod { get => ipAddressSettingMethod; set {
                this.ipAddressSettingMethod = value;
                this.IPAddressSettingMethodAvailable = true;
            }
        }
        /// <summary>
        /// UsingAPIPA = false still sets UsingAPIPAAvailable, separating an explicit false from the
        /// default.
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
        /// DNS slots 1 to 3 are independent; filling only slot 2 leaves slots 1 and 3 null with
        /// their flags false.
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
        /// Flags can be set publicly apart from their values. Clearing one keeps the stored value,
        /// and setting one true without using the property leaves the value at its default.
        /// </summary>
        public bool NetworkModeAvailable { get; set; }
        public bool SSIDAvailable { get; set; }
        public bool AdhocChannelAvailable { get; set; }
        public bool CommunicationStandardAvailable { get; set; }
        public bool AuthenticationMethodAvailable { get; set; }
        public bool EncryptionMethodAvailable { get; set; }
        public bool DefaultWEPKeyAvailable { get; set; }
        public bool WEPKey1Available { get; set; }
        public bool WEPKey2Available { get; set; }
        public bool WEPKey3Available { get; set; }
        public bool WEPKey4Available { get; set; }
        public bool PresharedKeyAvailable { get; set; }
        public bool EapMethodAvailable { get; set; }
        public bool EapIdentityAvailable { get; set; }
        public bool PeapPasswordAvailable { get; set; }
        public bool EapCaCertAvailable { get; set; }
        public bool EapClCertAvailable { get; set; }
        public bool EapAnonymousIdentityAvailable { get; set; }
        public bool DongleHardwareVersionAvailable { get; set; }
        public bool DongleSoftwareVersionAvailable { get; set; }
        public bool IPAddressSettingMethodAvailable { get; set; }
        public bool UsingAPIPAAvailable { get; set; }
        public bool IPAddressAvailable { get; set; }
        public bool SubnetMaskAvailable { get; set; }
        public bool DefaultGatewayAvailable { get; set; }
        public bool UsingARPPingAvailable { get; set; }
        public bool DNSServerSettingMethodAvailable { get; set; }
        public bool DNSServerIPAddress1Available { get; set; }
        public bool DNSServerIPAddress2Available { get; set; }
        /// <summary>
        /// Thirty flags in all, one per property above and in the same order as the properties.
        /// </summary>
        public bool DNSServerIPAddress3Available { get; set; }
    }
}
