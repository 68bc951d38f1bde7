namespace Model
{
    using System.Collections.Generic;
    using System.Linq;
    using Quatenix;
    using SmartCard;

    /// <summary>
    /// Provides access to smartcard readers.
    /// </summary>
    public class SmartCardProvider : IModelProvider
    {
        /// <summary>
        /// Prevents a default instance of the <see cref="SmartCardProvider"/> class from being created.
        /// </summary>
        private SmartCardProvider()
        {
        }

        /// <summary>
        /// Gets the provider instance.
        /// </summary>
        public static SmartCardProvider Instance
        {
            // The only instance is created when the type is initialised. The private constructor
            // prevents others.
            get { return SmartCardProvider.instance; }
        }

        /// <summary>
        /// Gets the model names available from this provider.
        /// </summary>
        public IEnumerable<string> ModelNames
        {
            // The reader list is queried again on every access, so two calls may differ while
            // readers are plugged in or removed.
            get { return CardReader.ReaderList; }
        }

        /// <summary>
        /// Gets a user-friendly title of the provider.
        /// </summary>
        public string Title
        {
            get { return "Smartcards"; }
        }

        /// <summary>
        /// Obtains a model identified by its name.
        /// </summary>
        /// <param name="modelName">The name of the model to get.</param>
        /// <returns>The model.</returns>
        public IModel GetModel(string modelName)
        {
            // Every call creates a new model that starts its own listener. The caller must dispose
            // it.
            return new CardReaderModel(modelName);
        }

        /// <summary>
        /// Gets the default model; i.e. the model which should be preferred to be used in this provider without the
        /// user intervention.
        /// </summary>
        public IModel DefaultModel
        {
            get
            {
                // Readers holding a card are preferred. Otherwise the first reader of any kind is
                // used, and null is returned only when no reader exists at all.
                IEnumerable<string> modelNamesWithCard = CardReader.ReaderListWithCard;

                // Return a model for any smartcard. Prefer those containing a card.
                if (modelNamesWithCard.Any())
                {
                    return GetModel(modelNamesWithCard.First());
                }
                else if (this.ModelNames.Any())
                {
                    return GetModel(this.ModelNames.First());
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The smartcard provider instance.
        /// </summary>
        private static SmartCardProvider instance = new SmartCardProvider();
    }
}
