/*
 * Lists certificate details, key type and remaining PIN retries of a signature unit as label/value
 * rows. Any non-null unit is compatible, and units implementing IPinRetryCount get an extra
 * retries row.
 */
using Quatenix.Log;
using Content.Model.SignatureUnit;
using System;
using System.Collections.Generic;

namespace Content.Info {
    /// <summary>
    /// Information about a signature unit.
    /// </summary>
    [CLSCompliant(false)]
    public class SignatureUnitInfo : TableInfo<ISignatureUnit> {

        protected override Dictionary<string, string> GetInformations(ISignatureUnit informationObject) {
            Dictionary<string, string> retVal = new Dictionary<string, string>();
            // A null unit yields only a single row saying no unit is present.
            if (informationObject != null) {
                var cert = informationObject.UserCertificate;
                if (cert != null) {
                    retVal.Add("Certificate Serial#", cert.SerialNumber);
                    retVal.Add("Certificate Subject", cert.Subject);
                    retVal.Add("Certificate Issuer", cert.Issuer);
                    // In this format, z appends the hour offset, for example +1, after the literal
                    // letters UTC.
                    retVal.Add("Certificate Validity", string.Format("{0} - {1}", cert.NotBefore.ToString("dd.MM.yyyy H:mm UTCz"), cert.NotAfter.ToString("dd.MM.yyyy H:mm UTCz")));
                    // The key type row is only added when a certificate was found.
                    retVal.Add("Key type", informationObject.GetSignKey().ToString());
                } else {
                    retVal.Add("Certificate not found.", "");
                }

                if (informationObject is IPinRetryCount) {
                    string retryCount;
                    try {
                        var retries = ((IPinRetryCount)informationObject).PinRetryCount;
                        // Positive counts are shown as numbers, zero as BLOCKED and any negative
                        // value as infinite, so 3 shows "3" and -1 shows "infinite".
                        if (retries > 0) retryCount = retries.ToString();
                        else if (retries == 0) retryCount = "BLOCKED";
                        else retryCount = "infinite";

                    } catch (Exception ex) {
                        // A failing read is logged as an error, and the row still appears with the
                        // value unknown.
                        Logger.Instance.Error("Error while reading the PIN's retry count.", ex);
                        retryCount = "unknown";
                    }
                    retVal.Add("PIN retries remaining", retryCount);
                }
            } else {
                retVal.Add("No Signatureunit present", "");
            }
            return retVal;

        }

        public override bool IsCompatibleWith(ISignatureUnit informationObject) {
            return (informationObject != null);
        }

        public override string Title {
            get {
                return "Signatureunit information";
            }
        }

        public override int Order {
            get {
                return 3;
            }
        }
    }
}
