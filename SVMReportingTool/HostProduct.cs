/*
 * Holds one product-and-vulnerability record for a host and writes it out as one comma-separated
 * row. Init copies the product and vulnerability values from a dynamic item and the host
 * identifiers from a Device. ToString then joins all 23 values in a fixed column order, so Init
 * should run first or every column comes out empty.
 */
namespace SVMReportingTool
{
    internal class HostProduct : Data
    {
        public string product_id { get; set; }
        public string product_name { get; set; }
        public string version { get; set; }
        public string state { get; set; }
        public string vuln_id { get; set; }
        public string vuln_title { get; set; }
        public string vuln_criticality { get; set; }
        public string vuln_threat_score { get; set; }
        public string vuln_create_date { get; set; }
        public string vuln_count { get; set; }
        public string vuln_cvss_score { get; set; }
        public string vuln_cvss3_score { get; set; }
        public string vuln_cvss_score_all { get; set; }
        public string path { get; set; }
        public string vendor_name { get; set; }
        public string direct_download { get; set; }
        public string secure_version { get; set; }
        public string missing_ms_kb { get; set; }
        public string soft_type { get; set; }
        public string vpm_id { get; set; }
        public string partiton_id { get; set; }
        public string nsi_device_id { get; set; }



        public string host_name { get; set; }

        /// <summary>
        /// Each cast is bound at run time against the runtime type of item, so how a missing or
        /// non-string member behaves depends on that type. Only the last three fields come from
        /// Host, so every row built for one Device shares the same host columns.
        /// </summary>
        public void Init(Device Host, dynamic item)
        {
            product_id = (string)item.product_id;
            product_name = (string)item.product_name;
            version= (string)item.version;
            state= (string)item.state;
            vuln_id = (string)item.vuln_id;
            vuln_title = (string)item.vuln_title;
            vuln_criticality = (string)item.vuln_criticality;
            vuln_threat_score = (string)item.vuln_threat_score;
            vuln_create_date = (string)item.vuln_create_date;
            vuln_count = (string)item.vuln_count;
            vuln_cvss_score = (string)item.vuln_cvss_score;
            vuln_cvss3_score = (string)item.vuln_cvss3_score;
            vuln_cvss_score_all = (string)item.vuln_cvss_score_all;
            path = (string)item.path;
            vendor_name = (string)item.vendor_name;
            direct_download = (string)item.direct_download;
            secure_version= (string)item.secure_version;
            missing_ms_kb= (string)item.missing_ms_kb;
            soft_type= (string)item.soft_type;
            vpm_id = (string)item.vpm_id;
            partiton_id = Host.partiton_id;
            nsi_device_id = Host.nsi_device_id;
            host_name = Host.host_name;
        }

        /// <summary>
        /// Null values concatenate as empty text, and ?. keeps a null from throwing, so a null name
        /// gives an empty quoted column (""). For product_name, vuln_title, vendor_name and
        /// host_name, embedded quotes are doubled as in CSV, so Acme "Pro" is written as "Acme
        /// ""Pro""". The column order here has to match whatever header the output uses.
        /// </summary>
        public override string ToString()
        {
            return 
            product_id +
        ",\"" + product_name?.Replace("\"", "\"\"") + "\"," +
        version+ "," +
        state+ "," +
        vuln_id + ",\"" +
        vuln_title?.Replace("\"", "\"\"") + "\"," +
        vuln_criticality + "," +
        vuln_threat_score + "," +
        vuln_create_date + "," +
        vuln_count + "," +
        vuln_cvss_score + "," +
        vuln_cvss3_score + "," +
        vuln_cvss_score_all + ",\"" +
        path + "\",\"" +
        vendor_name?.Replace("\"", "\"\"") + "\",\"" +
        direct_download + "\",\"" +
        secure_version + "\",\"" +
        missing_ms_kb + "\",\"" +
        soft_type + "\"," +
        vpm_id + ",\"" +
        partiton_id + "\"," +
        nsi_device_id + ",\"" +
        host_name?.Replace("\"", "\"\"") + "\"";
        }
    }
}
