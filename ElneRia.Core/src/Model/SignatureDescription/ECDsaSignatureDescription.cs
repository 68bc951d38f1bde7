/*
 * Describes an ECDsa signature over SHA256 for CryptoConfig, so that lookups by XML URI or
 * friendly name yield this type, which then builds the ECDsa formatter and deformatter of this
 * namespace. All settings live in static fields set by Init, and Register calls Init when needed
 * before adding the mappings. Each instance reads the statics, so Init or Register has to run
 * before instances are made.
 */
using System.Security.Cryptography;


namespace Model.SignatureDescription
{
    public class ECDsaSignatureDescription : System.Security.Cryptography.SignatureDescription
    {
        /// <summary>
        /// True only after a successful Init; Register checks it to decide whether to fall back to
        /// 256.
        /// </summary>
        public static bool isKnown = false;

        public static int? shaLength { get; private set; }
        public static string shaName { get; private set; }
        public static string curveName { get; private set; }
        public static string xmlAlgorithmUri { get; private set; }

        /// <summary>
        /// Accepts only 256, which gives SHA256, the curve prime256v1 and the URI ending in
        /// ecdsa-sha256. Any other value clears every setting and returns false.
        /// </summary>
        public static bool Init(int shaLength)
        {
            switch (shaLength)
            {
                case 256:
                    // Supported key sizes.
                    isKnown = true;
                    ECDsaSignatureDescription.shaLength = shaLength;
                    shaName = string.Format("SHA{0}", shaLength);
                    curveName = string.Format("prime{0}v1", shaLength);
                    xmlAlgorithmUri = string.Format("http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha{0}", shaLength);

                    break;
                default:
                    isKnown = false;
                    ECDsaSignatureDescription.shaLength = null;
                    shaName = null;
                    curveName = null;
                    xmlAlgorithmUri = null;
                    break;
            }

            return isKnown;
        }




        /// <summary>
        /// An unsupported length makes Init clear every setting, after which Register() retries
        /// with 256; for example Register(384) ends up registering the SHA256 entries.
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

            // Maps the URI and the friendly names, for 256 "ECDsaSHA256" and "ECDsa P-256", to
            // this type, so CryptoConfig.CreateFromName with any of them makes a new instance.
            CryptoConfig.AddAlgorithm(typeof(ECDsaSignatureDescription),
                xmlAlgorithmUri,
                string.Format("ECDsaSHA{0}", shaLength),
                string.Format("ECDsa P-{0}", shaLength),
                typeof(ECDsaSignatureDescription).AssemblyQualifiedName);

            // Registers the formatter under its full type name, the same name the constructor
            // stores in FormatterAlgorithm, which CreateFormatter later passes to CreateFromName.
            CryptoConfig.AddAlgorithm(typeof(SignatureFormatter.ECDsaSignatureFormatter),
                "ECDsaSignatureFormatter",
                typeof(SignatureFormatter.ECDsaSignatureFormatter).FullName,
                typeof(SignatureFormatter.ECDsaSignatureFormatter).AssemblyQualifiedName);

            CryptoConfig.AddAlgorithm(typeof(SignatureFormatter.ECDsaSignatureDeformatter),
                "ECDsaSignatureDeformatter",
                typeof(SignatureFormatter.ECDsaSignatureDeformatter).FullName,
                typeof(SignatureFormatter.ECDsaSignatureDeformatter).AssemblyQualifiedName);
        }

        public ECDsaSignatureDescription()
        {
            // Set the keyAlgorithm to ECDsa.
            KeyAlgorithm = "System.Security.Cryptography.ECDsaCryptoServiceProvider ";

            // Read once per instance: with shaLength 256 this gives SHA256Managed, and a later
            // Init does not change an existing instance.
            DigestAlgorithm = string.Format("System.Security.Cryptography.SHA{0}Managed", shaLength);
            
            FormatterAlgorithm = typeof(SignatureFormatter.ECDsaSignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(SignatureFormatter.ECDsaSignatureDeformatter).FullName;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            // The deformatter comes from the name set in the constructor, but the hash name is the
            // static shaName as it is at this call, not at construction.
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
