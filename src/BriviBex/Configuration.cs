using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using Newtonsoft.Json;
using Mivolix.Logging;
using log4net;


namespace BriviBex
{
    public class Configuration
    {
        public const string DefaultPrinterUserName = "mivolix";
        public const string DefaultPrinterPassword = "mivolix";

        #region Configuration Parameters
        private const string CONFIG_FILENAME = "BriviBex_Configuration.json";
        public string PICAgentID = "PICAgent1";
        public string PICServerURL = "https://localhost";
        public int PortNumberToPICServer = 8143;
        public int PortNumberFromPICServer = 8043;
        public int PortNumberFromPrinter = 8443;
        public bool SendAgentRegistration = true;
        public bool SendPrinterRegistration = true;
        public int SendStatusPeriod = 30;   // seconds
        public string AuthenticationUserName = "mivolix";
        public string AuthenticationPassword = "mivolix";
        public bool AllowUnsecurePrinters = true;
        public bool DiscoverPrintersAtStart = true;
        public int GetStatusFromPrintersPeriod = 30;    // seconds
        public int MaxConcurrentFirmwareUpdates = 5;
        public bool UseExternalDatabase = true;
        [JsonIgnore]
        public string DatabaseConnectString = "Server=localhost;Database=BriviBexDB;User ID=root;Password=<password>;Pooling=false";
        [JsonIgnore]
        public string MyIPAddress = "";
        [JsonIgnore]
        public string API_VERSION = "1.0";
        [JsonIgnore]
        public string BASE_URL_AGENT = "/api/v1/agent";
        [JsonIgnore]
        public string BASE_URL_PRINTER = "/api/v1/printer";

        [JsonIgnore]
        public List<EventSubscriber> HeartbeatEventSubscribers = new List<EventSubscriber>();
        public static NamedMonitor s_HeartbeatEventSubscribersLock = new NamedMonitor();
        [JsonIgnore]
        public List<EventSubscriber> AlertEventSubscribers = new List<EventSubscriber>();
        public static NamedMonitor s_AlertEventSubscribersLock = new NamedMonitor();
        [JsonIgnore]
        public List<EventSubscriber> CompletionEventSubscribers = new List<EventSubscriber>();
        public static NamedMonitor s_CompletionEventSubscribersLock = new NamedMonitor();
        #endregion

        #region Methods
        /// <summary>
        /// Json.NET also falls back to this non-public constructor when deserializing, so the
        /// address lookup runs on every load, and values from the file then overwrite the field
        /// defaults.
        /// </summary>
        private Configuration()  // need this to be private, because Instance will return "new Configuration()" if we couldn't load it from a file
        {
            // Get our ip address
            // Connecting a UDP socket does not send packets
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                // Connecting a UDP socket only picks the local interface the OS would route
                // through toward that address. No traffic reaches it, and the port number has no
                // effect on the choice. With no route it throws, and MyIPAddress stays "".
                try
                {
                    socket.Connect("8.8.8.8", 65530);
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                    // MyIPAddress is JsonIgnore, so the detected address is never saved and is
                    // found again on every run.
                    MyIPAddress = endPoint.Address.ToString();
                }
                catch (SocketException)
                {
                }
            }
        }
        #endregion

        #region Private Data Members
        private static Configuration m_instance = null;
        #endregion

        #region Static Methods
        /// <summary>
        /// Created on first access only. Every later call returns the same object, and the file is
        /// not read again. Null when the file is there but cannot be read; it is then left as it is.
        /// </summary>
        public static Configuration Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = LoadConfiguration();
                    // Writing straight back after loading puts every serialized field into the
                    // file, so settings that were missing from it show up with their default
                    // values.
                    if (m_instance != null)
                    {
                        m_instance.WriteConfiguration();
                    }
                }
                return m_instance;
            }
        }

        // Load the configuration from disk
        public static Configuration LoadConfiguration()
        {
            // Create a new instance of Configuration
            Configuration instance = null;
            // A missing or empty file gives the defaults from the private constructor; any other
            // read or parse failure, such as bad JSON, gives null.
            try
            {
                // Read the JSON configuration file from disk
                string json = File.ReadAllText(CONFIG_FILENAME);
                instance = JsonConvert.DeserializeObject<Configuration>(json) ?? new Configuration();
            }
            catch (FileNotFoundException)
            {
                // If there is no configuration on disk, fallback to default configuration
                LogFile.WriteToLogFile("Couldn't read config file from disk. Setting everything to default.", "Info");
                instance = new Configuration();
            }
            catch (Exception ex)
            {
                LogFile.WriteToLogFile("Couldn't read config file from disk: " + ex.Message, "Error");
            }
            return instance;
        }
        #endregion

        #region Methods
        // Write the configuration to disk       
        public int WriteConfiguration()
        {
            // Returns 0 on success and -1 if serializing or writing failed. The cause only goes to
            // the log.
            int status = 0;
            try
            {
                // Write the JSON config file to disk
                string json = JsonConvert.SerializeObject(m_instance, Formatting.Indented);
                File.WriteAllText(CONFIG_FILENAME, json);
            }
            catch (Exception ex)
            {
                LogFile.WriteToLogFile("Exception: " + ex.Message, "Error");
                status = -1;
            }

            return status;
        }

        // Return a unique event id
        public string GetNextEventID()
        {
            // Create a unique ID
            return System.Guid.NewGuid().ToString();
        }
        #endregion
    }


    /// <summary>
    /// Identity of a party subscribed to one of the event lists on Configuration.
    /// </summary>
    public class EventSubscriber
    {
        public string SubscriptionURL { get; }
        public string SubscriberUUID { get; }
        public string AccessToken { get; set; }

        public EventSubscriber(string subscriptionURL, string accessToken)
        {
            SubscriptionURL = subscriptionURL;
            string uuid = System.Guid.NewGuid().ToString();
            Configuration config = Configuration.Instance;
            SubscriberUUID = config.PICAgentID + "-" + config.MyIPAddress + "-" + uuid;
            AccessToken = accessToken;
        }
    }
}
