/*
 * Turns seven uploaded CSV exports into the parser's working lists, then rebuilds the project's
 * stored data from them. ParseFiles reads the files by position into rawBeams, rawAngles,
 * rawForces, rawNodes, rawReleases and rawBlockGroups. It writes the section table straight to the
 * project record, then calls RemoveAllData and CreateAllData. The Create overrides turn those
 * lists into analytical elements, physical-element conditions and member forces. CreateCondition
 * and CreateMemberForces look elements up in analyticalElements, so CreateAnalyticalElements has
 * to run first. LoadCaseRanges must be set before ParseFiles, even if only to an empty array,
 * because the force step reads its length.
 */
using ConnectionApp.Server.Models.Data;
using ConnectionApp.Server.Models.Tables;

namespace ConnectionApp.Server.Core
{
    public class StaadParser : BaseParser
    {
        public StaadParser(string projectId, ILogger logger, IDataService dataService, IServiceProvider serviceProvider)
          : base(projectId, logger, dataService, serviceProvider)
        {
        }

        /// <summary>
        /// These are inclusive load-case number ranges that decide which force rows are kept; an
        /// empty array keeps every row.
        /// </summary>
        public LoadCaseRange[] LoadCaseRanges { get; set; }

        public async override Task ParseFiles(List<IFormFile> files)
        {
            try
            {
                // Files are taken by position: 0 beams, 1 beta angles, 2 forces, 3 nodes, 4
                // releases, 5 block groups, 6 section properties. Any file after the seventh is
                // ignored.
                if (files == null || files.Count < 7)
                {
                    throw new ArgumentException("There are not enough files to process. 7 files were expected.");
                }

                await ParseBeams(files[0]);

                await ParseBetaAngles(files[1]);

                await ParseForces(files[2]);

                await ParseNodes(files[3]);

                await ParseReleases(files[4]);

                await ParseBlockGroups(files[5]);

                await ParsePropSections(files[6]);

                // A parse failure throws before RemoveAllData runs, so the stored elements stay as
                // they were. ParsePropSections, the last parse step, is the only one that writes
                // to the store before this point.
                await RemoveAllData();

                await CreateAllData();
            }
            catch (Exception ex)
            {
                LogError(ex, ex.Message);
                // A bare throw keeps the original stack trace. Each helper has already logged the
                // same exception once before rethrowing it.
                throw;
            }
        }

        private async Task ParsePropSections(IFormFile file)
        {
            try
            {
                var reader = await new CsvReader().ReadAsync(file);
                var prjInfo = await DataService.GetByIdAsync<ProjectInfo>(projectId);
                // The CSV rows are stored on the project record as read. If GetByIdAsync returns
                // null, this assignment throws, and the exception is logged and rethrown like any
                // other failure.
                prjInfo.PropSections = reader.Data;
                await DataService.UpdateAsync<ProjectInfo>(prjInfo);
            }
            catch (Exception ex)
            {
                LogError(ex, ex.Message);
                throw;
            }
        }

        private async Task ParseBlockGroups(IFormFile file)
        {
            try
            {
                // Block-group rows are kept as raw rows. Clearing first means a second ParseFiles
                // replaces the old rows instead of adding to them; the other parse steps clear
                // their lists the same way.
                rawBlockGroups.Clear();
                var reader = await new CsvReader().ReadAsync(file);
                rawBlockGroups.AddRange(reader.Data);
            }
            catch (Exception ex)
            {
                LogError(ex, "Error parsing nodes from file");
                throw;
            }
        }

