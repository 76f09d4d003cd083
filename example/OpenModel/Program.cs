/*
 * Opens a model file from the command line through AmeliaBridge and prints what it got back. The
 * path and an optional simulation id go into a Connection, which picks its bridge from the file
 * extension. The diagnostics tree is printed first, so the messages behind a failed open still
 * show. Each non-null section of the returned data is then printed as a title with a count,
 * followed by one indented line per item. The exit code is 2 for missing arguments, 1 when Open
 * gives null, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Mike1D.AmeliaBridge;
using LANNOLOR.Mike1D.ControlModule;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Mike1DDataAccess;

namespace OpenModel
{
    /// <summary>
    /// Does what the simulation engine does with the bridge: builds the connection, opens the model
    /// and prints what came back, one line per item.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: OpenModel <model.sqlite | project file> [SimulationID]");
                return 2;
            }

            // A relative argument is resolved against the current working directory, so the
            // FilePath always holds an absolute path.
            string path = Path.GetFullPath(args[0]);
            // The extension test ignores case, so "Model.SQLITE" gives the "sqlite" bridge. Any
            // other file, whatever its extension, gives "project".
            var connection = new Connection
            {
                BridgeName = path.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase) ? "sqlite" : "project",
                FilePath = new FilePath(path)
            };
            if (args.Length > 1)
            {
                // Only the second argument is used, as the SimulationID option. Any arguments
                // after it are ignored.
                connection.Options["SimulationID"] = args[1];
            }

            var diagnostics = new Diagnostics("OpenModel");
            Mike1DData data = new AmeliaBridge().Open(connection, diagnostics);
            // Diagnostics are printed before the null check, so the errors explaining a null
            // result still appear.
            PrintDiagnostics(diagnostics);
            if (data == null)
            {
                Console.WriteLine("Open returned null");
                return 1;
            }

            Console.WriteLine("model {0} scenario {1}: HD {2}, RR {3}, AD {4}, EL {5}, control {6}, LTS {7}",
                data.Id, data.ScenarioId, data.UseHD, data.UseRR, data.UseAD, data.UseEL, data.UseControlModule, data.UseHDLongTermStatistics);
            // The u format writes each time in sortable form with a trailing Z. It does not
            // convert the time to UTC.
            Console.WriteLine("simulation {0:u} to {1:u}, time step {2}", data.SimulationStart, data.SimulationEnd, data.TimeStepping.Type);
            if (data.Network != null)
            {
                // Each line starts with the item's runtime type name, so different node and reach
                // subclasses can be told apart.
                Print("nodes", data.Network.Nodes.Select(n => n.GetType().Name + " " + n.Id));
                Print("reaches", data.Network.Reaches.Select(r => r.GetType().Name + " " + r.LocationSpan.ID + " " + r.StartConnection.NodeId + " -> " + r.EndConnection.NodeId));
                Print("structures", data.Network.StructureCollection.Structures.Select(s => s.Type + " " + s.ID));
                Print("catchment connections", data.Network.CatchmentConnections.Select(c => c.CatchmentId + " -> " + c.NodeId));
            }
            if (data.CrossSections != null)
            {
                // A cross section line is its base type name, or nothing when there is no base,
                // followed by its global reach id. When GetGlobalReachId gives null, the location
                // id and chainage are used instead, or nothing when there is no location.
                Print("cross sections", data.CrossSections.Select(x => (x.BaseCrossSection == null ? "" : x.BaseCrossSection.GetType().Name) + " " +
                    (data.CrossSections.GetGlobalReachId(x) ?? (x.Location == null ? "" : x.Location.ID + " at " + x.Location.Chainage))));
            }
            if (data.BoundaryData != null)
            {
                Print("point source boundaries", data.BoundaryData.PointSourceBoundaries.Select(b => b.BoundaryID + " at " + string.Join(", ", b.NodeLocations)));
                Print("catchment source boundaries", data.BoundaryData.CatchmentSourceBoundaries.Select(b => b.CatchmentSourceBoundaryType + " on " + string.Join(", ", b.CatchmentIds)));
                Print("catchment component source boundaries", data.BoundaryData.CatchmentComponentSourceBoundaries.Select(b => string.Join(", ", b.CatchmentIds)));
                // Global sources are kept by type, so only the type names are listed, at most one
                // per type.
                Print("global source boundaries", data.BoundaryData.GlobalSources.Keys.Select(k => k.ToString()));
                Print("open source boundaries", data.BoundaryData.OpenSourceBoundaries.Select(b => b.OpenSourceBoundaryType + " at " + string.Join(", ", b.PointLocations.Select(l => l.ID))));
            }
            if (data.RainfallRunoffData != null)
            {
                Print("catchments", data.RainfallRunoffData.Catchments.Select(c => c.Type() + " " + c.Name));
                Print("RR hotstart files", data.RainfallRunoffData.Parameters.HotstartInfos.Select(h => h.FilePath.FullFilePath));
            }
            if (data.ADComponentData != null)
            {
                Print("AD components", data.ADComponentData.Components.Select(c => c.Id));
            }
            if (data.EcoLabData != null)
            {
                Print("EcoLab models", data.EcoLabData.Models.Select(m => m.Id));
            }
            if (data.ControlData != null)
            {
                // Each state machine prints as one line of its action ids joined by commas.
                // Actions that are ActionSet, including its subclasses, also show their value
                // expression text as "id = expression".
                Print("control state machines", data.ControlData.ControlStateMachines.Select(m => string.Join(", ", m.Actions.Select(a => a is ActionSet set ? a.Id + " = " + set.ValueExpression.Expression : a.Id))));
                Print("sensors", data.ControlData.Sensors.Select(s => s.Id));
            }
            if (data.LongTermStatistics != null)
            {
                LongTermStatisticsData lts = data.LongTermStatistics;
                // Either path may be null, and a null path prints as an empty name.
                Console.WriteLine("LTS job list {0} (generate {1}), results {2}", lts.JobListFilePath == null ? "" : lts.JobListFilePath.FileName, lts.GenerateLTSJobList, lts.ResultFilePath == null ? "" : lts.ResultFilePath.FileName);
                Console.WriteLine("LTS start conditions {0}, stop conditions {1}, runtime groups {2}, result items {3}",
                    lts.JobStartConditions.Count, lts.JobStopConditions.Count, lts.JobRuntimeStopConditionCollections.Count, lts.ResultSpecification.ResultSpecificationItems.Count);
            }
            // Each result file line gives its id, file name, storing frequency and frequency type.
            Print("result files", data.ResultSpecifications.Select(r => r.Id + " " + r.Connection.FilePath.FileName + " every " + r.StoringFrequency + " " + r.StoringFrequencyType));
            return 0;
        }

        /// <summary>
        /// The items are turned into a list once, so the count and the printed lines come from a
        /// single enumeration. An empty sequence prints only "title: 0".
        /// </summary>
        private static void Print(string title, IEnumerable<string> items)
        {
            List<string> lines = items.ToList();
            Console.WriteLine("{0}: {1}", title, lines.Count);
            foreach (string line in lines)
            {
                Console.WriteLine("  " + line);
            }
        }

        /// <summary>
        /// Walks the tree depth first: a node's errors, then its warnings, then each child in
        /// order. Every line carries the name of the node it came from. A node that is not a
        /// Diagnostics is skipped together with everything below it.
        /// </summary>
        private static void PrintDiagnostics(IDiagnostics diagnostics)
        {
            var node = diagnostics as Diagnostics;
            if (node == null)
            {
                return;
            }
            foreach (DiagnosticItem item in node.Errors)
            {
                Console.WriteLine("error   {0}: {1}", node.Name, Describe(item));
            }
            foreach (DiagnosticItem item in node.Warnings)
            {
                Console.WriteLine("warning {0}: {1}", node.Name, Describe(item));
            }
            foreach (IDiagnostics child in node.Children)
            {
                PrintDiagnostics(child);
            }
        }

        private static string Describe(DiagnosticItem item)
        {
            var itemId = item as DiagnosticItemID;
            // An item with an id prints as its id and arguments. For example, id
            // "MU_ERR_BoundaryTypeNotSupported" with arguments B1 and 4 gives
            // "MU_ERR_BoundaryTypeNotSupported(B1, 4)". Any other item prints its Message.
            return itemId == null ? item.Message : itemId.Id + "(" + string.Join(", ", itemId.Arguments) + ")";
        }
    }
}
