using System;
using System.IO;
using Resto.Front.Api;

namespace SousChef.Tests
{
    /// <summary>Gives the plug-in's code a log and a data folder of its own for the rule tests.</summary>
    static class Context
    {
        class ConsoleLog : ILog, IIntegrationService
        {
            public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "souschef-tests-" + Guid.NewGuid())).FullName;
            public void Info(string message) => Console.WriteLine(message);
            public void Warn(string message) => Console.WriteLine(message);
            public void Error(string message) => Console.WriteLine(message);
            public void Error(string message, Exception exception) => Console.WriteLine(message + " " + exception);
            public string GetDataStorageDirectoryPath() => Folder;
        }

        public static void Init()
        {
            var host = new ConsoleLog();
            PluginContext.Log = host;
            PluginContext.Integration = host;
        }
    }
}
