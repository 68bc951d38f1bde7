/*
 * Describes an elliptic-curve signing key for display: the fixed algorithm name ECDSA plus the
 * curve name given to the constructor.
 */
namespace Model.SignatureUnit
{
    public class EcdsaKeyDescription : IKeyDescription
    {
        private string CurveName { get; set; }

        public EcdsaKeyDescription(string curveName)
        {
            this.CurveName = curveName;
        }

        #region IKeyDescription Member

        public string AlgorithmName
        {
            get { return "ECDSA"; }
        }

        public string SizeDescription
        {
            get { return CurveName; }
        }

        #endregion

        public override string ToString()
        {
            // AlgorithmName is never null, so only two results occur: curve "X" gives "ECDSA - X",
            // and a null curve gives "ECDSA".
            if (AlgorithmName == null && SizeDescription == null) return "";
            else if (AlgorithmName != null && SizeDescription != null) return string.Format("{0} - {1}", AlgorithmName, SizeDescription);
            else if (AlgorithmName == null) return string.Format("{0}", SizeDescription);
            else return string.Format("{0}", AlgorithmName);
        }
    }
}
