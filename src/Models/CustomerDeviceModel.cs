/*
 * Describes one customer device; with no JsonProperty attributes, Newtonsoft binds each JSON key
 * to the property of the same name, ignoring case.
 */
namespace Quavefen.Models
{
    public class CustomerDeviceModel
    {
        public string SerialNumber { get; set; }
        
        public string CustomerID { get; set; }

        public string Uuid { get; set; }

        public string FirmwareVersion { get; set; }

        public string HardwareVersion { get; set; }

        public string StatusDate { get; set; }

        public string SKU { get; set; }
    }
}
