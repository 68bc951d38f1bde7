/*
 * Describes RSA PKCS#1 signatures with SHA-1 or SHA-2 digests for CryptoConfig, using the same
 * static-state scheme as the ECDsa description. Init picks the digest length, Register adds the
 * mapping, and each instance and each formatter it creates reads the statics, so Init or Register
 * must run first.
 */
using System.Security.Cryptography;
using Content.Operation;

namespace Model.SignatureDescription
{
    public class RSASignatureDescription : System.Security.Cryptography.SignatureDescription
    {
        public static bool isKnown = false;

        public static int? shaLength { get; private set; }
        public static string shaName { get; private set; }
        public static string xmlAlgorithmUri { get; private set; }

        /// <summary>
        /// Accepts 1, 224, 256, 384 and 512. Length 1 gets the xmldsig URI ending in rsa-sha1; the
        /// others get the xmldsig-more URI ending in rsa-sha plus the length, so 384 gives shaName
        /// "SHA384" and a URI ending in rsa-sha384. Any other length clears every setting and
        /// returns false.
        /// </summary>
        public static bool Init(int shaLength)
        {
            switch (shaLength)
            {
                case 1:
                case 224:
                case 256:
                case 384:
                case 512:
                    isKnown = true;
                    RSASignatureDescription.shaLength = shaLength;
                    shaName = string.Format("SHA{0}", shaLength);

                    switch (shaLength)
                    {
                        case 1:
                            xmlAlgorithmUri = string.Format("http://www.w3.org/2000/09/xmldsig#rsa-sha{0}", shaLength);
                            break;
                        case 224:
                        case 256:
                        case 384:
                        case 512:
                            xmlAlgorithmUri = string.Format("http://www.w3.org/2001/04/xmldsig-more#rsa-sha{0}", shaLength);
                            break;
                        default:
                            isKnown = false;
                            RSASignatureDescription.shaLength = null;
                            shaName = null;
                            xmlAlgorithmUri = null;
                            break;
                    }

                    break;
                default:
                    isKnown = false;
                    RSASignatureDescription.shaLength = null;
                    shaName = null;
                    xmlAlgorithmUri = null;
                    break;
            }

            return isKnown;
        }




        /// <summary>
        /// As in the ECDsa description, an unsupported length makes Register fall back to 256, so
        /// Register(100) registers RSA-SHA256.
        /// </summary>
        public static void Register(int shaLength)
        {
            Init(shaLength);

            Register();
        }
    
        public static void Register()
        {
            if(!isKnown)
                if (!Init(256))
                    return;

            // Maps the URI and the friendly name, for example "RSA-SHA256", to this type. No
            // formatter types are registered here, since the constructor names the framework's own
            // PKCS#1 formatter classes.
            CryptoConfig.AddAlgorithm(typeof(RSASignatureDescription),
                xmlAlgorithmUri,
                string.Format("RSA-SHA{0}", shaLength),
                typeof(RSASignatureDescription).AssemblyQualifiedName);
        }

        public RSASignatureDescription()
        {
            KeyAlgorithm = "System.Security.Cryptography.RSACryptoServiceProvider";
            // Fixed when the instance is made, from the static shaLength: 1 gives SHA1Managed and
            // 512 gives SHA512Managed.
            DigestAlgorithm = string.Format("System.Security.Cryptography.SHA{0}Managed", shaLength);
            FormatterAlgorithm = "System.Security.Cryptography.RSAPKCS1SignatureFormatter";
            DeformatterAlgorithm = "System.Security.Cryptography.RSAPKCS1SignatureDeformatter";
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            // Built from the framework class name held in DeformatterAlgorithm; the hash is named
            // from the static shaName as read at this call.
            var item = (AsymmetricSignatureDeformatter)CryptoConfig.CreateFromName(DeformatterAlgorithm);
            item.SetKey(key);
            item.SetHashAlgorithm(shaName);
            return item;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            var item = (AsymmetricSignatureFormatter)CryptoConfig.CreateFromName(FormatterAlgorithm);
            item.SetKey(key);
            item.SetHashAlgorithm(shaName);
            return item;
        }
    }

}
