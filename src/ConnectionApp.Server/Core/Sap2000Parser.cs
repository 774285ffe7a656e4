/*
 * Turns six uploaded CSV exports from a SAP2000 model into analytical elements, physical elements
 * and member forces for one project. ParseFiles reads each file into the protected raw lists, then
 * calls RemoveAllData and CreateAllData from the base class. CreateAnalyticalElements fills
 * analyticalElements from rawBeams, rawSections, rawAngles and rawReleases. CreatePhysicalElements
 * reads that list and rawNodes, so it must run after it, and CreateMemberForces needs both element
 * lists and rawForces. Every parse method logs and rethrows, so any failure while reading a file
 * ends the whole import.
 */
using ConnectionApp.Server.Models.Data;
using ConnectionApp.Server.Models.Tables;
using Microsoft.AspNetCore.Http;

namespace ConnectionApp.Server.Core
{
    public class Sap2000Parser : BaseParser
    {
        /// <summary>
        /// Rows of the section file, one dictionary per CSV row keyed by column header;
        /// CreateAnalyticalElements looks rows up by "Frame" and reads "AnalSect" and "MatProp"
        /// from them.
        /// </summary>
        protected List<Dictionary<string, string>> rawSections = new List<Dictionary<string, string>>();

        public Sap2000Parser(string projectId, Microsoft.Extensions.Logging.ILogger logger, IDataService dataService, IServiceProvider serviceProvider) : base(projectId, logger, dataService, serviceProvider)
        {
        }

        public override async Task ParseFiles(List<IFormFile> files)
        {
            try
            {
                // Files are picked by position, not by name, so callers must upload them in this
                // order: index 0 frames, 1 forces, 2 beta angles, 3 releases, 4 sections, 5
                // joints; anything past index 5 is ignored.
                if (files.Count < 6)
                    throw new ArgumentException("There are not enough files to process. 6 files were expected.");

                // Each parser clears its own raw list first, so a second call replaces data
                // instead of appending; the parsers do not read each other's lists, so what
                // matters is only that all six are filled before RemoveAllData and CreateAllData
                // run.
                await ParseSection(files[4]);
                await ParseNodes(files[5]);
                await ParseBeams(files[0]);
                await ParseForces(files[1]);
                await ParseBetaAngles(files[2]);
                await ParseReleases(files[3]);
                await RemoveAllData();
                await CreateAllData();
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the original exception with its stack trace after
                // logging.
                LogError(ex, ex.Message);
                throw;
            }
        }

        private async Task ParseSection(IFormFile file)
        {
            try
            {
                rawSections.Clear();
                var csvReader = new CsvReader();
                // Each data row comes back as a dictionary keyed by column header, which is why
                // the fields below are read by the SAP2000 column names; a missing column makes
                // the indexer throw and aborts the import.
                var csvData = await csvReader.ReadAsync(file, new List<int> { 0, 2 });

                rawSections.AddRange(csvData.Data);
            }
            catch (Exception ex)
            {
                LogError(ex, ex.Message);
                throw;
            }
        }
        private async Task ParseNodes(IFormFile file)
        {
            try
            {
                rawNodes.Clear();
                var csvReader = new CsvReader();
                var csvData = await csvReader.ReadAsync(file, new List<int> { 0, 2 });

                foreach (var node in csvData.Data)
                {
                    // The file's Z column is stored as Y and its Y column as Z, so every later use
                    // of NodeInfo, such as dy and dz in CreatePhysicalElements, sees those two
                    // axes swapped relative to the CSV.
                    rawNodes.Add(new NodeInfo
                    {
                        Node = ParseInt(node["Joint"]),
                        X = ParseFloat(node["XorR"]),
                        Y = ParseFloat(node["Z"]),
                        Z = ParseFloat(node["Y"]),
                    });
                }
            }
            catch (Exception ex)
            {
                LogError(ex, ex.Message);
                throw;
            }
        }

        private async Task ParseBeams(IFormFile file)
        {
            try
            {
                rawBeams.Clear();
                var csvReader = new CsvReader();
                var csvData = await csvReader.ReadAsync(file, new List<int> { 0, 2 });

                foreach (var beam in csvData.Data)
                {
                    // Section and material are left empty here; CreateAnalyticalElements fills
                    // them from rawSections by matching the frame number.
                    rawBeams.Add(new BeamInfo
                    {
                        Item = ParseInt(beam["Frame"]),
                        NodeA = ParseInt(beam["JointI"]),
                        NodeB = ParseInt(beam["JointJ"]),
                        Sec = "",
                        Material = "",
                        Length = ParseFloat(beam["Length"]),
                    });
                }
            }
            catch (Exception ex)
            {
                LogError(ex, ex.Message);
                throw;
            }
        }

