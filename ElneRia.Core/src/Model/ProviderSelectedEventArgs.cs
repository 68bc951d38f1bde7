using System;

namespace Model
{
    /// <summary>
    /// Contains information about when a provider is selected.
    /// </summary>
    public class ProviderSelectedEventArgs : EventArgs
    {
        /// <summary>
        /// The selected provider.
        /// </summary>
        public IModelProvider Provider { get; private set; }

        /// <summary>
        /// Create the event arguments.
        /// </summary>
        /// <param name="provider">the associated models</param>
        public ProviderSelectedEventArgs(IModelProvider provider)
        {
            // The provider is stored as given and cannot change afterwards; null is not rejected.
            this.Provider = provider;
        }
    }
}
