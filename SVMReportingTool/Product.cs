/*
 * Holds one product row and writes it out as one comma-separated line. Init copies each value from
 * a dynamic item and parses the five counts to int. ToString emits the values in a fixed column
 * order, quoting some text columns. Init never sets group_name, so it is assigned elsewhere or
 * left null.
 */
namespace SVMReportingTool
{
    class Product : Data
    {
        public string partiton_id { get; set; }

        public int num_eol { get; set; }

        public int num_insecure { get; set; }

        public int num_patched { get; set; }

        public int num_hosts { get; set; }

        public int num_installations { get; set; }

        public string product_id { get; set; }

        public string product_name { get; set; }

        public string soft_type { get; set; }

        public string secure_version { get; set; }

        public string vendor_name { get; set; }

        public string vuln_criticality { get; set; }

        public string vuln_cvss3_score { get; set; }

        public string vuln_cvss_score { get; set; }

        public string vuln_cvss_score_all { get; set; }

        public string vuln_threat_score { get; set; }

        public string vuln_id { get; set; }

        public string vuln_title { get; set; }

        public string group_name { get; set; }

        public string direct_download { get; set; }

        /// <summary>
        /// Each count is read through its string form, so 12 becomes "12" and then 12. A text such
        /// as "3.5" makes int.Parse throw, which ends the copy partway and leaves the properties
        /// already assigned in place.
        /// </summary>
        public void Init(string Key, dynamic item)
        {
            // The partition id comes from the caller's key, not from the item.
            partiton_id = Key;
            direct_download = item.direct_download.ToString();
            num_eol = int.Parse(item.num_eol.ToString());
            num_hosts = int.Parse(item.num_hosts.ToString());
            num_insecure = int.Parse(item.num_insecure.ToString());
            num_installations = int.Parse(item.num_installations.ToString());
            num_patched = int.Parse(item.num_patched.ToString());
            product_id = item.product_id.ToString();
            product_name = item.product_name.ToString();
            secure_version = item.secure_version.ToString();
            soft_type = item.soft_type.ToString();
            vendor_name = item.vendor_name.ToString();
            vuln_criticality = item.vuln_criticality.ToString();
            vuln_cvss3_score = item.vuln_cvss3_score.ToString();
            vuln_cvss_score = item.vuln_cvss_score.ToString();
            vuln_cvss_score_all = item.vuln_cvss_score_all.ToString();
            vuln_threat_score = item.vuln_threat_score.ToString();
            vuln_id = item.vuln_id.ToString();
            vuln_title = item.vuln_title.ToString();
        }

        public override string ToString()
        {
            // The columns run in this order: partition id, the five counts, product id, name,
            // type, secure version, vendor, the five vulnerability scores, vuln id, title, group
            // and download. Name, vendor, title and group get inner quotes doubled, so Acme "Pro"
            // becomes "Acme ""Pro""". A null group_name prints as "".
            return "\"" + partiton_id + "\"," + num_eol.ToString() + "," + num_insecure.ToString() + "," + num_patched.ToString() + "," +
                num_hosts.ToString() + "," + num_installations.ToString() + "," + product_id + ",\"" + product_name.Replace("\"", "\"\"") + "\",\"" + soft_type + "\",\"" + secure_version + "\",\"" +
                vendor_name.Replace("\"", "\"\"") + "\"," + vuln_criticality + "," + vuln_cvss3_score + "," + vuln_cvss_score +
                "," + vuln_cvss_score_all + "," + vuln_threat_score + "," + vuln_id + ",\"" + vuln_title.Replace("\"", "\"\"") + "\",\"" + group_name?.Replace("\"", "\"\"") + "\",\"" + direct_download + "\"";
        }
    }
}
