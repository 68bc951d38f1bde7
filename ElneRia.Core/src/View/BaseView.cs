using Quatenix.Log;
using Content.Info;
using Content.Operation;
using Model;
using Model.SignatureUnit;
using SmartCard.UserInterface.PinPad;
using System;
using System.Collections.Generic;
using System.Linq;

namespace View
{
	/// <summary>
	/// The base class for all views. Contains a lot of the logic and should work for most cases.
	/// </summary>
	public abstract class BaseView : IView, IDisposable
	{
		/// <summary>
		/// Contains all registered instances of <see cref="IInfo"/>.
		/// </summary>
		List<IInfo> infos;

		/// <summary>
		/// Lists all operations from a char/letter to an operation.
		/// </summary>
		protected Dictionary<char, IOperation> operations;

		/// <summary>
		/// Lists all modelProviders from a char/letter to a model provider.
		/// </summary>
		protected Dictionary<char, IModelProvider> providers;

		/// <summary>
		/// Backing field for <see cref="Model"/>.
		/// </summary>
		IModel model;

		/// <summary>
		/// Backing field for <see cref="CurrentSignatureUnit"/>.
		/// </summary>
		ISignatureUnit currentSignatureUnit;

		/// <summary>
		/// Backing field for <see cref="CurrentModelProvider"/>.
		/// </summary>
		IModelProvider currentModelProvider;

		/// <summary>
		/// Initializes a new instance of <see cref="BaseView"/>.
		/// </summary>
		/// <param name="modelProvider">The model provider to use.</param>
		public BaseView(IModelProvider modelProvider)
		{
			infos = new List<IInfo>();

			operations = new Dictionary<char, IOperation>();
			providers = new Dictionary<char, IModelProvider>();

			// Handlers cannot be attached before the constructor runs, so this
			// ModelProviderSelected event reaches no subscriber.
			CurrentModelProvider = modelProvider;
		}

		/// <summary>
		/// Destructor.
		/// </summary>
		~BaseView()
		{
			Dispose(false);
		}

		bool isDisposed = false;

