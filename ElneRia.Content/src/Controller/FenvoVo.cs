/*
 * Application controller and entry point. The constructor sets up logging and configuration,
 * builds the Qt view on the smart-card provider, finds each concrete IInfo and IOperation class in
 * the calling assembly by reflection, registers instances with the view, and then wires up the
 * view's events. Main constructs it inside a using block and calls Start, which runs the view. An
 * invoked operation is dispatched by its generic interface and receives this controller, the
 * view's current signature unit or null, and the view is refreshed afterwards. The current model
 * lives in the view, and both model selection and the Model property go through it.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Linq;

using View.QtView;
using System.Reflection;
using Content.Operation;
using Content.Info;
using Model;
using Configuration;
using Quatenix.Log;

namespace Controller
{
    public class FenvoVo : IController, IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool): once it is set, later calls skip disposal, so the view is disposed
        /// at most once through that path.
        /// </summary>
        private bool isDisposed = false;
        public View.IView View { get; private set; }

        #region constructor

        /// <summary>
        /// The finalizer passes false so the managed View is not touched during finalization.
        /// </summary>
        ~FenvoVo()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        public FenvoVo()
        {
            ElneRia.Log.Logger.Configure();
            
            // Get logger from acertlog namespace
            Logger.Instance.Info(">>> ElneRia started. <<<");
            // Instantiate singleton instance of global configuration
            ElneRiaConfiguration configuration = new ElneRiaConfiguration();
            // The view is built on the same SmartCardProvider singleton that is later registered
            // as its model provider.
            View = new QtView(SmartCardProvider.Instance);

            // Only the assembly of the code that called this constructor is scanned, so Info and
            // Operation classes in other assemblies are not picked up.
            IEnumerable<Assembly> assemblies = new Assembly[] { Assembly.GetCallingAssembly() };

            // Only concrete classes are kept, because abstract types that implement IInfo cannot
            // be instantiated.
            IEnumerable<Type> infos =
                from assembly in assemblies
                from t in assembly.GetTypes()
                where t.IsClass && !t.IsAbstract
                where typeof(IInfo).IsAssignableFrom(t)
                select t;

            foreach (Type info in infos)
            {
                Logger.Instance.DebugFormat("Adding Info class '{0}' to the view.", info.Name);
                ConstructorInfo[] constructors = info.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
                // A public constructor taking exactly one IController is preferred and receives
                // this controller. Otherwise a parameterless one is used, and a class with neither
                // is skipped with a debug message.
                ConstructorInfo ctor =
                    constructors
                    .Where(c => {
                        ParameterInfo[] parameters = c.GetParameters();
                        return parameters.Length == 1 && parameters[0].ParameterType.Equals(typeof(IController));
                    })
                    .FirstOrDefault();

                if(ctor != null)
                {
                    IInfo iinfo = (IInfo)ctor.Invoke(new object[] { this });
                    View.AddInfo(iinfo);
                }
                else
                {
                    ConstructorInfo defaultCtor =
                        constructors
                        .Where(c => c.GetParameters().Length == 0)
                        .FirstOrDefault();
                    if(defaultCtor != null)
                    {
                        IInfo iinfo = (IInfo)defaultCtor.Invoke(new object[] {});
                        View.AddInfo(iinfo);
                    }
                    else
                    {
                        Logger.Instance.DebugFormat("No usable constructor found for the class '{0}'. It won't be used.", info);
                    }
                }
            }
            // Sorting runs once, after every info has been added.
            View.SortInfos();

            IEnumerable<Type> operations =
                from assembly in assemblies
                from t in assembly.GetTypes()
                where t.IsClass && !t.IsAbstract
                where typeof(IOperation).IsAssignableFrom(t)
                select t;

            foreach (Type operation in operations)
            {
                Logger.Instance.DebugFormat("Adding Operation class '{0}' to the view.", operation.Name);
                // Without flags, GetConstructors returns the public instance constructors, the
                // same set the explicit flags select for infos.
                ConstructorInfo[] constructors = operation.GetConstructors();
                // Same choice as for infos. For example, QuitOperation has only the IController
                // constructor and gets this controller, while ChangePassword has only the implicit
                // parameterless one.
                ConstructorInfo ctor =
                    constructors
                    .Where(c =>
                    {
                        ParameterInfo[] parameters = c.GetParameters();
                        return parameters.Length == 1 && parameters[0].ParameterType.Equals(typeof(IController));
                    })
                    .FirstOrDefault();

                if(ctor != null)
                {
                    IOperation iop = (IOperation)ctor.Invoke(new object[] { this });
                    View.AddOperation(iop);
                }
                else
                {
                    ConstructorInfo defaultCtor =
                        constructors
                        .Where(c => c.GetParameters().Length == 0)
                        .FirstOrDefault();
                    if (defaultCtor != null)
                    {
                        IOperation iop = (IOperation)defaultCtor.Invoke(new object[] { });
                        View.AddOperation(iop);
                    }
                    else
                    {
                        Logger.Instance.DebugFormat("No usable constructor found for the class '{0}'. It won't be used.", operation);
                    }
                }

            }
            View.SortOperations();

            // The provider is registered and its default model made current before the handlers
            // below are attached, so any event the view raises during these calls reaches no
            // handler from this controller.
            SmartCardProvider cp = SmartCardProvider.Instance;
            View.AddModelProvider(cp);
            View.Model = cp.DefaultModel;

            View.OperationInvoked +=
                (sendingView, operationArgs) =>
                {
                    // Is the Controller itself responsible for this event?
                    if (sendingView != View)
                    {
                        // Events from any view other than the one this controller owns are
                        // rejected.
                        throw new ArgumentException("An event was received by an illegal view.");
                    }

                    IOperation operation = operationArgs.Operation;
                    Console.WriteLine("Executing {0}.", operation.Title);

                    // Dispatch by generic interface: controller operations such as QuitOperation
                    // get this controller, signature-unit operations get the view's current unit,
                    // and anything else is invoked with null.
                    if (operation is Content.Operation.IOperation<IController>)
                    {
                        ((Content.Operation.IOperation<IController>)operation).Invoke(this);
                    }
                    else
                    {
                        if (operation is Content.Operation.IOperation<Model.SignatureUnit.ISignatureUnit>)
                        {
                            // This goes through the object overload, which casts back to
                            // ISignatureUnit. Compatibility is not checked again in this handler.
                            operation.Invoke(View.CurrentSignatureUnit);
                        }
                        else
                        {
                            try
                            {
                                // Exceptions from operations that are neither kind are discarded,
                                // so the view update below still runs.
                                operation.Invoke(null);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // This is skipped when a controller or signature-unit operation throws,
                    // because those branches have no catch.
                    View.Update();
                };

            View.ModelProviderSelected +=
                (sendingView, providerArgs) =>
                {
                    // Is the Controller itself responsible for this event?
                    if (sendingView != View)
                    {
                        throw new ArgumentException("An event was received by an illegal view.");
                    }
                    IModelProvider provider = providerArgs.Provider;
                    // The format arguments are positional: {0} receives the current stack trace
                    // and {1} the provider title, or the text null.
                    View.ShowMessage("Provider '{1}' selected @{0}", Environment.StackTrace, provider == null ? "null" : provider.Title);
                    IModel selectedModel = null;

                    // The choice depends on how many names there are. With several, the user
                    // picks; with one, it is taken directly; with none, the model stays unchanged.
                    // For example, names a and b with the user picking index 1 load model b.
                    string[] modelNames = provider.ModelNames.ToArray<string>();
                    if (modelNames.Length > 1)
                    {
                        int selected = View.SelectFromList(provider.ModelNames);
                        // A negative index from the list means nothing was chosen, so the handler
                        // returns and the current model stays.
                        if(selected < 0)
                        {
                            View.ShowMessage("No model selected.");
                            return;
                        }
                        selectedModel = provider.GetModel(provider.ModelNames.ElementAt<string>(selected));
                    }
                    else if (modelNames.Length == 1)
                    {
                        selectedModel = provider.GetModel(modelNames.First<string>());
                    }
                    else
                    {
                        selectedModel = null;
                    }

                    // A null model, whether from GetModel or from an empty provider, leaves the
                    // current model in place.
                    if (selectedModel != null)
                    {
                        View.ShowMessage("Model {0} selected.", selectedModel.Description);
                        // Setting Model writes through to View.Model.
                        this.Model = selectedModel;
                        View.Update();
                    }
                };
        }

        #endregion

        #region handling
        /// <summary>
        /// Marks the entry thread as a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            try
            {
                // The using block disposes the controller, and with it the view, when Start
                // returns or throws.
                using (FenvoVo controller = new FenvoVo())
                {
                    controller.Start();
                }
            }
            catch(Exception e)
            {
                // The exception is logged and rethrown, so it still leaves Main unhandled.
                Logger.Instance.Debug("Unhandled Exception in Main.", e);
                throw;
            }
        }

        public void Start()
        {
            try
            {
                // When Run returns, Start returns to Main, which then disposes the controller.
                View.Run();
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Unhandled exception while running the view.", e);
                try
                {
                    // If this message can be shown, the exception is swallowed and Start returns
                    // normally. Only when showing it fails is the original exception rethrown.
                    View.ShowMessage("Sorry, something unexpected happened. I have to quit.");
                }
                catch
                {
                    throw e;
                }
            }
        }

        public void Quit()
        {
            Console.WriteLine("Quitting ...");
            // Environment.Exit below ends the process with code 0, so the view is disposed here
            // rather than left to Main's using block.
            View.Dispose();
            Logger.Instance.Debug("View disposed.");
            Environment.Exit(0);
        }
        #endregion

        #region properties
        /// <summary>
        /// The model is not stored here: reads and writes go straight to View.Model, so the
        /// controller and the view always agree on the current model.
        /// </summary>
        public Model.IModel Model
        {
            get
            {
                return View.Model;
            }
            set
            {
                View.Model = value;
            }
        }
        #endregion

        #region disposal
        public void Dispose()
        {
            Dispose(true);
            // After explicit disposal the finalizer is suppressed, since Dispose(false) would find
            // nothing left to do.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    // View is set to null once disposed, so the view object is released only once.
                    if (View != null)
                    {
                        View.Dispose();
                        View = null;
                    }
                }
            }
            // This is set even on the finalizer path, so a later Dispose(true) will not touch the
            // view.
            isDisposed = true;
        }
        #endregion
    }
}
