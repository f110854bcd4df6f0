/*
 * Declares the data contract for a license record, mapping each field to a lowercase,
 * underscore-separated member name.
 */
using System.Runtime.Serialization;

namespace RegisterAddIn
{
    [DataContract()]
    class License
    {
        /// <summary>
        /// Only "license" is marked required, so deserializing input that lacks it fails. Every
        /// other member may be absent. All values are kept as strings, including counts and the
        /// expiry.
        /// </summary>
        [DataMember(Name = "license", IsRequired = true)]
        internal string license = string.Empty;
        [DataMember(Name = "item_name", IsRequired = false)]
        internal string item_name = string.Empty;
        [DataMember(Name = "expires", IsRequired = false)]
        internal string expires = string.Empty;
        [DataMember(Name = "payment_id", IsRequired = false)]
        internal string payment_id = string.Empty;
        [DataMember(Name = "customer_name", IsRequired = false)]
        internal string customer_name = string.Empty;
        [DataMember(Name = "customer_email", IsRequired = false)]
        internal string customer_email = string.Empty;
        [DataMember(Name = "success", IsRequired = false)]
        internal string success = string.Empty;
        [DataMember(Name = "error", IsRequired = false)]
        internal string error = string.Empty;
        [DataMember(Name = "license_limit", IsRequired = false)]
        internal string license_limit = string.Empty;
        [DataMember(Name = "site_count", IsRequired = false)]
        internal string site_count = string.Empty;
        [DataMember(Name = "activations_left", IsRequired = false)]
        internal string activations_left = string.Empty;
    }
}
