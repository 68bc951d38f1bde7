using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;


namespace Content.Info
{
    /// <summary>
    /// Shows information about teh ElneRia
    /// </summary>
    public partial class AboutInfo : IInfo<Controller.IController>, IInfo, IInfoWithImage
    {
        /// <summary>
        /// Prirero Logo as base64 string
        /// </summary>
        public static string PrireroLogoB64 { get; }

        private Controller.IController Controller { get; set; }



        /// <summary>
        /// Erstellt Info mit dem übergebenen Controller
        /// </summary>
        /// <param name="controller"></param>
        [CLSCompliant(false)]
        public AboutInfo(Controller.IController controller)
        {
            Controller = controller;
        }

        /// <summary>
        /// Serialisiert Info
        /// Die Version wird aus der Assembly des übergebenen Objekts gelesen.
        /// </summary>
        /// <param name="informationObject"></param>
        /// <returns></returns>
        [CLSCompliant(false)]
        public string GetInformation(Controller.IController informationObject)
        {
            string title = string.Format("This is the ElneRia v{0}. (c) by Sample Vendor Ltd, 2016", informationObject.GetType().Assembly.GetName().Version.ToString(3));
            string tablestyle = "\ntable, tr, td { border:0px; border-style:none; }";
            // {0} is the title heading and {1} the style block. Literal braces in the template
            // would have to be doubled for string.Format.
            string info = string.Format(
                "<html>\n\t<head>\n\t\t<title></title>\n\t\t<style>\n\t\t\t{1}\n\t\t</style>\n\t</head>\n\t<body>\n\t\t<h3 align='center'>{0}</h3>\n\t</body>\n\t</html>",
                title, tablestyle);

            return info;
        }

        /// <summary>
        /// Überschrift des Inhaltsangabe-Eintrags
        /// </summary>
        public string Title => "About";

        /// <summary>
        ///Sortierung im Inhaltasverzeichnis (je kleiner Order-Wert, desto weiter oben)
        /// </summary>
        public int Order => 1;

        /// <summary>
        /// Prüft, ob das übergebene Objekt verarbeitet werden kann (immer der Fall)
        /// </summary>
        /// <param name="informationObject">Zu prüfendes Objekt</param>
        /// <returns>Immer true</returns>
        [CLSCompliant(false)]
        public bool IsCompatibleWith(Controller.IController informationObject)
        {
            return true;
        }

        #region Interfaces

        /// <summary>
        /// Liefert die Info für das Objekt, sonst für den eigenen Controller
        /// </summary>
        /// <param name="informationObject"></param>
        /// <returns></returns>
        public string GetInformation(object informationObject)
        {
            // Any object that is not an IController, including null, falls back to the controller
            // given at construction. If that is null too, GetInformation dereferences null and
            // throws.
            return GetInformation(informationObject as Controller.IController ?? Controller);
        }

        /// <summary>
        /// Pru:ft, ob das Objekt Verarbeitet werden kann
        /// </summary>
        /// <param name="informationObject"></param>
        /// <returns></returns>
        public bool IsCompatibleWith(object informationObject)
        {
            // Uses the same fallback as GetInformation; the result is always true whatever is
            // passed.
            return IsCompatibleWith(informationObject as Controller.IController ?? Controller);
        }

        /// <summary>
        /// Decodes the base64 logo again on every read, so each caller gets a new byte array.
        /// Throws if the logo string is null or not valid base64.
        /// </summary>
        public IEnumerable<byte> Image => Convert.FromBase64String(PrireroLogoB64);

        #endregion
    }
}
