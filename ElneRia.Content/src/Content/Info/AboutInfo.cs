using System;
using System.Collections.Generic;
using System.Reflection;

namespace Content.Info
{
    /// <summary>
    /// Provides general information about ElneRia
    /// </summary>
    public partial class AboutInfo : IInfo<Controller.IController>, IInfoWithImage
    {
        private Controller.IController Controller
        {
            get;
            set;
        }

        public static String PrireroLogoB64
        {
            get
            {
                return @"iVBORw0KGgoAAAANSUhEUgAAAGsAAAA5CAYAAAAx+dXwAAAAaklEQVR42u3RMQ0AAAzDsPIn3TLYP8mBEKd6UyyAJViwBEuwYAmWYMESLMGCJViCBUuwBAuWYAkWLMESLFiCJViwBEuwYAmWYMESLMGCJViCBUuwBAuWYAkWLMESLFiCJViwBEuwYAmWzgb1evI3joDJ5AAAAABJRU5ErkJggg==";
            }
        }
        public IEnumerable<byte> Image
        {
            get
            {
                // The embedded logo is decoded again on every access, giving a new byte array each
                // time.
                return Convert.FromBase64String(PrireroLogoB64);
            }
        }
        public string InfoString(Controller.IController informationObject)
        {
            var assembly = Assembly.GetEntryAssembly();
            // The attributes come from the entry assembly, meaning the program that was started,
            // not the assembly holding this class. Both attributes must be present there, since
            // they are dereferenced below without a check.
            AssemblyProductAttribute product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute), false);
            AssemblyCopyrightAttribute copyright = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute), false);

            return String.Format("This is the {0} v{1}. {2}",
                product.Product,
                assembly.GetName().Version.ToString(3),
                copyright.Copyright
            );
        }
        public string GetInformation(Controller.IController informationObject)
        {
            var borderlessDivStyle = "\ntable, tr, td { border:0px; border-style:none; }";

            // The CSS is passed in as argument {1} rather than written into the template, because
            // its literal braces would otherwise be read by String.Format as placeholders.
            return String.Format(@"<html>
	<head>
		<title></title>
		<style>
			{1}
		</style>
	</head>
	<body>
		<h3 align='center'>{0}</h3>
	</body>
	</html>", InfoString(informationObject), borderlessDivStyle);
        }

        /// <summary>
        /// The title of this information object
        /// </summary>
        public string Title
        {
            get { return "About"; }
        }

        /// <summary>
        /// Provides order to sort this information object
        /// </summary>
        /// The order of the information object, starting at 0 
        public int Order
        {
            get { return 1; }
        }

        /// <summary>
        /// Detects whether the provided controller is compatible with the Controller
        /// used for this Class' initialization
        /// </summary>
        /// <param name="informationObject">Controller to check</param>
        /// <returns>True if the provided controller is compatible with the initial one</returns>
        public bool IsCompatibleWith(Controller.IController informationObject)
        {
            // Every controller is accepted, so this always returns true.
            return true;
        }

        /// <summary>
        /// Provides Information about the Client usually as HTML Code to be displayed to the User
        /// </summary>
        /// <param name="informationObject">Controller to provide information for</param>
        /// <returns>Information as HTML Code</returns>
        public string GetInformation(object informationObject)
        {
            // A null argument, or one that is not a controller, falls back to the controller given
            // at construction.
            var c = informationObject as Controller.IController;
            if (c == null)
            {
                return GetInformation(this.Controller);
            }
            else
            {
                return GetInformation(c);
            }
        }

        /// <summary>
        /// Detects whether the provided controller is compatible with the Controller
        /// used for this Class' initialization
        /// </summary>
        /// <param name="informationObject">Controller to check</param>
        /// <returns>True if the provided controller is compatible with the initial one</returns>
        public bool IsCompatibleWith(object informationObject)
        {
            // As in GetInformation, a null or non-controller argument is checked through the
            // stored controller instead.
            var c = informationObject as Controller.IController;
            if (c == null)
            {
                return IsCompatibleWith(this.Controller);
            }
            else
            {
                return IsCompatibleWith(c);
            }
        }

        /// <summary>
        /// Constructs an Information Object providing Information about the Client
        /// </summary>
        /// <param name="controller">Controller to provide information for</param>
        public AboutInfo(Controller.IController controller)
        {
            // Used only as the fallback for the object overloads.
            this.Controller = controller;
        }
    }
}
