/*
 * Builds an information table for a signature unit. When a user certificate exists, it lists the
 * certificate's serial, subject, issuer, validity and key type, plus the remaining PIN retries
 * when the unit implements IPinRetryCount. A null unit yields a single placeholder row, and
 * IsCompatibleWith accepts any non-null unit.
 */
using Quatenix.Log;
using Model.SignatureUnit;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Content.Info
{
    public class SignatureUnitInfo : TableInfo<ISignatureUnit>
    {
        protected override Dictionary<string, string> GetInformations(ISignatureUnit informationObject)
        {
            var informations = new Dictionary<String, String>();

            if (informationObject == null)
            {
                informations.Add("No Signatureunit present", "");
            }
            else
            {
                var signcert = informationObject.UserCertificate;
                if (signcert != null)
                {
                    informations.Add("Certificate Serial#", signcert.SerialNumber);
                    informations.Add("Certificate Subject", signcert.Subject);
                    informations.Add("Certificate Issuer", signcert.Issuer);
                    // The custom format copies U, T and C literally, and z adds the hour offset
                    // without a leading zero, so a time with a one-hour offset ends in "UTC+1".
                    informations.Add("Certificate Validity",
                        String.Format("{0} - {1}",
                        signcert.NotBefore.ToString("dd.MM.yyyy H:mm UTCz"),
                        signcert.NotAfter.ToString("dd.MM.yyyy H:mm UTCz")));
                    // The key type is reported only when a certificate was found.
                    informations.Add("Key type", informationObject.GetSignKey().ToString());
                }
                else
                {
                    informations.Add("Certificate not found.", "");
                }

                if (informationObject is IPinRetryCount)
                {
                    var pinretries = (informationObject as IPinRetryCount);
                    String retrycount;

                    try
                    {
                        var count = pinretries.PinRetryCount;
                        // Positive counts are shown as numbers, zero as BLOCKED and any negative
                        // value as infinite, so -1 gives "infinite".
                        if (count > 0)
                        {
                            retrycount = count.ToString();
                        }
                        else if(count == 0)
                        {
                            retrycount = "BLOCKED";
                        }
                        else
                        {
                            retrycount = "infinite";
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing read is logged as an error but still produces an "unknown"
                        // row, so the rest of the table is still returned.
                        Logger.Instance.Error("Error while reading the PIN's retry count.", e);
                        retrycount = "unknown";
                    }
                    informations.Add("PIN retries remaining", retrycount);
                }
            }
            return informations;
        }

        public override bool IsCompatibleWith(ISignatureUnit informationObject)
        {
            return informationObject != null;
        }

        public override string Title
        {
            get { return "Signatureunit information"; }
        }

        public override int Order
        {
            get { return 3; }
        }
    }
}
