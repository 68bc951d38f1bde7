/*
 * Exit operation that asks a controller to quit. It is always compatible, and the controller given
 * at construction is used when Invoke receives something other than a controller.
 */
namespace Content.Operation
{
    public class QuitOperation : IOperation<Controller.IController>
    {
        private Controller.IController Controller {get; set;}

        public QuitOperation(Controller.IController controller)
        {
            this.Controller = controller;
        }

        public void Invoke(object arg)
        {
            Controller.IController controller = arg as Controller.IController;
            // A null or non-controller argument falls back to the controller passed to the
            // constructor. FenvoVo supplies itself there, because it prefers a constructor taking
            // one IController.
            if (controller == null)
            {
                Invoke(this.Controller);
            }
            else
            {
                Invoke(controller);
            }
        }

        public void Invoke(Controller.IController arg)
        {
            arg.Quit();
        }
        
        public string Title
        {
            get { return "Exit"; }
        }

        public int Order
        {
	        get 
	        {
                return 1;
	        }
        }


        public bool IsCompatibleWith(object arg)
        {
            return IsCompatibleWith((Controller.IController)arg);
        }

        public bool IsCompatibleWith(Controller.IController arg)
        {
            return true;
        }
    }
}
