/*
 * Carries ECR configuration values as COM-visible string properties. The constructor sets every
 * one to an empty string except sendMirrorMsg, which starts as "N", so no property of a new
 * instance is null.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace ApexSerialEcr
{
    [Guid("33EE8EA1-5736-48A9-8632-E445C538C144")]
    [ComVisible(true)]
    public class EcrConfig
    {
        public EcrConfig()
        {
            // Empty strings rather than null, so callers can read, compare or concatenate these
            // before assigning them.
            this.Tid = "";
            this.Mid = "";
            this.MerchantSecureKey = "";
            this.EcrCurrencyCode = "";
            this.EcrTillerUserName = "";
            this.EcrTillerFullName = "";
            this.EcrStationName = "";
            this.sendMirrorMsg = "N";
        }

        public string Tid { get; set; }
        public string Mid { get; set; }
        public string MerchantSecureKey { get; set; }
        public string EcrCurrencyCode { get; set; }
        public string EcrTillerUserName { get; set; }
        public string EcrTillerFullName { get; set; }
        public string EcrStationName { get; set; }
        public string sendMirrorMsg { get; set; }
    }
}
