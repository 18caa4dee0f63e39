/*
 * Plain data holders for license state: LicenseInfo describes the current license with parsed
 * dates, and LicenseValidationResult carries a validation answer with dates as strings,
 * entitlements and per-channel quotas.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Windows.Services.Store;

namespace GardeVio
{
    public class LicenseInfo
    {
        /// <summary>
        /// Both flags start false, so a new instance means no active or premium license.
        /// </summary>
        public bool IsActive { get; set; } = false;
        public bool IsPremium { get; set; } = false;
        public string SerialKey { get; set; }
        public string LicenseEmail { get; set; }
        public DateTime? ActivationDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string StatusMessage { get; set; }
        public string Source { get; set; }
    }

    public class LicenseValidationResult
    {
        public bool IsValid { get; set; }
        public bool IsPremium { get; set; }
        public string ActivationDateStr { get; set; }
        public string ExpiryDateStr { get; set; }
        public string Message { get; set; }
        public string Source { get; set; }
        public string[] PluginEntitlements { get; set; }
        public int? WhatsAppRemainingQuota { get; set; }
        public int? PushRemainingQuota { get; set; }
        /// <summary>
        /// Starts as an empty dictionary rather than null, unlike the nullable quota counts above,
        /// where null is distinct from zero.
        /// </summary>
        public Dictionary<string, int> ChannelQuotas { get; set; } = new Dictionary<string, int>();
    }
}
