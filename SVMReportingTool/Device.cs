using System;
using System.Linq;

using System.Net.Http.Headers;
using System.Net.Http;
using Newtonsoft.Json;
using System.Dynamic;
using System.Windows.Forms;

namespace SVMReportingTool
{
    /// <summary>
    /// Partition-wide data about a particular device.
    /// </summary>
    class Device : Data
    {
        /// <summary>
        /// id of the partition device exists in. (str)
        /// </summary>
        public string partiton_id
        {
            get;
            set;
        }

        /// <summary>
        /// id of the device (str)
        /// </summary>
        public string nsi_device_id
        {
            get;
            set;
        }

        /// <summary>
        /// name of the device, and full directory to the device.
        /// </summary>
        public string host_name
        {
            get;
            set;
        }

        /// <summary>
        /// average 1-10 security score, 10 expert.
        /// </summary>
        public string score
        {
            get;
            set;
        }

        /// <summary>
        /// number of software titles considered insecure. A title is insecure if
        /// at least one of its versions is vulnerable and is taken into account 
        /// while computing 'Devices with vulnerable software' widget data.
        /// </summary>
        public string num_insecure
        {
            get;
            set;
        }

        /// <summary>
        /// number of applications at or near their end of life (EOL). 
        /// </summary>
        public string num_eol
        {
            get;
            set;
        }

        /// <summary>
        /// number of programs needing patching.
        /// </summary>
        public string num_patched
        {
            get;
            set;
        }

        /// <summary>
        /// total number of applications detected on the device.
        /// </summary>
        public string num_installations
        {
            get;
            set;
        }

        /// <summary>
        /// Group that the device resides under.
        /// WARNING: Not a specific marker, such as "1a38ce7f-06f9-4153-85dd-f37de0b35b0e," but a displayed name that is in the description.
        /// </summary>
        public string group_name
        {
            get;
            set;
        }

        /// <summary>
        /// id of the device in SIC.
        /// </summary>
        public string software_inspector_id
        {
            get;
            set;
        }

        /// <summary>
        /// Date, locale-specific.
        /// </summary>
        public string updated
        {
            get;
            set;
        }

        /// <summary>
        /// Version of SIC.
        /// </summary>
        public string software_inspector_version
        {
            get;
            set;
        }

        /// <summary>
        /// Fills the device from JSON data.
        /// </summary>
        /// <param name="Key">Partition ID that device is under.</param>
        /// <param name="item">dynamic JSON object that contains all the device data.</param>
        public void Init(string Key, dynamic item)
        {
            // Each member is read with ToString on the dynamic item, so a member that is missing
            // or JSON null makes this throw. Once it returns, every field read from item is
            // non-null.
            this.partiton_id = Key;
            this.nsi_device_id = item.nsi_device_id.ToString();
            this.host_name = item.host_name.ToString();
            this.score = item.score.ToString();
            this.num_insecure = item.num_insecure.ToString();
            this.num_eol = item.num_eol.ToString();
            this.num_patched = item.num_patched.ToString();
            this.num_installations = item.num_installations.ToString();
            this.group_name = item.group_name.ToString();
            this.software_inspector_id = item.software_inspector_id.ToString();
            this.updated = item.updated.ToString();
            this.software_inspector_version = item.software_inspector_version.ToString();
        }

        /// <summary>
        /// ToString that is optimized for .csv files.
        /// </summary>
        /// <returns>Partition ID, and all class members seperated by a comma</returns>
        public override string ToString()
        {
            // Column order here is the CSV column order. host_name and group_name have embedded
            // quotes doubled, so a"b is written as "a""b". partiton_id and updated are quoted
            // without escaping, and the numeric and id fields are written bare. Replace throws on
            // a null host_name or group_name, and Init never leaves either of them null.
            return "\"" + this.partiton_id + "\"," +
                this.nsi_device_id + ",\"" +
                this.host_name.Replace("\"", "\"\"") + "\"," +
                this.score + "," +
                this.num_insecure + "," +
                this.num_eol + "," +
                this.num_patched + "," +
                this.num_installations + ",\"" +
                this.group_name.Replace("\"", "\"\"") + "\"," +
                this.software_inspector_id + ",\"" +
                this.updated + "\"," +
                this.software_inspector_version;
        }
    }
}