        private async Task ParseNodes(IFormFile file)
        {
            try
            {
                rawNodes.Clear();
                var reader = await new CsvReader().ReadAsync(file);
                foreach (var row in reader.Data)
                {
                    // Each row is read by its Node, X, Y and Z columns, giving an integer node id
                    // and float coordinates.
                    rawNodes.Add(new NodeInfo
                    {
                        Node = ParseInt(row["Node"]),
                        X = ParseFloat(row["X"]),
                        Y = ParseFloat(row["Y"]),
                        Z = ParseFloat(row["Z"]),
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
                var reader = await new CsvReader().ReadAsync(file);

                foreach (var row in reader.Data)
                {
                    // Sec and Material are kept as text, and NodeA and NodeB later become the
                    // analytical element's start and end nodes.
                    rawBeams.Add(new BeamInfo
                    {
                        Item = ParseInt(row["Item"]),
                        NodeA = ParseInt(row["NodeA"]),
                        NodeB = ParseInt(row["NodeB"]),
                        Sec = row["Sec"],
                        Material = row["Material"],
                        Length = ParseFloat(row["Length"]),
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
                var reader = await new CsvReader().ReadAsync(file);

                foreach (var row in reader.Data)
                {
                    // The item and BetaAngel columns are read by those exact names. A beam with no
                    // row here gets a beta angle of 0 in CreateAnalyticalElements.
                    rawAngles.Add(new BetaAngleInfo
                    {
                        Item = ParseInt(row["item"]),
                        BetaAngle = ParseFloat(row["BetaAngel"]),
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
                CsvReader reader = await new CsvReader().ReadAsync(file);

                foreach (var row in reader.Data)
                {
                    // Release rows are kept whole. CreateAnalyticalElements later picks the row
                    // whose Item column matches a beam, and GetReleaseCondition reads its START_
                    // and END_ columns.
                    rawReleases.Add(row);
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
                CsvReader reader = await new CsvReader().ReadAsync(file);

                foreach (var row in reader.Data)
                {
                    string startEnd = "M";
                    // Only rows whose trimmed Start_End is Start or End are kept; any other value
                    // drops the row.
                    if (row["Start_End"].Trim() == "Start")
                    {
                        startEnd = "S";
                        // For a start row, Fy takes the file's Fz, Fz takes minus the file's Fy,
                        // and My takes Mz. With startEnd fixed at S, N and Mz (taken from My) are
                        // negated and Mx keeps its sign, so N=10, My=5 gives N=-10, Mz=-5.
                        // AnalyticalId, PhysicalId and Node are filled in later by
                        // CreateMemberForces.
                        rawForces.Add(new MemberForceInfo
                        {
                            ProjectId = projectId,
                            AnalyticalId = string.Empty,
                            PhysicalId = string.Empty,
                            Analytical = ParseInt(row["Analitical"]),
                            LoadCase = row["Load_Case"],
                            StartEnd = startEnd,
                            N = ParseFloat(row["N"], true) * (startEnd == "S" ? -1 : 1),
                            Fy = ParseFloat(row["Fz"], true),   // Switching 'Fy' and 'Fz'
                            Fz = ParseFloat(row["Fy"], true) * -1,   // Switching 'Fz' and 'Fy' and inverting the sign
                            Mx = ParseFloat(row["Mx"], true) * (startEnd == "S" ? 1 : -1),   // Inverting sign of Mx based on condition
                            My = ParseFloat(row["Mz"], true),        // Switching 'My' and 'Mz'
                            Mz = ParseFloat(row["My"], true) * (startEnd == "S" ? -1 : 1),   // Switching 'Mz' and 'My' and inverting the sign
                            Ry = ParseFloat(row["RY"], true),
                            Rz = ParseFloat(row["RZ"], true),
                            Mw = ParseFloat(row["MW"], true),
                            Ns = 0
                        });
                    }
                    else if (row["Start_End"].Trim() == "End")
                    {
                        startEnd = "E";
                        // End rows use the same axis swap, but with startEnd at E the signs flip:
                        // N and Mz keep their sign and Mx is negated. So N=10, My=5, Mx=2 gives
                        // N=10, Mz=5, Mx=-2.
                        rawForces.Add(new MemberForceInfo
                        {
                            ProjectId = projectId,
                            AnalyticalId = string.Empty,
                            PhysicalId = string.Empty,
                            Analytical = ParseInt(row["Analitical"]),
                            LoadCase = row["Load_Case"],
                            StartEnd = startEnd,
                            N = ParseFloat(row["N"], true) * (startEnd == "S" ? -1 : 1),
                            Fy = ParseFloat(row["Fz"], true),   // Switching 'Fy' and 'Fz'
                            Fz = ParseFloat(row["Fy"], true) * -1,   // Switching 'Fz' and 'Fy' and inverting the sign
                            Mx = ParseFloat(row["Mx"], true) * (startEnd == "S" ? 1 : -1),   // Inverting sign of Mx based on condition
                            My = ParseFloat(row["Mz"], true),        // Switching 'My' and 'Mz'
                            Mz = ParseFloat(row["My"], true) * (startEnd == "S" ? -1 : 1),   // Switching 'Mz' and 'My' and inverting the sign
                            Ry = ParseFloat(row["RY"], true),
                            Rz = ParseFloat(row["RZ"], true),
                            Mw = ParseFloat(row["MW"], true),
                            Ns = 0
                        });
                    }
                }

                // Filtering runs only after every row has been read.
                if (LoadCaseRanges.Length != 0)
                {
                    var filteredForces = FilterForces(rawForces);
                    rawForces.Clear();
                    rawForces.AddRange(filteredForces);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// A force is kept when its load case, read as an integer, is positive and lies inside at
        /// least one inclusive range; input order is preserved. The break stops overlapping ranges
        /// from adding a force twice, so with ranges 1-5 and 4-10, load case 4 is added once. Load
        /// case 0 is dropped even if a range starts at 0.
        /// </summary>
        private IEnumerable<MemberForceInfo> FilterForces(List<MemberForceInfo> forces)
        {
            List<MemberForceInfo> filteredForces = new List<MemberForceInfo>();
            foreach (var force in forces)
            {
                foreach (var range in LoadCaseRanges)
                {
                    var val = ParseInt(force.LoadCase);
                    if (val > 0 && val >= range.Min && val <= range.Max)
                    {
                        filteredForces.Add(force);
                        break;
                    }
                }
            }
            return filteredForces;
        }

        public async override Task<List<AnalyticalElementInfo>> CreateAnalyticalElements()
        {
            analyticalElements.Clear();
            // Each beam row becomes one analytical element, keyed by the beam's Item number, which
            // links it to its forces, beta angle and release row.
            foreach (var element in rawBeams)
            {
                // Find returns the first matching angle row, or null, which becomes a beta angle
                // of 0 below.
                var beta = rawAngles.Find(ba => ba.Item == element.Item);
                // The release row is matched on its Item column as text, so item 7 matches "7" but
                // not "07". A beam with no release row gets an empty dictionary, which
                // GetReleaseCondition reads as all zeros and therefore as R.
                var rel = FindDicInListByKey(rawReleases, "Item", element.Item.ToString());
                analyticalElements.Add(new AnalyticalElementInfo
                {
                    ProjectId = projectId,
                    Item = element.Item,
                    NodeStart = element.NodeA,
                    NodeEnd = element.NodeB,
                    Profile = element.Sec,
                    Material = element.Material,
                    Length = element.Length,
                    Release = rel ?? [],
                    BetaAngle = beta?.BetaAngle ?? 0,
                });
            }

            // All analytical elements are written in one call once the list is complete.
            await DataService.CreateMultipleTranAsync(analyticalElements);

            return analyticalElements;
        }

        public async override Task<List<MemberForceInfo>> CreateMemberForces()
        {
            memberForces.Clear();

            // A force reaches memberForces only through a physical element that lists its
            // analytical item. Forces whose analytical belongs to no physical element are left
            // out.
            foreach (var physical in physicalElements)
            {
                foreach (var analyticalItem in physical.AllAnalyticals)
                {
                    // An item listed in AllAnalyticals that has no analytical element throws and
                    // aborts the whole step.
                    var analytical = analyticalElements.Find(ae => ae.Item == analyticalItem) ?? throw new NullReferenceException();
                    var analyticalForces = rawForces.Where(rf => rf.Analytical == analytical.Item);
                    foreach (var item in analyticalForces)
                    {
                        // These force objects are the same instances held in rawForces, so the
                        // assignments also change the entries there.
                        item.PhysicalId = physical.Id;
                        item.Physical = physical.PhysicalElement;
                        item.AnalyticalId = analytical.Id;
                        // Start forces go to the analytical's start node; every other force, which
                        // here means End, goes to its end node.
                        item.Node = item.StartEnd == "S" ? analytical.NodeStart : analytical.NodeEnd;
                        memberForces.Add(item);
                    }
                }
            }

            await DataService.CreateMultipleTranAsync(memberForces);

            return memberForces;
        }

        public override Task<List<PhysicalElementInfo>> CreatePhysicalElements()
        {
            // Conditions are assigned only after ConnectorSearchFromGroups has run. The returned
            // task is already complete because nothing here is awaited.
            ConnectorSearchFromGroups();

            CreateCondition();

            return Task.FromResult(physicalElements);
        }

        private void CreateCondition()
        {
            foreach (var physicalElement in physicalElements)
            {
                // An empty StartMainName skips the start side and leaves StartCondition unchanged.
                if (physicalElement.StartMainName != "")
                {
                    var startAE = analyticalElements.First(ae => ae.Item == physicalElement.StartAnalytical);
                    // The analytical element may run against the chain's direction, so the release
                    // side is chosen by node. If its NodeStart is the chain's start node the START
                    // columns apply, otherwise the END columns: with chain start 12, NodeStart 12
                    // gives START and NodeStart 15 gives END. First throws if no analytical
                    // element matches.
                    physicalElement.StartCondition = GetReleaseCondition(startAE.Release, startAE.NodeStart == chainEnds[physicalElement.PhysicalElement].Start ? "START" : "END");
                }

                if (physicalElement.EndMainName != "")
                {
                    var endAE = analyticalElements.First(ae => ae.Item == physicalElement.EndAnalytical);
                    // This mirrors the start side: END columns apply when the analytical's NodeEnd
                    // is the chain's end node, otherwise START.
                    physicalElement.EndCondition = GetReleaseCondition(endAE.Release, endAE.NodeEnd == chainEnds[physicalElement.PhysicalElement].End ? "END" : "START");
                }
            }
        }

        /// <summary>
        /// Returns true when the Y span is strictly larger than both the X and Z spans. From
        /// (0,0,0) to (1,3,0) the spans 3, 1 and 0 give true, while equal Y and X spans give false.
        /// An element with an unknown node is never vertical.
        /// </summary>
        private bool IsVertical(AnalyticalElementInfo ae)
        {
            var node1 = rawNodes.FirstOrDefault(n => n.Node == ae.NodeStart);
            var node2 = rawNodes.FirstOrDefault(n => n.Node == ae.NodeEnd);

            if (node1 == null || node2 == null)
                return false;

            return Math.Abs(node2.Y - node1.Y) > Math.Abs(node2.X - node1.X) && Math.Abs(node2.Y - node1.Y) > Math.Abs(node2.Z - node1.Z);
        }

        private bool IsHorizontal(AnalyticalElementInfo ae)
        {
            var node1 = rawNodes.FirstOrDefault(n => n.Node == ae.NodeStart);
            var node2 = rawNodes.FirstOrDefault(n => n.Node == ae.NodeEnd);

            if (node1 == null || node2 == null)
                return false;

            // Verifica se a mudança no eixo Y é zero
            bool isYConstant = Math.Abs(node2.Y - node1.Y) < 0.000001;

            // Verifica se há mudança nos eixos X ou Z
            bool hasXorZChange = Math.Abs(node2.X - node1.X) > 0.000001 || Math.Abs(node2.Z - node1.Z) > 0.000001;

            // A zero-length element has no X or Z change, so it is never horizontal, and an
            // unknown node also gives false.
            return isYConstant && hasXorZChange;
        }

        /// <summary>
        /// Reads position-prefixed keys such as END_Mz, END_My and END_N, treating a missing key as
        /// "0". Mz and My both "1" give P. Both "-1" give Ps when N is "1" and Pz otherwise. Any
        /// other mix gives R, for example END_Mz "1" with END_My "0".
        /// </summary>
        private string GetReleaseCondition(Dictionary<string, string> releaseInfo, string position)
        {
            string m = releaseInfo.ContainsKey($"{position}_Mz") ? releaseInfo[$"{position}_Mz"] : "0";
            string v = releaseInfo.ContainsKey($"{position}_My") ? releaseInfo[$"{position}_My"] : "0";
            string n = releaseInfo.ContainsKey($"{position}_N") ? releaseInfo[$"{position}_N"] : "0";
            if (m == "1" && v == "1")
            {
                return "P";
            }
            else if (m == "-1" && v == "-1")
            {
                return n == "1" ? "Ps" : "Pz";
            }
            else
            {
                return "R";
            }
        }

        private bool IsReleaseNode(int nodeId)
        {
            // The node id text is compared with every column of every release row, not only node
            // columns, so an Item value equal to the id also counts.
            return rawReleases.Any(r => r.ContainsValue(nodeId.ToString()));
        }

        /// <summary>
        /// Looks only at whether START_Mz is exactly "1"; "-1" and a missing key both give false.
        /// HasEndRelease applies the same test to END_Mz.
        /// </summary>
        private bool HasStartRelease(Dictionary<string, string> releaseInfo)
        {
            return releaseInfo.ContainsKey("START_Mz") && releaseInfo["START_Mz"] == "1";
        }

        private bool HasEndRelease(Dictionary<string, string> releaseInfo)
        {
            return releaseInfo.ContainsKey("END_Mz") && releaseInfo["END_Mz"] == "1";
        }

        /// <summary>
        /// Only the two direction vectors are compared, so parallel elements that are offset or
        /// point opposite ways still count. An unknown node gives false, and a zero-length element
        /// is parallel to anything.
        /// </summary>
        private bool AreColinear(AnalyticalElementInfo a, AnalyticalElementInfo b)
        {
            var aNode1 = rawNodes.FirstOrDefault(n => n.Node == a.NodeStart);
            var aNode2 = rawNodes.FirstOrDefault(n => n.Node == a.NodeEnd);
            var bNode1 = rawNodes.FirstOrDefault(n => n.Node == b.NodeStart);
            var bNode2 = rawNodes.FirstOrDefault(n => n.Node == b.NodeEnd);

            if (aNode1 == null || aNode2 == null || bNode1 == null || bNode2 == null)
                return false;

            var direction1 = new Vector3D(aNode2.X - aNode1.X, aNode2.Y - aNode1.Y, aNode2.Z - aNode1.Z);
            var direction2 = new Vector3D(bNode2.X - bNode1.X, bNode2.Y - bNode1.Y, bNode2.Z - bNode1.Z);

            return direction1.IsParallelTo(direction2);
        }
    }
}
