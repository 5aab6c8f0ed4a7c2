/*
 * Entry point that the front API loads. The constructor reads the assembly GUID into the shared
 * AssemblyId and installs process-wide handlers that log unhandled exceptions and unobserved task
 * exceptions. It then creates the menu button, the SuChiefObserver and the RPC server. These three
 * are pushed onto a stack that Dispose unwinds in reverse, so the server is released first and the
 * observer last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;

namespace LormeDor.Front.Plugins.SousChef
{
    [PluginLicenseModuleId(21016318)]
    public sealed class SousChefPlugin : IFrontPlugin
    {
        /// <summary>
        /// Static and public, so it is shared by the whole plugin. It stays Guid.Empty when the
        /// GUID attribute text does not parse; in that case an error message is shown, but loading
        /// continues.
        /// </summary>
        public static Guid AssemblyId;

        readonly Transport.RPCServer _server;

        readonly Stack<IDisposable> _subscriptions = new Stack<IDisposable>();

        public SousChefPlugin()
        {
            var assemblyId = Assembly.GetExecutingAssembly()
                                     .GetCustomAttribute<GuidAttribute>()
                                     .Value;

            PluginContext.Log.Info("assemblyId - " + assemblyId);
            if (!Guid.TryParse(assemblyId, out AssemblyId))
                PluginContext.Operations.AddErrorMessage("Failed loading - please, contact support",
                                                         "SousChefPlugin");

            var terminal = PluginContext.Operations.GetHostTerminal();

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Handle is given a predicate that always returns true, which marks every inner
            // exception as handled, so nothing is rethrown after logging.
            TaskScheduler.UnobservedTaskException += delegate(object sender, UnobservedTaskExceptionEventArgs eventArgs)
            {
                // Mark exception as handled.
                eventArgs.SetObserved();

                // Handle each aggregated exception.
                eventArgs.Exception.Handle(exception =>
                {
                    PluginContext.Log.Error($"Exception type: {exception.GetType()}", exception);
                    return true;
                });
            };

            var btn = new Buttons();
            var so = new iiko.SuChiefObserver();
            _server = new Transport.RPCServer();

            _subscriptions.Push(so);
            _subscriptions.Push(btn);
            _subscriptions.Push(_server);
        }

        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            PluginContext.Log.Error("Application_ThreadException", e.Exception);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exception = (Exception) e.ExceptionObject;
            PluginContext.Log.Error("CurrentDomain_UnhandledException", exception);
        }

        public void Dispose()
        {
            // Each item is popped before it is disposed, so one that throws RemotingException is
            // still removed and the loop moves on. Any other exception ends Dispose early.
            while (_subscriptions.Any())
            {
                var subscription = _subscriptions.Pop();
                try
                {
                    subscription.Dispose();
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                    // Unable to dispose FrontApi-provided object
                }
            }

            PluginContext.Log.Info("SousChef Plugin stopped");
        }
    }
}
