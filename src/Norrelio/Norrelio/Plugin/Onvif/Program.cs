/*
 * Console probe that loads Onvif.Core from a fixed path and prints the type and name of each
 * public property of its Account class, printing any exception instead.
 */
using System;
using System.Reflection;

class Program
{
    static void Main()
    {
        try
        {
            Assembly onvifClient = Assembly.LoadFrom(@"d:\Projects\Norrelio\Norrelio.Plugin.Onvif\bin\Debug\net8.0-windows\Onvif.Core.dll");
            Type accountType = onvifClient.GetType("Onvif.Core.Client.Camera.Account");
            Console.WriteLine("Account properties:");
            foreach (var prop in accountType.GetProperties())
            {
                Console.WriteLine(prop.PropertyType.Name + " " + prop.Name);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }
}
