using System;
using System.Collections.Generic;
using Content.Info;
using Content.Operation;
using Model;
using Model.SignatureUnit;
using SmartCard.UserInterface.PinPad;

namespace View
{
    /// <summary>
    /// Views sollen einzig für die Präsentation von Model-Inhalten verantwortlich sein.
    /// </summary>
    public interface IView : IDisposable
    {
        /// <summary>
        /// Wenn die Anwender-Logik der View nicht mehr benötigt, </br>
        /// wird sie geblockt und statt dessen der Controller </br>
        /// gestartet.
        /// </summary>
        void Run();

        /// <summary>
        /// Redraws the view from the current Model.
        /// </summary>
        void Update();

        /// <summary>
        /// Um zur Laufzeit Informationen hinzufügen zu können
        /// </summary>
        /// <param name="info"></param>
        void AddInfo(IInfo info);

        /// <summary>
        /// Um zur Laufzeit Operationen hinzufügen zu können
        /// </summary>
        /// <param name="operation"></param>
        void AddOperation(IOperation operation);

        /// <summary>
        /// Sorting follows each item's Order value.
        /// </summary>
        void SortInfos();

        void SortOperations();

        void AddModelProvider(IModelProvider modelProvider);

        IModel Model { get; set; }
        ISignatureUnit CurrentSignatureUnit { get; set; }

        IPinEntryUI PinEntryUI { get; }

        /// <summary>
        /// Returns the index the user chose from the list.
        /// </summary>
        int SelectFromList(IEnumerable<string> list);

        /// <summary>
        /// format holds the values for placeholders in message.
        /// </summary>
        void ShowMessage(string message, params string[] format);

        #region Events

        event EventHandler<OperationInvokedEventArgs> OperationInvoked;

        /// <summary>
        /// Raised when the user picks a model provider or a signature unit, so the controller can
        /// update Model or CurrentSignatureUnit.
        /// </summary>
        event EventHandler<ProviderSelectedEventArgs> ModelProviderSelected;

        event EventHandler<SignatureUnitSelectedEventArgs> SignatureUnitSelected;
        #endregion
    }
}
