using System.ServiceProcess;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class ServiceControllerWrapper : IServiceController
    {
        private readonly ServiceController innerController = new ServiceController();

        public string ServiceName
        {
            get => innerController.ServiceName;
            set => innerController.ServiceName = value;
        }

        /// <summary>
        /// Current status, read from the service control manager each time.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                innerController.Refresh();
                return innerController.Status;
            }
        }

        public void Dispose()
        {
            innerController.Dispose();
        }
    }
}
