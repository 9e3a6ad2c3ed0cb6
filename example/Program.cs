using System;
using System.Linq;
using Torvano.CommonConfiguration;

// Reads Trade1CommonConfiguration.xml, which the build copies beside this program.
Console.WriteLine("Service: " + CommonConfigPooler.GetConfigValue("Service", "Name"));
Console.WriteLine("Port: " + CommonConfigPooler.GetInt32("Service", "Port"));
Console.WriteLine("Feeds: " + string.Join(", ", CommonConfigPooler.GetSections("Feeds").Select(feed => feed.GetConfigValue("name"))));
