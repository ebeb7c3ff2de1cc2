/*
 * Example for the README: opens a Device on the Path given on the command line (host:port over
 * TCP, or a serial port's path that starts with /) and prints the register's clock, its fiscal
 * storage state and its network settings.
 *
 * dotnet run --project examples/BrataFen.Example -- 127.0.0.1:PORT
 */
using System;
using BrataFen;
using BrataFen.Commands;
using BrataFen.Configuration;

namespace BrataFen.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = new ConnectionOptions
            {
                Type = args[0].StartsWith("/") ? ConnectionType.Serial : ConnectionType.Network,
                Path = args[0],
            };

            using (var device = new Device(options))
            {
                device.Open();

                Console.WriteLine($"Время ККТ: {device.GetDateTime():dd.MM.yyyy HH:mm:ss}");

                var storage = device.GetFiscalStorageSettings();
                Console.WriteLine($"ФН {storage.Id}: {storage.State}, смена открыта: {storage.IsShiftOpened}, предупреждения: {storage.Alerts}");

                var network = device.GetNetworkSettings();
                Console.WriteLine($"Сеть: {network.Address}:{network.Port}, маска {network.SubnetMask}, шлюз {network.GatewayAddress}, DNS {network.DnsAddress}");
            }
        }
    }
}
