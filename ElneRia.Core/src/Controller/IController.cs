using Model;
using View;

namespace Controller
{
    /// <summary>
    /// Controller sollen für die Steuerung zwischen Model (der Kern der Applikation) und View. </br>
    /// Durch Nutzung des Interfaces ist die Applikation in Zukunft einfach auf eine andere Technologie (WPF, Web, ...) </br>
    /// anpassbar zu machen.
    /// </summary>
    public interface IController
    {
        /// <summary>
        /// Write-only, so the controller can be given a model without exposing it.
        /// </summary>
        Model.IModel Model
        { 
            set;
        }

        IView View { get; }

        /// <summary>
        /// Start and Quit mark the application's lifetime.
        /// </summary>
        void Start();
        void Quit();
    }
}
