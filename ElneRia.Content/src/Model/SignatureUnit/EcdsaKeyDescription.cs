/*
 * Describes an ECDSA signing key by its curve name: the algorithm name is fixed and the curve name
 * serves as the size description, and the two are joined for display.
 */
namespace Model.SignatureUnit
{
    public class EcdsaKeyDescription : IKeyDescription
    {
        private string CurveName { get; set; }

        public EcdsaKeyDescription(string curveName)
        {
            CurveName = curveName;
        }

        public string AlgorithmName { get { return "ECDSA"; } }

        public string SizeDescription { get { return CurveName; } }

        public override string ToString()
        {
            // AlgorithmName is always "ECDSA", so only a null curve name leads into the else
            // branch: curve "secp256r1" gives "ECDSA - secp256r1", and a null curve gives just
            // "ECDSA".
            if ((AlgorithmName != null) && (SizeDescription != null))
            {
                return string.Format("{0} - {1}", AlgorithmName, SizeDescription);
            }
            else
            {
                if (AlgorithmName == null)
                {
                    return string.Format("{0}", SizeDescription);
                }
                else if (SizeDescription == null)
                {
                    return string.Format("{0}", AlgorithmName);
                }
                else
                {
                    return "";
                }
            }
        }
    }
}