        private async Task ParseBetaAngles(IFormFile file)
        {
            try
            {
                rawAngles.Clear();
                var csvReader = new CsvReader();
                var csvData = await csvReader.ReadAsync(file, new List<int> { 0, 2 });

                foreach (var beam in csvData.Data)
                {
                    // One angle per row; if a frame appears in more than one row, only the first
                    // is used later, because CreateAnalyticalElements looks it up with List.Find.
                    rawAngles.Add(new BetaAngleInfo
                    {
                        Item = ParseInt(beam["Frame"]),
                        BetaAngle = ParseFloat(beam["Angle"]),
                    });
                }

            }
            catch (Exception ex)
            {
                LogError(ex, ex.Message);
                throw;
            }
        }


        private async Task ParseReleases(IFormFile file)
        {
            try
            {
                rawReleases.Clear();
                var csvReader = new CsvReader();
                var csvData = await csvReader.ReadAsync(file, new List<int> { 0, 2 });

                foreach (var release in csvData.Data)
                {
                    // Release rows stay as raw dictionaries because CreatePhysicalElements reads
                    // the end flags PI, M2I, M3I, PJ, M2J and M3J straight from these column
                    // names.
                    rawReleases.Add(release);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, ex.Message);
                throw;
            }
        }

        private async Task ParseForces(IFormFile file)
        {
            try
            {
                rawForces.Clear();
                var csvReader = new CsvReader();
                var csvData = await csvReader.ReadAsync(file, new List<int> { 0, 2 });

                // Groups every station of a frame so each row can be compared with that frame's
                // lowest and highest station; the grouping spans all load cases together.
                var stations = csvData.Data.ToLookup(d => d["Frame"], d => ParseFloat(d["Station"]));

                foreach (var force in csvData.Data)
                {
                    var startEnd = "M";
                    var station = ParseFloat(force["Station"]);
                    // Rows at the lowest station become "S", at the highest "E", all others "M";
                    // for stations 0, 1.5 and 3 the rows become S, M and E. With a single station
                    // min equals max and the rows are tagged "S", since that test comes first.
                    // Exact equality works because both sides come from ParseFloat of the same
                    // text.
                    if (station == stations[force["Frame"]].Min())
                        startEnd = "S";
                    else if (station == stations[force["Frame"]].Max())
                        startEnd = "E";
                    else
                        startEnd = "M";

                    // AnalyticalId and PhysicalId start empty and Analytical holds the frame
                    // number; CreateMemberForces later fills the ids, Physical and Node on these
                    // same objects.
                    rawForces.Add(new MemberForceInfo
                    {
                        ProjectId = projectId,
                        AnalyticalId = string.Empty,
                        PhysicalId = string.Empty,
                        Analytical = ParseInt(force["Frame"]),
                        LoadCase = force["OutputCase"],
                        StartEnd = startEnd,
                        N = ParseFloat(force["P"]),
                        Fy = ParseFloat(force["V2"]),
                        Fz = ParseFloat(force["V3"]),
                        Mx = ParseFloat(force["T"]),
                        My = ParseFloat(force["M2"]),
                        Mz = ParseFloat(force["M3"]),
                        Ry = 0,
                        Rz = 0,
                        Mw = 0
                    });
                }
            }
            catch (Exception ex)
            {
                LogError(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds one analytical element per raw frame and writes them all through
        /// DataService.CreateMultipleTranAsync before returning the list, which
        /// CreatePhysicalElements and CreateMemberForces then reuse.
        /// </summary>
        public override async Task<List<AnalyticalElementInfo?>> CreateAnalyticalElements()
        {
            analyticalElements.Clear();

            foreach (var element in rawBeams)
            {
                // Matching is by frame number: a frame with no angle row gets BetaAngle 0, one
                // with no section row gets empty Profile and Material, and one with no release row
                // gets an empty release dictionary.
                var betaAngle = rawAngles.Find(ba => ba.Item == element.Item);
                var release = FindDicInListByKey(rawReleases, "Frame", element.Item.ToString());
                var section = FindDicInListByKey(rawSections, "Frame", element.Item.ToString());


                analyticalElements.Add(new AnalyticalElementInfo
                {
                    ProjectId = projectId,
                    Item = element.Item,
                    NodeStart = element.NodeA,
                    NodeEnd = element.NodeB,
                    Profile = section != null ? section["AnalSect"] : "",
                    Material = section != null ? section["MatProp"] : "",
                    Length = element.Length,
                    Release = release ?? new Dictionary<string, string>(),
                    BetaAngle = betaAngle != null ? betaAngle.BetaAngle : 0
                });
            }
            await this.DataService.CreateMultipleTranAsync(analyticalElements);

            return analyticalElements;
        }

        /// <summary>
        /// Creates one physical element per analytical element, each spanning exactly one frame,
        /// then links each end to a main element meeting at that joint and sets pinned end
        /// conditions from the release flags.
        /// </summary>
        public override async Task<List<PhysicalElementInfo?>> CreatePhysicalElements()
        {

            physicalElements.Clear();

            for (int i = 0; i < analyticalElements.Count; i++)
            {
                var analyticalElement = analyticalElements[i];
                var nodeStart = rawNodes.FirstOrDefault(n => n.Node == analyticalElement.NodeStart);
                var nodeEnd = rawNodes.FirstOrDefault(n => n.Node == analyticalElement.NodeEnd);

                // Frames whose start or end joint is missing from rawNodes get no physical
                // element, so their forces are also left out by CreateMemberForces.
                if (nodeStart != null && nodeEnd != null)
                {
                    var dx = nodeEnd.X - nodeStart.X;
                    var dy = nodeEnd.Y - nodeStart.Y;
                    var dz = nodeEnd.Z - nodeStart.Z;
                    
                    // Deltas are rounded to two decimals before classification, so a coordinate
                    // difference of 0.004 counts as 0.
                    var type = DetermineElementType(Math.Round(dx, 2), Math.Round(dy, 2), Math.Round(dz, 2));

                    physicalElements.Add(new PhysicalElementInfo
                    {
                        ProjectId = projectId,
                        PhysicalElement = analyticalElement.Item,
                        Profile = analyticalElement.Profile,
                        Length = analyticalElement.Length,
                        Material = analyticalElement.Material,
                        NamePhysical = type,
                        StartAnalytical = analyticalElement.Item,
                        EndAnalytical = analyticalElement.Item,
                        AllAnalyticals = new List<int> { analyticalElement.Item },
                    });
                }
            }
            // This second pass runs only after every physical element exists, because
            // FindMainPhysicalElement searches the complete list; StartAnalytical and
            // EndAnalytical are the same frame, so both lookups find the same analytical element.
            foreach (var physicalElement in physicalElements)
            {
                var startAnalyticalElement = analyticalElements.FirstOrDefault(ae => ae.Item == physicalElement.StartAnalytical);
                var endAnalyticalElement = analyticalElements.FirstOrDefault(ae => ae.Item == physicalElement.EndAnalytical);

                if (startAnalyticalElement != null && endAnalyticalElement != null)
                {
                    var nodeStart = rawNodes.FirstOrDefault(n => n.Node == startAnalyticalElement.NodeStart);
                    var nodeEnd = rawNodes.FirstOrDefault(n => n.Node == endAnalyticalElement.NodeEnd);

                    if (nodeStart != null && nodeEnd != null)
                    {
                        // The element being processed also touches this joint, so it is itself a
                        // candidate and can be returned as its own main element when it ranks
                        // first.
                        var startMainPhysicalElement = FindMainPhysicalElement(physicalElements, nodeStart.Node, analyticalElements);
                        if (startMainPhysicalElement != null)
                        {
                            physicalElement.StartMainPhysical = startMainPhysicalElement.PhysicalElement;
                            physicalElement.StartMainName = startMainPhysicalElement.NamePhysical;
                            physicalElement.StartMainProfile = startMainPhysicalElement.Profile;

                            var releaseDic = rawReleases.FirstOrDefault(r => r.ContainsKey("Frame") && r["Frame"] == physicalElement.StartAnalytical.ToString());
                            if (releaseDic != null)
                            {
                                bool momentReleased = (releaseDic.ContainsKey("M2I") && releaseDic["M2I"] == "Yes") ||
                                                      (releaseDic.ContainsKey("M3I") && releaseDic["M3I"] == "Yes");

                                bool axialReleased = releaseDic.ContainsKey("PI") && releaseDic["PI"] == "Yes";

                                if (momentReleased)
                                {
                                    physicalElement.StartCondition = "P"; //Pinned
                                    if (axialReleased)
                                        physicalElement.StartCondition = "Pz";
                                }
                            }
                        }

                        var endMainPhysicalElement = FindMainPhysicalElement(physicalElements, nodeEnd.Node, analyticalElements);
                        if (endMainPhysicalElement != null)
                        {
                            physicalElement.EndMainPhysical = endMainPhysicalElement.PhysicalElement;
                            physicalElement.EndMainName = endMainPhysicalElement.NamePhysical;
                            physicalElement.EndMainProfile = endMainPhysicalElement.Profile;

                            var releaseDic = rawReleases.FirstOrDefault(r => r.ContainsKey("Frame") && r["Frame"] == physicalElement.EndAnalytical.ToString());
                            if (releaseDic != null)
                            {
                                // Same rule for end J: M2J or M3J gives "P", and PJ as well gives
                                // "Pz".
                                bool momentReleased = (releaseDic.ContainsKey("M2J") && releaseDic["M2J"] == "Yes") ||
                                                      (releaseDic.ContainsKey("M3J") && releaseDic["M3J"] == "Yes");

                                bool axialReleased = releaseDic.ContainsKey("PJ") && releaseDic["PJ"] == "Yes";

                                if (momentReleased)
                                {
                                    physicalElement.EndCondition = "P"; //Pinned
                                    if (axialReleased)
                                        physicalElement.EndCondition = "Pz";
                                }
                            }
                        }

                    }
                }
            }

            return physicalElements;
        }

        /// <summary>
        /// Keeps only the end-station forces, tagged "S" or "E", for each physical element,
        /// attaches element ids and the joint number, and writes them through
        /// DataService.CreateMultipleTranAsync.
        /// </summary>
        public override async Task<List<MemberForceInfo>> CreateMemberForces()
        {
            memberForces.Clear();

            foreach (var physicalElement in physicalElements)
            {
                // First throws if no analytical element has this frame number; every physical
                // element was built from one, so this holds while both lists come from the same
                // run.
                var analytical = analyticalElements.First(ae => ae.Item == physicalElement.StartAnalytical);
                foreach (var force in rawForces.Where(rf => rf.Analytical == analytical.Item && rf.StartEnd != "M"))
                {
                    // These MemberForceInfo objects are the ones held in rawForces, so the
                    // assignments change rawForces as well.
                    force.PhysicalId = physicalElement.Id;
                    force.Physical = physicalElement.PhysicalElement;
                    force.AnalyticalId = analytical.Id;
                    // "S" rows get the frame's start joint and "E" rows its end joint; for a
                    // single-station frame every row is "S" and lands on the start joint.
                    force.Node = force.StartEnd == "S" ? analytical.NodeStart : analytical.NodeEnd;
                    memberForces.Add(force);
                }
            }

            await DataService.CreateMultipleTranAsync(memberForces);

            return memberForces;
        }

        /// <summary>
        /// Returns the highest-ranking physical element at the joint: the first Column, else the
        /// first Beam, else the first H-Brace or V-Brace, in list order, or null. An element is at
        /// the joint if either end of its start or end frame is that joint; with a Beam and two
        /// Columns there, the Column listed first wins.
        /// </summary>
        private PhysicalElementInfo? FindMainPhysicalElement(List<PhysicalElementInfo?> physicalElements, int node, List<AnalyticalElementInfo?> analyticalElements)
        {
            var matchingElements = physicalElements.Where(pe =>
            {
                var startAnalyticalElement = analyticalElements.FirstOrDefault(ae => ae.Item == pe.StartAnalytical);
                var endAnalyticalElement = analyticalElements.FirstOrDefault(ae => ae.Item == pe.EndAnalytical);

                return (startAnalyticalElement != null && startAnalyticalElement.NodeStart == node) ||
                       (startAnalyticalElement != null && startAnalyticalElement.NodeEnd == node) ||
                       (endAnalyticalElement != null && endAnalyticalElement.NodeStart == node) ||
                       (endAnalyticalElement != null && endAnalyticalElement.NodeEnd == node);
            }).ToList();

            var columnElement = matchingElements.FirstOrDefault(te => te.NamePhysical == "Column");
            if (columnElement != null)
                return columnElement;

            var beamElement = matchingElements.FirstOrDefault(te => te.NamePhysical == "Beam");
            if (beamElement != null)
                return beamElement;

            var braceElement = matchingElements.FirstOrDefault(te => te.NamePhysical == "H-Brace" || te.NamePhysical == "V-Brace");
            if (braceElement != null)
                return braceElement;

            return null;
        }
    }
}
