namespace Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Quatenix;
    using Quatenix.Log;
    using Model.SignatureUnit;
    using SmartCard;
    using SmartCard.Iso7816;

    /// <summary>
    /// Provides the proxies that wrap all connections to a given smartcard reader.
    /// The Model is a wrapper around eg <see cref="Iso7816Card"/> that contains all operations and that should be used
    /// to conduct things with the smartcard.
    ///
    /// This model provides a few high-level operations. There are further operations that provide access to specific
    /// areas of the smartcard that are smartcard/provider specific and need to be queried on the card directly, e.g.
    /// <code>
    /// using (Iso7816Card card = model.Card) {
    ///     card.SelectFile(CyberTrustApplication.CYBERTRUST_AID);
    ///     byte[] data = card.ReadRecord(0x02, (byte) 0x01, CardReadMode.SFI_VIA_P2, 0);
    /// }
    /// </code>
    /// Note that the <see cref="Card"/> property uses explicit resource management. You MUST call the
    /// <code>Dispose</code> method, else the connection to the smartcard will not be closed (esp. after an exception has
    /// be thrown).
    /// </summary>
    public class CardReaderModel : IModel, IDisposable
    {
        /// <summary>
        /// Initializes a model for a named smartcard reader.
        /// </summary>
        /// <param name="readerName">
        /// The name of the reader for which a model is to be created.
        /// </param>
        public CardReaderModel(string readerName)
        {
            // The name is required because Equals and GetHashCode are keyed on it, and GetHashCode
            // would throw on a null name.
            if (readerName != null)
            {
                this.readerName = readerName;
            }
            else
            {
                throw new ArgumentNullException("readerName");
            }

            // Each model starts its own listener. It runs until Dispose(true) stops it.
            this.readerListener = new CardReaderListener(readerName);

            // Register for reader notifications
            this.readerListener.CardInserted += (sender, e) =>
            {
                // Both insert and remove raise Changed with null event data. Subscribers must
                // query Card or Description again to learn the new state.
                if (Changed != null)
                {
                    this.Changed(this, null);
                }
            };

            this.readerListener.CardRemoved += (sender, e) =>
            {
                if (Changed != null)
                {
                    this.Changed(this, null);
                }
            };

            // Start listening for reader events
            this.readerListener.Start();
        }

        /// <summary>
        /// Releases the resources managed by this instance.
        /// </summary>
        ~CardReaderModel()
        {
            // The finalizer passes false, so the listener is left alone here. Only an explicit
            // Dispose stops it.
            this.Dispose(false);
        }

        /// <summary>
        /// Gets the actual card. If no card is in the reader, <code>null</code> is returned.
        /// </summary>
        public Iso7816Card Card
        {
            get
            {
                try
                {
                    // Every read opens a new connection that the caller owns and must dispose. Any
                    // failure, including an empty reader, yields null instead of an exception.
                    return SmartCardFactory.CreateSmartcard(CardReader.EstablishConnection(readerName));
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Event notifying callers of changes to the card state.
        /// </summary>
        public event EventHandler<EventArgs> Changed;

        /// <summary>
        /// Gets a user-friendly title of the proxy.
        /// </summary>
        public string Title
        {
            get { return this.readerName; }
        }

        /// <summary>
        /// Gets a description of the cardreader proxy's card.
        /// </summary>
        public string Description
        {
            get
            {
                using (Iso7816Card card = this.Card) {
                    // A using block over null is allowed in C#, so an empty reader just reports
                    // "Empty".
                    return (card != null) ? SmartCardFactory.CardType(card.Reader).ToString() : "Empty";
                }
            }
        }

        /// <summary>
        /// Gets the default signature unit for the smartcard.
        /// </summary>
        public ISignatureUnit DefaultSignatureUnit
        {
            get
            {
                using (Iso7816Card card = this.Card) {
                    if (card == null) {
                        return null;
                    }

                    // The finder returns an empty list for unsupported card types, which makes
                    // this property null. Only the first unit is used.
                    IEnumerable<ISignatureUnit> signatureUnits = SmartCardSignatureUnitFinder.FindSignatureUnits(card);
                    return (signatureUnits != null) && signatureUnits.Any() ? signatureUnits.First() : null;
                }
            }
        }

        /// <summary>
        /// Releases the unmanaged resources used by this instance and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c>, managed resources will be released too.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls are no-ops once disposed is set.
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (this.readerListener != null)
                    {
                        // The listener is stopped before it is disposed. Clearing the field
                        // afterwards keeps a later call from touching it again.
                        this.readerListener.Stop();
                        this.readerListener.Dispose();
                        Logger.Instance.Debug("ReaderListener disposed.");
                        this.readerListener = null;
                    }
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Finalization is suppressed only after the listener has been released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns the name of the reader.
        /// </summary>
        /// <returns>The name of the reader.</returns>
        public override string ToString()
        {
            return this.Title;
        }

        /// <summary>
        /// Compares a different reader for equality by its name.
        /// </summary>
        /// <param name="obj">A different smartcard reader.</param>
        /// <returns>True iff the same.</returns>
        public override bool Equals(object obj)
        {
            var otherReader = obj as CardReaderModel;
            if (otherReader == null)
            {
                return false;
            }

            // Two models of the same reader are equal even though each has its own listener.
            return this.readerName == otherReader.readerName;
        }

        /// <summary>
        /// Returns the hashcode of the reader.
        /// </summary>
        /// <returns>The hashcode of the reader's name.</returns>
        public override int GetHashCode()
        {
            return this.readerName.GetHashCode();
        }

        private string readerName;

        private CardReaderListener readerListener;

        private bool disposed;
    }
}
