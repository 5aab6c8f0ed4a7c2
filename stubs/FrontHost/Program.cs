// Stand-in front host program: does the host's part for the plug-in and reads typed commands until `quit`.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FrontHost
{
    static class Program
    {
        const string Commands = "commands: order TABLE PRODUCT AMOUNT [PRODUCT AMOUNT ...] | cook N | open N | main | close N | delete N | menu CAPTION | session | show | quit";

        /// <summary>Usage: FrontHost.exe PLUGIN.dll; the plug-in's settings come from this program's config (userSettings).</summary>
        static void Main(string[] args)
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var host = new Host(Path.Combine(baseDirectory, "restaurant.json"), Path.Combine(baseDirectory, "data"));
            // Mono ignores an exe config's userSettings for the plug-in's own Settings, so the host hands them on.
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("userSettings/LormeDor.Front.Plugins.SousChef.Properties.Settings");
            var settings = section.Settings.Cast<SettingElement>().ToDictionary(s => s.Name, s => s.Value.ValueXml.InnerText);
            host.Start(Assembly.LoadFrom(args[0]), settings);
            Console.WriteLine(Commands);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (words.FirstOrDefault())
                    {
                        case null:
                            break;
                        case "order":
                            var items = Enumerable.Range(0, (words.Length - 2) / 2)
                                .Select(i => (words[2 + 2 * i], decimal.Parse(words[3 + 2 * i]))).ToArray();
                            Console.WriteLine("order " + host.NewOrder(int.Parse(words[1]), items).Number);
                            break;
                        case "cook": host.Cook(int.Parse(words[1])); break;
                        case "open": host.Open(int.Parse(words[1])); break;
                        case "main": host.MainScreen(); break;
                        case "close": host.Close(int.Parse(words[1])); break;
                        case "delete": host.Delete(int.Parse(words[1])); break;
                        case "menu": host.Menu(line.Trim().Substring(4).Trim()); break;
                        case "session": host.CloseCafeSession(); break;
                        case "show": Console.Write(host.Show()); break;
                        default: Console.WriteLine(Commands); break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("[host] " + e.Message);
                }
            }
            host.Stop();
        }
    }
}
