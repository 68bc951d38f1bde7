using System;

namespace Model.SignatureUnit
{
    /// <summary>
    /// Contains information about the signature unit selection.
    /// </summary>
    public class SignatureUnitSelectedEventArgs : EventArgs
    {
        /// <summary>
        /// The selected unit.
        /// </summary>
        public ISignatureUnit SelectedUnit { get; private set; }

        /// <summary>
        /// Create the event argument.
        /// </summary>
        /// <param name="selectedUnit">the selected unit</param>
        public SignatureUnitSelectedEventArgs(ISignatureUnit selectedUnit)
        {
            // The unit is stored as given and cannot change afterwards; null is not rejected.
            this.SelectedUnit = selectedUnit;
        }
    }
}
