/*
 * Shows the NiXnetDotNet wrapper in three independent stages, each in its own using block. First
 * it lists devices and their interfaces through NiXnetSystem. Then it walks a database's clusters,
 * ECUs, frames and signals through NiXnetDataBase. Last it opens an output and an input
 * single-point session on the same signal list and writes values that it reads back. The database
 * path is the one argument, or example.dbc.
 */
using System;
using NiXnetDotNet;

namespace NiXnetExample
{
    /// <summary>
    /// Lists the NI-XNET devices and interfaces, prints a database's clusters, ECUs, frames and
    /// signals, then writes two signals on CAN1 and reads them back on CAN2.
    /// Usage: NiXnetExample.exe [database.dbc]
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // A relative path such as example.dbc is resolved against the current working
            // directory.
            string database = args.Length > 0 ? args[0] : "example.dbc";

            // Disposing here releases the system handle before the database is opened.
            using (NiXnetSystem system = new NiXnetSystem())
            {
                foreach (NiXnetDevice device in system.ListDevices())
                {
                    Console.WriteLine("Device {0}, product number {1}", device, device.ProductNumber);
                    foreach (NiXnetInterface iface in device.Interfaces)
                        Console.WriteLine("  Interface {0}: number {1}, port {2}, {3}", iface, iface.Number, iface.PortNumber, iface.Protocol);
                }
            }

            using (NiXnetDataBase db = new NiXnetDataBase(database))
            {
                foreach (NiXnetCluster cluster in db.Clusters)
                {
                    Console.WriteLine("Cluster {0} ({1})", cluster, cluster.Protocol);
                    foreach (NiXnetEcu ecu in cluster.Ecus)
                        Console.WriteLine("  ECU {0}", ecu);
                    foreach (NiXnetFrame frame in cluster.Frames)
                    {
                        Console.WriteLine("  Frame {0}, identifier {1}", frame, frame.Identifier);
                        // The unique name is printed rather than ToString, so each signal shows
                        // its qualified form.
                        foreach (NiXnetSignal signal in frame.Signals)
                            Console.WriteLine("    Signal {0}: start bit {1}, {2} bits, factor {3}, offset {4}, unit {5}",
                                signal.UniqueName, signal.StartBit, signal.NumberOfBits, signal.ScalingFactor, signal.ScalingOffset, signal.Unit);
                    }
                }
            }

            string[] signals = { "EngineData.Speed", "EngineData.Temperature" };
            // Both sessions use the same signal list in the same order, which is what lets
            // values[i] pair with signals[i] below. The using statements dispose input first, then
            // output.
            using (NiXnetSession output = new NiXnetSession(database, "", signals, "CAN1", NiXnetMode.SignalOutSinglePoint))
            using (NiXnetSession input = new NiXnetSession(database, "", signals, "CAN2", NiXnetMode.SignalInSinglePoint))
            {
                // Values follow the list order: 72.5 goes to Speed and -5.0 to Temperature.
                output.WriteSignalSinglePoint(new[] { 72.5, -5.0 });
                // Each tuple also carries a timestamp in Item2, which this example does not print.
                Tuple<Double, DateTime>[] values = input.ReadSignalSinglePoint();
                for (int i = 0; i < values.Length; i++)
                    Console.WriteLine("Read on CAN2: {0} = {1}", signals[i], values[i].Item1);
            }
        }
    }
}
