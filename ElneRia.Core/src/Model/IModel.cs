using System;
using Model.SignatureUnit;

namespace Model
{
    /// <summary>
    /// The model is the core of the application.
    /// </summary>
    public interface IModel: IDisposable
    {
        string Title { get; }
        string Description { get; }

        ISignatureUnit DefaultSignatureUnit { get; }

        /// <summary>
        /// Raised when the model content changes, so views can refresh.
        /// </summary>
        event EventHandler<EventArgs> Changed;
    }
}
