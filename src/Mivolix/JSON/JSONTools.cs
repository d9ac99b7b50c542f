/*
 * Builds small JSON texts: each public method wraps its arguments in an object with a single
 * property named Error, Success, Completion or Alert, and ToText serializes it indented. The
 * completion and alert events share one field list through CreateEventMessage and differ only in
 * that outer name.
 */
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mivolix.JSON
{
    /// <summary>
    /// Builds the JSON messages the agent sends: errors, successes, completion and alert events.
    /// Their line breaks are "\r\n" on every platform.
    /// </summary>
    public static class JSONTools
    {
        public static string CreateErrorMessage(string errorType, string description)
        {
            // For ("Timeout", "No reply") this gives an object whose only property Error holds
            // ErrorType "Timeout" and Description "No reply"; a null argument is written as the
            // JSON literal null, not left out.
            JObject json = new JObject(new JProperty("Error", new JObject(
                new JProperty("ErrorType", errorType),
                new JProperty("Description", description))));
            return ToText(json);
        }

        public static string CreateSuccessMessage(bool completed, string description)
        {
            // Completed is written as a JSON boolean, true or false, not as a string.
            JObject json = new JObject(new JProperty("Success", new JObject(
                new JProperty("Completed", completed),
                new JProperty("Description", description))));
            return ToText(json);
        }

        public static string CreateCompletionMessageSOTI(string eventUUID, string subscriberUUID, string agentID, string serialNumber,
            string printerModel, string eventType, string severity, string description)
        {
            return CreateEventMessage("Completion", eventUUID, subscriberUUID, agentID, serialNumber, printerModel, eventType, severity, description);
        }

        public static string CreateAlertMessageSOTI(string eventUUID, string subscriberUUID, string agentID, string serialNumber,
            string printerModel, string eventType, string severity, string description)
        {
            return CreateEventMessage("Alert", eventUUID, subscriberUUID, agentID, serialNumber, printerModel, eventType, severity, description);
        }

        private static string CreateEventMessage(string name, string eventUUID, string subscriberUUID, string agentID, string serialNumber,
            string printerModel, string eventType, string severity, string description)
        {
            // The property order is fixed by this list, so every event text shows the fields in
            // this order; the agentID argument is written under the name PICAgentID.
            JObject json = new JObject(new JProperty(name, new JObject(
                new JProperty("EventUUID", eventUUID),
                new JProperty("SubscriberUUID", subscriberUUID),
                new JProperty("PICAgentID", agentID),
                new JProperty("SerialNumber", serialNumber),
                new JProperty("PrinterModel", printerModel),
                new JProperty("EventType", eventType),
                new JProperty("Severity", severity),
                new JProperty("Description", description))));
            return ToText(json);
        }

        private static string ToText(JObject json)
        {
            // Formatting.Indented puts each property on its own line with two-space indentation,
            // and those line breaks come from this writer's NewLine.
            StringWriter writer = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\r\n" };
            json.WriteTo(new JsonTextWriter(writer) { Formatting = Formatting.Indented });
            return writer.ToString();
        }
    }
}
