/*
 * Produces a detached CMS SignedData signature for PDFBox, using a signature unit that signs
 * hashes for a user certificate. The constructor builds the certificate chain once and reads the
 * digest and key algorithm OIDs from the unit's sign key. Each sign call hashes its input, then
 * signDigest builds the signed attributes: content type, signing time, message digest, and
 * revocation data fetched over the network for the chain. The unit signs the DER encoding of these
 * attributes, and an optional time stamp over the resulting signature is added as an unsigned
 * attribute. The shared chain list is read by both BuildRevocationInfo and BuildCertSet.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Tsp;

using Quatenix.Certificate;
using Quatenix.Certificate.Revocation;
using Quatenix.Certificate.Store;
using Quatenix.Net;

using org.apache.pdfbox.pdmodel.interactive.digitalsignature;

namespace ElneRia.PdfSignature
{
    using Model.SignatureUnit;

    /// <summary>
    /// The primary purpose of this class is to implement the Pdfbox SignatureInterface.
    /// Pdfbox will call sign() to create a byte array for a given InputStream. First, the InputStream is hashed, then
    /// signDigest() is called to create a CMS Signed Data object. The certificate chain is built on construction;
    /// its certificates, CRLs and OCSP responses are included in the CMS structure.
    /// If a time stamping authority is specified and a TSP response can be retrieved, an unsigned time stamp will be added.
    /// </summary>
    public class CardCmsSigner : SignatureInterface
    {
        /// <summary>
        /// Attribute type under which the signed attributes carry the revocation data built by
        /// BuildRevocationInfo.
        /// </summary>
        private static readonly string OID_ADOBE_CR = "1.2.840.113583.1.1.8";
        private static readonly string OID_CONTENT_TYPE = CmsObjectIdentifiers.Data.Id;
        /// <summary>
        /// Set once in the constructor from the sign key, so every signature from this instance
        /// hashes and labels with the same algorithms.
        /// </summary>
        private readonly string OID_DIGEST_ALG;
        private readonly string OID_ENCODING_ALG;

        private ISignatureUnit signatureUnit = null;
        /// <summary>
        /// BuildRevocationInfo treats entry i+1 as the issuer of entry i; holds only the user
        /// certificate when no chain could be built.
        /// </summary>
        private List<X509Certificate2> certificateChain = null;


        /// <summary>
        /// Builds the certificate chain of the signature unit's user certificate.
        /// </summary>
        /// <param name="signatureUnit"></param>
        public CardCmsSigner(ISignatureUnit signatureUnit)
        {
            this.signatureUnit = signatureUnit;
            // BuildChain reads the signatureUnit field, so that field must be assigned first.
            this.certificateChain = BuildChain();

            this.OID_DIGEST_ALG = signatureUnit.GetSignKey().HashOid.Value;
            this.OID_ENCODING_ALG = signatureUnit.GetSignKey().KeyOid.Value;
        }

        /// <summary>
        /// This method is (indirectly) called from Pdfbox when creating the signature.
        /// </summary>
        /// <param name="inputStream"></param>
        /// <returns>the byte array containing the CMS signature</returns>
        public byte[] sign(java.io.InputStream inputStream)
        {
            // The algorithm is created from the friendly name of the digest OID, so a SHA-256 OID
            // yields a SHA256 instance.
            HashAlgorithm hashAlgorithm = HashAlgorithm.Create(new Oid(OID_DIGEST_ALG).FriendlyName);

            var buffer = new byte[4096];
            var r = 0;
            var total = 0;
            // Java's read returns -1 at end of stream, which ends the loop; each chunk of up to
            // 4096 bytes goes into the running hash.
            while ((r = inputStream.read(buffer, 0, buffer.Length)) > 0)
            {
                total += r;
                hashAlgorithm.TransformBlock(buffer, 0, r, null, 0);
            }
            // An empty final block completes the hash so that Hash holds the digest of every byte
            // read.
            hashAlgorithm.TransformFinalBlock(buffer, 0, 0);
            byte[] digest = hashAlgorithm.Hash;

            return signDigest(digest);
        }

        /// <summary>
        /// Same path for a .NET stream, which is hashed to its end in one call.
        /// </summary>
        public byte[] sign(Stream inStream)
        {
            HashAlgorithm hashAlgorithm = HashAlgorithm.Create(new Oid(OID_DIGEST_ALG).FriendlyName);
            byte[] digest = hashAlgorithm.ComputeHash(inStream);

            return signDigest(digest);
        }

        private byte[] signDigest(byte[] messageDigest)
        {
            X509Certificate2 cert = signatureUnit.UserCertificate;
            Org.BouncyCastle.X509.X509Certificate bouncyCert = CertificateConverter.CertToBouncyCert(cert);
            // Throws if the current time is outside the certificate's validity period, so no
            // signature is produced for an expired or not yet valid certificate.
            bouncyCert.CheckValidity();

            // The signer is identified by the issuer name and serial number taken from the
            // certificate's TBS part.
            SignerIdentifier signerIdentifier = new SignerIdentifier(GetIssuerAndSerialNumber(cert));
            AlgorithmIdentifier digestAlgorithm = new AlgorithmIdentifier(OID_DIGEST_ALG);

            Asn1Set signedAttribute = BuildSignedAttributes(messageDigest);

            // CMS signs the DER encoding of the signed attributes as a SET, not the document
            // digest itself; the same set object goes into the SignerInfo, so the bytes signed
            // here match what a verifier re-encodes.
            byte[] signatureAttrBytes = signedAttribute.GetEncoded(Asn1Encodable.Der);
            var signingHash = HashAlgorithm.Create(new Oid(OID_DIGEST_ALG).FriendlyName);
            signingHash.ComputeHash(signatureAttrBytes);
            // signingHash now holds the digest of those attribute bytes, and the unit signs it
            // with its sign key's padding.
            var signature = signatureUnit.SignHash(signingHash, signatureUnit.GetSignKey().CipherModePadding).ToArray();

            if (signature == null)
                throw new CryptographicException("Failed to sign Data");

            AlgorithmIdentifier encodingAlgorithm = new AlgorithmIdentifier(OID_ENCODING_ALG);
            DerOctetString encryptedDigest = new DerOctetString(signature);

            // Needs the finished signature because the time stamp covers these bytes; null when no
            // time stamp is obtained, leaving the SignerInfo without unsigned attributes.
            Asn1Set unsignedAttribute = BuildUnsignedAttributes(signature);

            AlgorithmIdentifier[] digestAlgs = new AlgorithmIdentifier[] { digestAlgorithm };
            DerSet digestAlgorithms = new DerSet(new Asn1EncodableVector(digestAlgs));

            // With null content the signature is detached: the PDF bytes stay outside and are
            // bound only through the message digest attribute.
            ContentInfo ci = new ContentInfo(new DerObjectIdentifier(OID_CONTENT_TYPE), (Asn1Encodable) null);

            Asn1Set certSet = BuildCertSet();
            // No CRLs are placed at SignedData level; revocation data travels inside the signed
            // attributes instead.
            Asn1Set crls = null;

            SignerInfo signerInfo = new SignerInfo(signerIdentifier, digestAlgorithm, signedAttribute,
                encodingAlgorithm, encryptedDigest, unsignedAttribute);

            Asn1EncodableVector signerInfoVector = new Asn1EncodableVector(new Asn1Encodable[] { signerInfo });
            Asn1Set signerInfos = new DerSet(signerInfoVector);

            SignedData signedData = new SignedData(digestAlgorithms, ci, certSet, crls, signerInfos);

            ContentInfo contentInfo = new ContentInfo(CmsObjectIdentifiers.SignedData, signedData);
            CmsSignedData cmsSignedData = new CmsSignedData(contentInfo);

            return cmsSignedData.GetEncoded();
        }

        /// <summary>
        /// Re-parses the TBS structure to take issuer and serial; BuildOcspInfo reuses it to get
        /// the serial number.
        /// </summary>
        private IssuerAndSerialNumber GetIssuerAndSerialNumber(X509Certificate2 cert)
        {
            var bouncyCert = CertificateConverter.CertToBouncyCert(cert);
            TbsCertificateStructure obj = TbsCertificateStructure.GetInstance(Asn1Object.FromByteArray(bouncyCert.GetTbsCertificate()));
            return new IssuerAndSerialNumber(obj.Issuer, obj.SerialNumber.Value);
        }

        private Asn1Set BuildSignedAttributes(byte[] messageDigest)
        {
            // Keyed by attribute type, so each type appears at most once.
            IDictionary attributes = new Hashtable();
            
            DerSet derSet = new DerSet(new DerObjectIdentifier(OID_CONTENT_TYPE));
            Org.BouncyCastle.Asn1.Cms.Attribute attribute = new Org.BouncyCastle.Asn1.Cms.Attribute(
                CmsAttributes.ContentType,
                derSet
            );
            attributes[attribute.AttrType] = attribute;

            derSet = new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(DateTime.UtcNow));
            attribute = new Org.BouncyCastle.Asn1.Cms.Attribute(
                CmsAttributes.SigningTime,
                derSet
            );
            attributes[attribute.AttrType] = attribute;

            // messageDigest is the hash computed in sign, which a verifier recomputes over the
            // signed PDF byte ranges.
            derSet = new DerSet(new DerOctetString(messageDigest));
            attribute = new Org.BouncyCastle.Asn1.Cms.Attribute(
                CmsAttributes.MessageDigest,
                derSet
            );
            attributes[attribute.AttrType] = attribute;

            // Revocation Info
            Asn1Set revocationInfo = BuildRevocationInfo();
            // As a signed attribute the revocation data is covered by the signature; building it
            // contacts OCSP and CRL servers on every signing.
            attribute = new Org.BouncyCastle.Asn1.Cms.Attribute(
                new DerObjectIdentifier(OID_ADOBE_CR), revocationInfo);
            attributes[attribute.AttrType] = attribute;

            // Convert to correct Attribute type:
            Asn1Set asn1Attributes = new DerSet(new Org.BouncyCastle.Asn1.Cms.AttributeTable(attributes).ToAsn1EncodableVector());

            // DerSet has sorted the attributes into DER order, so the Hashtable's iteration order
            // does not change the signed bytes.
            return asn1Attributes;
        }

        // TSA and revocation checking can be implemented as unsigned attributes
        private Asn1Set BuildUnsignedAttributes(byte[] signatureBytes)
        {
            // Every failure in this block, configuration errors included, is logged and yields
            // null, so signing goes on without a time stamp instead of failing.
            try
            {
                Configuration.ElneRiaConfiguration config = new Configuration.ElneRiaConfiguration();
                string tsaUrl = config.Settings.TimeStamp.TimestampUrl;
                string tsaUser = config.Settings.TimeStamp.TimestampUser;
                string tsaPass = config.Settings.TimeStamp.TimestampPassword;
                // URL, user and password must all be non-empty; if any one is empty no time stamp
                // is requested.
                if (tsaUser == "" || tsaPass == "" || tsaUrl == "")
                {
                    Quatenix.Log.Logger.Instance.WarnFormat("Timestamp settings are not configured in {0}. I will not fetch a timestamp.", config.FileName);
                    return null;
                }
                byte[] tsaToken = TsaHandler.GetTimestampToken(
                        signatureBytes,
                        tsaUrl,
                        tsaUser,
                        tsaPass
                );
                    
                
                IDictionary attributes = new Hashtable();
                DerObjectIdentifier oid = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASignatureTimeStampToken;
                Org.BouncyCastle.Asn1.Cms.Attribute attr = new Org.BouncyCastle.Asn1.Cms.Attribute(
                    oid, new DerSet(Asn1Object.FromByteArray(tsaToken)));
                attributes[attr.AttrType] = attr;

                // Convert to correct Attribute type:
                Asn1Set asn1Attributes = new DerSet(new Org.BouncyCastle.Asn1.Cms.AttributeTable(attributes).ToAsn1EncodableVector());

                return asn1Attributes;
            }
            catch (TsaException timestampException)
            {
                // TsaException covers transport errors and a failure status; other errors, such as
                // a response that fails validation, reach the general handler below.
                Quatenix.Log.Logger.Instance.Error("Failed to fetch a Timestamp.", timestampException);
                return null;
            }
            catch (Exception e)
            {
                Quatenix.Log.Logger.Instance.Error("Failed to apply Timestamp.", e);
                return null;
            }
        }

        private Asn1Set BuildRevocationInfo()
        {
            List<Asn1Encodable> ocspList = new List<Asn1Encodable>();
            List<Asn1Encodable> crlList = new List<Asn1Encodable>();
            // For a chain [user, intermediate, root] this makes two passes, user with intermediate
            // and intermediate with root; the last entry gets no data, and a one-element chain
            // gives no passes.
            for (int i = 0; i < certificateChain.Count - 1; i++)
            {
                var certificate = certificateChain[i];
                var issuer = certificateChain[i + 1];

                IEnumerator ocspUrls = CertificateTool.GetOcspUrls(certificate).GetEnumerator();
                // Only the first OCSP URL and the first CRL URL listed in the certificate are
                // tried.
                string ocspUrl = ocspUrls.MoveNext() ? (string)ocspUrls.Current : null;
                IEnumerator crlUrls = CertificateTool.GetCrlUrls(certificate).GetEnumerator();
                string crlUrl = crlUrls.MoveNext() ? (string)crlUrls.Current : null;

                bool found = false;
                if (ocspUrl != null)
                {
                    try
                    {
                        BuildOcspInfo(certificate, issuer, ocspUrl, ocspList);
                        found = true;
                    }
                    catch
                    {
                        // do nothing. Try next entry, if any available.
                    }
                }
                // The CRL is fetched only when there is no OCSP URL or the OCSP lookup threw; if
                // both fail the certificate gets no revocation data.
                if (crlUrl != null && !found)
                {
                    try
                    {
                        BuildCrl(crlUrl, crlList);
                        found = true;
                    }
                    catch
                    {
                        // do nothing. Try next entry, if any available.
                    }
                }
            }
            List<Asn1Encodable> revInfoList = new List<Asn1Encodable>();
            // CRLs go under explicit tag 0 and OCSP responses under tag 1; an empty list is
            // omitted, so with no data at all the result is an empty sequence.
            if (crlList.Count > 0)
                revInfoList.Add(new DerTaggedObject(true, 0, new DerSequence(crlList.ToArray())));
            if (ocspList.Count > 0)
                revInfoList.Add(new DerTaggedObject(true, 1, new DerSequence(ocspList.ToArray())));
            DerSequence revInfoSeq = new DerSequence(revInfoList.ToArray());

            // Convert to set
            return new DerSet(revInfoSeq);
        }

        private List<X509Certificate2> BuildChain()
        {
            X509Certificate2 cert = signatureUnit.UserCertificate;
            IList<X509Certificate2> chainCerts = signatureUnit.GetCertificateChain();

            SimpleCertificateStore store = new SimpleCertificateStore(null, null);
            foreach (var chainCert in chainCerts)
            {
                // A certificate whose subject string equals its issuer string is added as trusted;
                // every other one is added as an intermediate.
                if (chainCert.Subject.Equals(chainCert.Issuer))
                    store.AddTrustedCertificate(chainCert);
                else
                    store.AddIntermediateCertificate(chainCert);
            }

            IEnumerable<X509Certificate2> chain = CertificateChainBuilder.Build(cert, store);
            if (chain == null)
                Quatenix.Log.Logger.Instance.Error("Could not build a certificate chain.");

            // A null chain is replaced by a list of only the user certificate, which makes the
            // embedded certificate set just that one and leaves BuildRevocationInfo nothing to
            // check.
            return chain != null ? chain.ToList() : new List<X509Certificate2>() { cert };
        }

        private DerSet BuildCertSet()
        {
            List<X509CertificateStructure> certList = new List<X509CertificateStructure>();
            foreach (X509Certificate2 cert in certificateChain)
            {
                Org.BouncyCastle.X509.X509Certificate bouncyCert = CertificateConverter.CertToBouncyCert(cert);
                X509CertificateStructure x509Structure = X509CertificateStructure.GetInstance(
                    Asn1Object.FromByteArray(bouncyCert.GetEncoded()));
                certList.Add(x509Structure);
            }
            // DerSet sorts the certificates by encoding, so their order in the CMS need not follow
            // the chain.
            return new DerSet(new Asn1EncodableVector(certList.ToArray()));
        }

        private void BuildCrl(string crlUrl, List<Asn1Encodable> crlList)
        {
            IEnumerable<byte> crlBytes = new SimpleUriTool().Get(new Uri(crlUrl));
            // A null download throws, and BuildRevocationInfo catches any exception from here; the
            // bytes must be DER, since they are parsed as ASN.1.
            if (crlBytes == null) throw new RevocationCheckException("Error retrieving the CRL from the URL {0}.", crlUrl);
            crlList.Add(Asn1Object.FromByteArray(crlBytes.ToArray()));
        }

        private void BuildOcspInfo(X509Certificate2 certificate, X509Certificate2 issuerCert, string ocspUrl, List<Asn1Encodable> responseList)
        {
            // The DER encoding of the serial number INTEGER, tag and length included, is passed to
            // the OCSP checker together with the issuer certificate.
            var serialNr = GetIssuerAndSerialNumber(certificate).SerialNumber.GetEncoded();
            Org.BouncyCastle.Ocsp.OcspResp ocspResponse = OcspChecker.GetOcspResponse(serialNr, ocspUrl, issuerCert);
            responseList.Add(Asn1Object.FromByteArray(ocspResponse.GetEncoded()));
        }

    }
}
