using Quatenix.Log;
using Content.Operation;
using Model;
using Model.SignatureUnit;
using SmartCard.UserInterface.PinPad;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace View
{
    /// <summary>
    /// Implements a view with a GUI.
    /// </summary>
    public abstract class BaseGuiView : BaseView, IPinEntryUI
    {
        /// <summary>
        /// Square version of the logo in the PNG format.
        /// </summary>
        protected readonly IEnumerable<byte> prireRoLogoSquare;

        /// <summary>
        /// Add the list of operations to the user interface.
        /// </summary>
        /// <param name="operations">the list of operations</param>
        protected abstract void SetOperationButtons(IEnumerable<IOperation> operations);

        /// <summary>
        /// Display the informations about the current model.
        /// </summary>
        protected abstract void DisplayInformations();

        /// <summary>
        /// Display the names of the models.
        /// </summary>
        /// <param name="modelNames">the list of names of models</param>
        protected abstract void ModelsToDisplay(IEnumerable<string> modelNames);

        public abstract string ReadPassword(string message);

        public abstract void StartDisplay(bool allowReuse);

        public abstract void StopDisplay();

        public abstract void SetTitleMessage(string newTitleMessage);

        public abstract void SetText(string newText);

        public abstract void AddText(string textToAppend);

        public abstract string SelectFile(string title, string filter, string defaultFileName, bool isSaveFile);

        /// <summary>
        /// If anything goes wrong while loading, the error is logged and prireRoLogoSquare stays
        /// null, so derived views must cope with a null logo.
        /// </summary>
        public BaseGuiView(IModelProvider modelProvider) : base(modelProvider)
        {
            try
            {
                // The resource name is the default namespace followed by the file name. Renaming
                // either one makes the lookup fail, and that failure only shows up in the log.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ElneRia.Core.logo_prirero_256x256.png"))
                {
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        var byteArrayIn = ms.ToArray();
                        prireRoLogoSquare = byteArrayIn;
                        Logger.Instance.Debug("Logo loaded from the embedded resources.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Could not load the square logo from the embedded resources. The user will see a standard logo.", ex);
            }

        }

        /// <summary>
        /// Rebuilds the operation buttons, the information area and the model list from the current
        /// state. Call it whenever the model, the signature unit or the provider changes.
        /// </summary>
        public override void Update()
        {
            Logger.Instance.Debug("Updating the view.");

            // Build the list of operation that can be used with the current model.
            List<IOperation> availableOperations = new List<IOperation>();
            foreach (var k in operations.Keys)
            {
                var op = operations[k];
                bool isCompatible = false;

                // Each operation is tested against the kind of argument it declares: the whole
                // model or the current signature unit.
                if (op is IOperation<IModel>)
                {
                    isCompatible = op.IsCompatibleWith(this.Model);
                }
                else if (op is IOperation<ISignatureUnit>)
                {
                    isCompatible = op.IsCompatibleWith(this.CurrentSignatureUnit);
                }
                else
                {
                    // try the operation anyway
                    try
                    {
                        // Operations of any other kind are asked with null. Any exception counts
                        // as incompatible, so a single operation cannot stop the view from
                        // updating.
                        isCompatible = op.IsCompatibleWith(null);
                    }
                    catch
                    {
                        isCompatible = false;
                    }
                }
                if (isCompatible)
                {
                    availableOperations.Add(op);
                }
            }
            SetOperationButtons(availableOperations);

            // Display the informations provided by the container.
            DisplayInformations();

            // Set the ModelNames.
            Logger.Instance.Debug("Setting the ModelNames.");
            List<string> modelsList = new List<string>();
            // Without a provider an empty list is passed, which clears any names shown before.
            if (CurrentModelProvider != null)
            {
                modelsList.AddRange(CurrentModelProvider.ModelNames);
            }
            ModelsToDisplay(modelsList);
        }

        /// <summary>
        /// The view itself handles PIN and password entry.
        /// </summary>
        public override IPinEntryUI PinEntryUI
        {
            get { return this; }
        }

        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless, so base.Dispose runs only once.
            if (!isDisposed)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects).
                }

                isDisposed = true;

                base.Dispose(disposing);
            }
        }
        bool isDisposed = false;
    }
}