		/// <summary>
		/// Is called when the view should dispose all its resources.
		/// </summary>
		/// <param name="disposing">True if disposing managed objects (what we do mostly in .NET).</param>
		protected virtual void Dispose(bool disposing)
		{
			if (!isDisposed)
			{
				// The finalizer passes false, so the model is disposed only on an explicit Dispose
				// call.
				if (disposing)
				{
					if (model != null)
						model.Dispose();
					model = null;
				}

				isDisposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// Dispose has already run, so the finalizer need not call it again.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Fired when an operation is invoked.
		/// </summary>
		public event EventHandler<OperationInvokedEventArgs> OperationInvoked;

		/// <summary>
		/// Fired when a new model provider is selected.
		/// </summary>
		public event EventHandler<ProviderSelectedEventArgs> ModelProviderSelected;

		/// <summary>
		/// Fired when a new signature unit has been selected.
		/// </summary>
		public event EventHandler<SignatureUnitSelectedEventArgs> SignatureUnitSelected;

		/// <summary>
		/// Called when an operation is invoked.
		/// </summary>
		/// <param name="operation">The operation that was invoked.</param>
		protected void OnOperationInvoked(IOperation operation)
		{
			OperationInvoked?.Invoke(this, new OperationInvokedEventArgs(operation));
		}

		/// <summary>
		/// Called when a new model provider is selected.
		/// </summary>
		/// <param name="provider">The newly selected model provider.</param>
		protected void OnModelProviderSelected(IModelProvider provider)
		{
			ModelProviderSelected?.Invoke(this, new ProviderSelectedEventArgs(provider));
		}

		/// <summary>
		/// Called when a new signature unit has been selected.
		/// </summary>
		/// <param name="signatureUnit">The signature unit that was selected.</param>
		protected void OnSignatureUnitSelected(ISignatureUnit signatureUnit)
		{
			SignatureUnitSelected?.Invoke(this, new SignatureUnitSelectedEventArgs(signatureUnit));
		}

		/// <summary>
		/// Register an instance of <see cref="IInfo"/> to this view.
		/// </summary>
		/// <param name="info">The info to register.</param>
		public void AddInfo(IInfo info)
		{
			infos.Add(info);
		}

		/// <summary>
		/// Sort the currently registered instances of <see cref="IInfo"/>. The sorting works
		/// by using the property <see cref="IInfo.Order"/>.
		/// </summary>
		public void SortInfos()
		{
			// OrderBy is stable, so infos with equal Order keep their registration order.
			List<IInfo> newList = infos.OrderBy(o => o.Order).ToList();
			infos = newList;
		}

		/// <summary>
		/// Add an <see cref="IOperation"/> to this view.
		/// </summary>
		/// <param name="operation">The operation to add.</param>
		public virtual void AddOperation(IOperation operation)
		{
			// Keys come from the count: the first operation gets 'a', the second 'b', the third
			// 'c'. Nothing here removes entries, so each key is new.
			char c = (char)('a' + operations.Count);
			operations.Add(c, operation);
		}

		/// <summary>
		/// Sort the individual operations using the property <see cref="IOperation.Order"/>.
		/// </summary>
		public void SortOperations()
		{
			Dictionary<char, IOperation> newOperations = new Dictionary<char, IOperation>();
			// Each operation keeps its key, and only the insertion order changes. OrderBy is
			// stable, so equal Order values stay in the order they were added.
			foreach (var kvp in operations.OrderBy(o => o.Value.Order))
			{
				newOperations.Add(kvp.Key, kvp.Value);
			}
			operations = newOperations;
		}

		/// <summary>
		/// Add an instance of <see cref="IModelProvider"/> to this view.
		/// </summary>
		/// <param name="modelProvider">The model provider to add.</param>
		public virtual void AddModelProvider(IModelProvider modelProvider)
		{
			char c = (char)('a' + providers.Count);
			providers.Add(c, modelProvider);

			// Only the first added provider becomes current, replacing the one given to the
			// constructor and raising ModelProviderSelected. Later additions leave the selection
			// alone.
			if (providers.Count == 1)
				CurrentModelProvider = modelProvider;
		}

		/// <summary>
		/// The current model.
		/// </summary>
		public IModel Model
		{
			get
			{
				return model;
			}
			set
			{
				// Assigning the current instance again returns here, so it is never disposed while
				// still in use.
				if (value == model)
					return;

				// The stack trace is logged to show which caller cleared the model.
				if (value == null)
					Quatenix.Log.Logger.Instance.DebugFormat("Setting model to null from {0}.", Environment.StackTrace);

				// The view owns its model: replacing it disposes the old one.
				if (model != null)
					model.Dispose();
				model = value;

				Quatenix.Log.Logger.Instance.DebugFormat("Model set to {0}.", value != null ? value.Title : "null");

				// listen to changes on this model
				if (model != null)
				{
					// Whenever the model changes, the selection resets to its default signature
					// unit.
					model.Changed += (object sender, EventArgs e) =>
					{
						Quatenix.Log.Logger.Instance.DebugFormat("Model has changed.");
						CurrentSignatureUnit = model.DefaultSignatureUnit;
					};
					CurrentSignatureUnit = model.DefaultSignatureUnit;
				}
				else
				{
					CurrentSignatureUnit = null;
				}
			}
		}

		/// <summary>
		/// Currently selected model provider.
		/// </summary>
		protected IModelProvider CurrentModelProvider
		{
			get
			{
				return currentModelProvider;
			}
			set
			{
				currentModelProvider = value;
				OnModelProviderSelected(value);
			}
		}

		/// <summary>
		/// Currently selected signature unit.
		/// </summary>
		public ISignatureUnit CurrentSignatureUnit
		{
			get
			{
				return currentSignatureUnit;
			}
			set
			{
				// An unchanged value raises no event and triggers no Update.
				if (value == currentSignatureUnit)
					return;

				currentSignatureUnit = value;

				Quatenix.Log.Logger.Instance.DebugFormat("SignatureUnit changed to {0}.", currentSignatureUnit != null ? currentSignatureUnit.ToString() : "null");

				// The unit gets this view's PinEntryUI so PIN feedback shows in this view.
				if (currentSignatureUnit != null)
					currentSignatureUnit.UI = PinEntryUI;

				OnSignatureUnitSelected(value);
				Update();
			}
		}

		public string GetInfoText(IInfo info)
		{
			// The check goes by the generic interface the info implements. An info of neither kind
			// is asked with null.
			if (info is IInfo<IModel>)
			{
				if (info.IsCompatibleWith(Model))
					return info.GetInformation(Model);
			}
			else if (info is IInfo<ISignatureUnit>)
			{
				if (info.IsCompatibleWith(CurrentSignatureUnit))
					return info.GetInformation(CurrentSignatureUnit);
			}
			else
			{
				if (info.IsCompatibleWith(null))
					return info.GetInformation(null);
			}

			return null;
		}

		/// <summary>
		/// List of all valid instances of <see cref="IInfo"/>.
		/// </summary>
		public IEnumerable<IInfo> ValidInfos
		{
			get
			{
				// GetInfoText runs once per info here. ToArray takes a snapshot, so later changes
				// to infos do not alter the result.
				return infos.Where(i => GetInfoText(i) != null).Where(i=>i.Title != null).ToArray();
			}
		}

		public abstract void Run();

		public abstract void Update();

		public abstract int SelectFromList(IEnumerable<string> list);

		public abstract void ShowMessage(string message, params string[] format);

		/// <summary>
		/// PinEntryUI that is associated with this view. Used to display pin feedback for the pin dialog.
		/// </summary>
		public abstract IPinEntryUI PinEntryUI { get; }
	}
}
