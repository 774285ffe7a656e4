/*
 * Turns parsed structural data for one project into stored analytical elements, node geometries,
 * physical elements and their groups, all saved through IDataService and tagged with projectId.
 * The raw lists are never filled in this class; subclasses implement ParseFiles and the abstract
 * creation steps, and CreateAllData runs every creation step in a fixed order.
 * ConnectorSearchFromGroups turns each block group into one physical element by linking its
 * analytical elements end to end and classifying it from coordinate deltas. It then finds the
 * physical elements that meet it at each chain end and picks a main one. GetBeamDirection depends
 * on chainEnds and geometries already being filled.
 */
namespace ConnectionApp.Server.Core
{
    using ConnectionApp.Server.Models.Data;
    using ConnectionApp.Server.Models.Tables;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using System.Globalization;
    using System.Numerics;

    public abstract class BaseParser
    {
        /// <summary>
        /// Every read, insert and delete in this class goes through this service.
        /// </summary>
        protected readonly IDataService DataService;
        /// <summary>
        /// Used here only to resolve the in-memory member-force cache in RemoveAllData.
        /// </summary>
        protected readonly IServiceProvider serviceProvider;

        protected readonly ILogger Logger;
        /// <summary>
        /// Matched against the project_id column in every delete and read here, and copied into
        /// each geometry and physical element this class creates.
        /// </summary>
        protected string projectId;

        /// <summary>
        /// Looked up by Node number to classify elements and find chain ends, and copied one to one
        /// into geometries.
        /// </summary>
        protected readonly List<NodeInfo> rawNodes;
        protected readonly List<BeamInfo> rawBeams;
        protected readonly List<BetaAngleInfo> rawAngles;
        protected readonly List<Dictionary<string, string>> rawReleases;
        protected readonly List<MemberForceInfo> rawForces;
        /// <summary>
        /// Each dictionary is read by indexer for "Items" (underscore-separated analytical item
        /// numbers) and "Physical_element", so a group missing either key throws
        /// KeyNotFoundException.
        /// </summary>
        protected List<Dictionary<string, string>> rawBlockGroups;

        /// <summary>
        /// Filled only by CreateGeometries; until then GetBeamDirection finds no end coordinates
        /// and returns its (1,0,0) default.
        /// </summary>
        protected readonly List<GeometryInfo> geometries;
        protected readonly List<AnalyticalElementInfo> analyticalElements;
        /// <summary>
        /// Rebuilt from scratch by ConnectorSearchFromGroups and saved by
        /// CreatePhysicalElementGroups.
        /// </summary>
        protected List<PhysicalElementInfo> physicalElements;
        protected readonly List<MemberForceInfo> memberForces;
        // the start and end nodes of each physical element's sorted chain, by its number
        protected readonly Dictionary<int, (int Start, int End)> chainEnds;

        public abstract Task ParseFiles(List<IFormFile> files);
        public abstract Task<List<AnalyticalElementInfo>> CreateAnalyticalElements();
        public abstract Task<List<PhysicalElementInfo>> CreatePhysicalElements();

        /// <summary>
        /// Every collection starts empty, so nothing is parsed or loaded at construction.
        /// </summary>
        protected BaseParser(string projectId, ILogger logger, IDataService dataService, IServiceProvider serviceProvider)
        {
            DataService = dataService;
            this.serviceProvider = serviceProvider;
            Logger = logger;
            this.projectId = projectId;

            rawNodes = [];
            rawBeams = [];
            rawAngles = [];
            rawReleases = [];
            rawForces = [];
            rawBlockGroups = [];

            geometries = [];
            analyticalElements = [];
            physicalElements = [];
            memberForces = [];
            chainEnds = [];
        }

        /// <summary>
        /// Deletes the project's rows from five tables, then drops the cached member-force list
        /// stored under a key built from the project id and the type name, so the cache does not
        /// keep forces whose rows were deleted.
        /// </summary>
        public async Task RemoveAllData(){
            await DataService.DeleteByColumnValueAsync<AnalyticalElementInfo>("project_id", projectId);
            await DataService.DeleteByColumnValueAsync<GeometryInfo>("project_id", projectId);
            await DataService.DeleteByColumnValueAsync<MemberForceInfo>("project_id", projectId);
            await DataService.DeleteByColumnValueAsync<PhysicalElementInfo>("project_id", projectId);
            await DataService.DeleteByColumnValueAsync<PhysicalElementGroupInfo>("project_id", projectId);

            var cacheKey = Utils.CombineToString(projectId, nameof(MemberForceInfo));
            InMemoryCacheService<string, IEnumerable<MemberForceInfo>> memoryCache =
                serviceProvider.GetRequiredService<InMemoryCacheService<string, IEnumerable<MemberForceInfo>>>();
            memoryCache.Remove(cacheKey);
        }

        /// <summary>
        /// Order matters: CreatePhysicalElementGroups saves physicalElements, so it must follow
        /// CreatePhysicalElements, and geometries are created before physical elements because
        /// GetBeamDirection reads them.
        /// </summary>
        public async Task CreateAllData(){
            await CreateAnalyticalElements();
            await CreateGeometries();
            await CreatePhysicalElements();
            await CreatePhysicalElementGroups();
            await CreateMemberForces();
        }

        /// <summary>
        /// Finds the analytical elements touching nodeId other than the current element's start and
        /// end analyticals, then maps each to the first physical element listing it in
        /// AllAnalyticals. E.g. node 7 touched by items 10 (current end), 11 and 12 (both in
        /// physical 2) and 13 (physical 3) gives [2, 3]. Never returns null; an empty list means
        /// nothing else meets there.
        /// </summary>
        public List<PhysicalElementInfo> FindConnectedPhysicalElement(
            int nodeId, PhysicalElementInfo currentElement, List<AnalyticalElementInfo> analyticalElements, List<PhysicalElementInfo> physicalElements)
        {
            var connectedAnalyticals = analyticalElements
                .Where(ae => (ae.NodeStart == nodeId || ae.NodeEnd == nodeId) &&
                            ae.Item != currentElement.StartAnalytical &&
                            ae.Item != currentElement.EndAnalytical)
                .ToList();

            // Analyticals belonging to no physical element map to null and are dropped; Distinct
            // collapses repeats because FirstOrDefault returns the same list instance for items of
            // one physical element.
            var connectedPhysicals  = connectedAnalyticals
                .Select(ae => physicalElements.FirstOrDefault(pe => pe.AllAnalyticals.Contains(ae.Item)))
                .Where(pe => pe != null)
                .Distinct()
                .ToList();

            return connectedPhysicals;
        }

        /// <summary>
        /// First pass builds one physical element per usable block group and records its chain
        /// ends; second pass, run only after all elements exist, fills each element's neighbours
        /// and main element at both ends.
        /// </summary>
        public void ConnectorSearchFromGroups()
        {
            // Clearing both makes a rerun start fresh instead of adding to the previous results.
            physicalElements.Clear();
            chainEnds.Clear();
            for (int i = 0; i < rawBlockGroups.Count; i++){
                var block = rawBlockGroups[i];
                // Non-numeric pieces become 0 through ParseInt, e.g. "10_11_x" gives 10, 11, 0;
                // the next filter then drops any number that matches no analytical element.
                var itemsAll = block["Items"]
                    .Split("_")
                    .Select(ParseInt)
                    .ToArray();
                itemsAll = itemsAll
                    .Where(item => analyticalElements.Any(ae => ae.Item == item))
                    .ToArray();
                // A group with no known item produces no physical element and no chainEnds entry.
                if (itemsAll.Length == 0)
                {
                    continue;
                }

                // Order follows analyticalElements, not "Items"; this order picks the chain's seed
                // element and the profile and material used below.
                var currentAnalyticals = analyticalElements.Where(ae => itemsAll.Contains(ae.Item)).ToArray();

                var sortedAnalyticals = new List<AnalyticalElementInfo>();
                var remainingAnalyticals = currentAnalyticals.ToList();

                if (remainingAnalyticals.Count > 0)
                {
                    sortedAnalyticals.Add(remainingAnalyticals[0]);
                    remainingAnalyticals.RemoveAt(0);
                }

                // Grows the chain from both ends, flipping elements as needed. E.g. 5 (1→2), 6
                // (3→2), 7 (0→1): seed 5; 6 ends at 2 so its flipped copy 2→3 is appended; 7 ends
                // at the first node 1 so it is inserted in front, giving 0→1→2→3. The loop stops
                // when a pass finds no match, so elements touching neither end are left out of the
                // chain.
                bool found;
                do
                {
                    found = false;
                    for (int j = 0; j < remainingAnalyticals.Count; j++)
                    {
                        AnalyticalElementInfo ae = remainingAnalyticals[j];
                        int lastNode = sortedAnalyticals.Last().NodeEnd;

                        if (ae.NodeStart == lastNode)
                        {
                            sortedAnalyticals.Add(ae);
                            remainingAnalyticals.RemoveAt(j);
                            found = true;
                            break;
                        }
                        else if (ae.NodeEnd == lastNode)
                        {
                            var reversed = ReverseElement(ae);
                            sortedAnalyticals.Add(reversed);
                            remainingAnalyticals.RemoveAt(j);
                            found = true;
                            break;
                        }
                        else
                        {
                            int firstNode = sortedAnalyticals.First().NodeStart;
                            if (ae.NodeEnd == firstNode)
                            {
                                sortedAnalyticals.Insert(0, ae);
                                remainingAnalyticals.RemoveAt(j);
                                found = true;
                                break;
                            }
                            else if (ae.NodeStart == firstNode)
                            {
                                var reversed = ReverseElement(ae);
                                sortedAnalyticals.Insert(0, reversed);
                                remainingAnalyticals.RemoveAt(j);
                                found = true;
                                break;
                            }
                        }
                    }
                } while (found && remainingAnalyticals.Count > 0);

                // The type comes from the first analytical element's own end nodes alone, not from
                // the whole chain.
                var firstNodeRaw = rawNodes.FirstOrDefault(n => n.Node == currentAnalyticals[0].NodeStart);
                var lastNodeRaw = rawNodes.FirstOrDefault(n => n.Node == currentAnalyticals[0].NodeEnd);

                var x = lastNodeRaw.X - firstNodeRaw.X;
                var y = lastNodeRaw.Y - firstNodeRaw.Y;
                var z = lastNodeRaw.Z - firstNodeRaw.Z;

                // Rounding to two decimals turns tiny coordinate noise into 0 before the 0.01
                // thresholds are applied.
                var type = DetermineElementType(Math.Round(x, 2), Math.Round(y, 2), Math.Round(z, 2));

                if (currentAnalyticals.Length != 0)
                {
                    // Length and AllAnalyticals use every item of the group, including any that
                    // could not be linked into the chain; StartAnalytical and EndAnalytical come
                    // from the linked chain only.
                    physicalElements.Add(new PhysicalElementInfo
                    {
                        ProjectId = projectId,
                        PhysicalElement = ParseInt(block["Physical_element"]),
                        Profile = currentAnalyticals[0].Profile,
                        NamePhysical = type,
                        Length = currentAnalyticals.Sum(ca => ca.Length),
                        Material = currentAnalyticals[0].Material,

                        StartAnalytical = sortedAnalyticals.First().Item,
                        EndAnalytical = sortedAnalyticals.Last().Item,
                        AllAnalyticals = [.. itemsAll]
                    });
                    // A later group with the same Physical_element number overwrites this entry.
                    chainEnds[ParseInt(block["Physical_element"])] = (sortedAnalyticals.First().NodeStart, sortedAnalyticals.Last().NodeEnd);
                }
            }

            foreach (var physicalElement in physicalElements)
            {
                var startAnalyticalElement = analyticalElements.FirstOrDefault(ae => ae.Item == physicalElement.StartAnalytical);
                var endAnalyticalElement = analyticalElements.FirstOrDefault(ae => ae.Item == physicalElement.EndAnalytical);

                if (startAnalyticalElement != null && endAnalyticalElement != null)
                {
                    // Uses the outer nodes of the sorted chain, which differ from the stored start
                    // and end analyticals' own NodeStart and NodeEnd when those were flipped.
                    var startNode = rawNodes.FirstOrDefault(n => n.Node == chainEnds[physicalElement.PhysicalElement].Start);
                    var endNode = rawNodes.FirstOrDefault(n => n.Node == chainEnds[physicalElement.PhysicalElement].End);

                    if (startNode != null && endNode != null)
                    {
                        var connectedPhysicalFromStart = FindConnectedPhysicalElement(
                            startNode.Node, physicalElement, analyticalElements, physicalElements);

                        if (connectedPhysicalFromStart != null)
                        {
                            physicalElement.StartPhysicalElements = connectedPhysicalFromStart
                                .Select(pe => pe.PhysicalElement)
                                .ToList();

                            // A connected column always wins over any beam as the main element at
                            // this end.
                            var columnConnected = connectedPhysicalFromStart
                                .FirstOrDefault(pe => pe.NamePhysical == "Column");

                            if (columnConnected != null)
                            {
                                physicalElement.StartMainPhysical = columnConnected.PhysicalElement;
                                physicalElement.StartMainName = columnConnected.NamePhysical;
                                physicalElement.StartMainProfile = columnConnected.Profile;
                            }
                            else
                            {
                                var beamConnectedFromStart = connectedPhysicalFromStart
                                    .Where(pe => pe.NamePhysical == "Beam")
                                    .ToList();

                                if (beamConnectedFromStart.Any())
                                {
                                    // Picks the first beam whose direction makes |dot| < 0.9 with
                                    // this element's, i.e. not near-parallel (about 26° or more
                                    // apart). E.g. ours (1,0,0): candidate (0,0,1) gives 0 and is
                                    // chosen, (-1,0,0) gives 1 and is skipped.
                                    var ourDirection = GetBeamDirection(physicalElement);
                                    var mainBeamConnected = beamConnectedFromStart
                                        .FirstOrDefault(candidate => {
                                            var candidateDirection = GetBeamDirection(candidate);
                                            var dotProduct = Vector3.Dot(ourDirection, candidateDirection);

                                            return Math.Abs(dotProduct) < 0.9f;
                                        });

                                    // When every beam is near-parallel the first connected beam is
                                    // used; if only braces meet here the main fields stay unset.
                                    if (mainBeamConnected == null)
                                    {
                                        mainBeamConnected = beamConnectedFromStart.FirstOrDefault();
                                    }

                                    if (mainBeamConnected != null)
                                    {
                                        physicalElement.StartMainPhysical = mainBeamConnected.PhysicalElement;
                                        physicalElement.StartMainName = mainBeamConnected.NamePhysical;
                                        physicalElement.StartMainProfile = mainBeamConnected.Profile;
                                    }
                                }
                            }
                        }

                        // The end node gets the same neighbour and main-element rules as the start
                        // node.
                        var connectedPhysicalFromEnd = FindConnectedPhysicalElement(
                            endNode.Node, physicalElement, analyticalElements, physicalElements);

                        if (connectedPhysicalFromEnd != null)
                        {
                            physicalElement.EndPhysicalElements = connectedPhysicalFromEnd
                                .Select(pe => pe.PhysicalElement)
                                .ToList();

                            var columnConnected = connectedPhysicalFromEnd
                                .FirstOrDefault(pe => pe.NamePhysical == "Column");

                            if (columnConnected != null)
                            {
                                physicalElement.EndMainPhysical = columnConnected.PhysicalElement;
                                physicalElement.EndMainName = columnConnected.NamePhysical;
                                physicalElement.EndMainProfile = columnConnected.Profile;
                            }
                            else
                            {
                                var beamConnectedFromEnd = connectedPhysicalFromEnd
                                    .Where(pe => pe.NamePhysical == "Beam")
                                    .ToList();

                                if (beamConnectedFromEnd.Any())
                                {
                                    var ourDirection = GetBeamDirection(physicalElement);
                                    var mainBeamConnected = beamConnectedFromEnd
                                        .FirstOrDefault(candidate => {
                                            var candidateDirection = GetBeamDirection(candidate);
                                            var dotProduct = Vector3.Dot(ourDirection, candidateDirection);

                                            return Math.Abs(dotProduct) < 0.9f;
                                        });

                                    if (mainBeamConnected == null)
                                    {
                                        mainBeamConnected = beamConnectedFromEnd.FirstOrDefault();
                                    }

                                    if (mainBeamConnected != null)
                                    {
                                        physicalElement.EndMainPhysical = mainBeamConnected.PhysicalElement;
                                        physicalElement.EndMainName = mainBeamConnected.NamePhysical;
                                        physicalElement.EndMainProfile = mainBeamConnected.Profile;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The copy carries only Item and swapped nodes, with other properties left at their
        /// defaults; that is enough because only these three are read from sortedAnalyticals.
        /// </summary>
        private AnalyticalElementInfo ReverseElement(AnalyticalElementInfo element)
        {
            return new AnalyticalElementInfo
            {
                Item = element.Item,
                NodeStart = element.NodeEnd,
                NodeEnd = element.NodeStart
            };
        }

        /// <summary>
        /// Returns the unit vector from the chain's start node to its end node, taken from
        /// geometries; a missing analytical or geometry gives (1,0,0).
        /// </summary>
        private Vector3 GetBeamDirection(PhysicalElementInfo beam)
        {
            var startAnalytical = analyticalElements.FirstOrDefault(ae => ae.Item == beam.StartAnalytical);
            var endAnalytical = analyticalElements.FirstOrDefault(ae => ae.Item == beam.EndAnalytical);

            if (startAnalytical == null || endAnalytical == null)
                return new Vector3(1, 0, 0); // Default direction

            // chainEnds is indexed directly, so a physical element whose number was never recorded
            // there throws KeyNotFoundException.
            var startGeom = geometries.FirstOrDefault(g => g.Node == chainEnds[beam.PhysicalElement].Start);
            var endGeom = geometries.FirstOrDefault(g => g.Node == chainEnds[beam.PhysicalElement].End);

            if (startGeom == null || endGeom == null)
                return new Vector3(1, 0, 0);

            var dx = endGeom.X - startGeom.X;
            var dy = endGeom.Y - startGeom.Y;
            var dz = endGeom.Z - startGeom.Z;

            var direction = new Vector3(dx, dy, dz);

            // Coincident end points keep a zero vector, whose dot product is 0, so such a
            // candidate always passes the near-parallel test.
            if (direction != Vector3.Zero)
            {
                direction = Vector3.Normalize(direction);
            }

            return direction;
        }

        /// <summary>
        /// Null, empty or unparsable input gives 0, which cannot be told apart from a real 0;
        /// NumberStyles.Integer accepts surrounding whitespace and a leading sign, so " -4 " gives
        /// -4 and "1.5" gives 0.
        /// </summary>
        protected int ParseInt(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }

            if (int.TryParse(value, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int result))
            {
                return result;
            }

            return 0;
        }

        protected float ParseFloat(string value, bool round = false)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            // Treats a comma as the decimal separator, so "1,5" parses as 1.5, but "1,234.5"
            // becomes "1.234.5" and gives 0.
            value = value.Trim().Replace(",", ".");

            if (float.TryParse(value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out float result))
            {
                // Rounds away from zero to a whole number: 2.1 gives 3, -2.1 gives -3, 2.0 stays
                // 2.
                if (round)
                {
                    if (result < 0)
                    {
                        return (int)Math.Floor(result);
                    }
                    else
                    {
                        return (int)Math.Ceiling(result);
                    }
                }

                return result;
            }

            return 0;
        }

        /// <summary>
        /// Returns the first dictionary having the key with exactly this value (ordinal
        /// comparison), or null when none does.
        /// </summary>
        protected Dictionary<string, string> FindDicInListByKey(List<Dictionary<string, string>> list, string key, string value)
        {
            return list.FirstOrDefault(dic => dic.TryGetValue(key, out var val) && val == value);
        }

        /// <summary>
        /// Replaces geometries with one entry per raw node and saves them all in one call.
        /// </summary>
        public virtual async Task<List<GeometryInfo>> CreateGeometries()
        {
            geometries.Clear();

            foreach (var node in rawNodes)
            {
                geometries.Add(new GeometryInfo
                {
                    ProjectId = projectId,
                    Node = node.Node,
                    X = node.X,
                    Y = node.Y,
                    Z = node.Z,
                });
            }

            await DataService.CreateMultipleTranAsync(geometries);
            return geometries;
        }

        /// <summary>
        /// Base version saves nothing and returns an empty list; subclasses with force data
        /// override it.
        /// </summary>
        public virtual async Task<List<MemberForceInfo>> CreateMemberForces()
        {
            return await Task.FromResult(new List<MemberForceInfo>());
        }

        /// <summary>
        /// Y is the vertical axis. Examples: (0,3,0) Column, (4,0,3) H-Brace, (5,0,0) Beam, (4,3,0)
        /// V-Brace. Since inputs are rounded, a delta of exactly 0.01 is neither below nor above
        /// the threshold, so (0,0.01,0) and (0,0,0) also fall through to V-Brace.
        /// </summary>
        protected virtual string DetermineElementType(double deltaX, double deltaY, double deltaZ)
        {
            if (Math.Abs(deltaX) < 0.01 && Math.Abs(deltaZ) < 0.01 && Math.Abs(deltaY) > 0.01)
            {
                return "Column";
            }

            if (Math.Abs(deltaY) < 0.01 && Math.Abs(deltaX) > 0.01 && Math.Abs(deltaZ) > 0.01)
            {
                return "H-Brace";
            }

            // Reached only when at most one horizontal delta exceeds 0.01, because both exceeding
            // it was already H-Brace.
            if (Math.Abs(deltaY) < 0.01 && (Math.Abs(deltaX) > 0.01 || Math.Abs(deltaZ) > 0.01))
            {
                return "Beam";
            }

            return "V-Brace";
        }

        /// <summary>
        /// Passes a copy of the project's stored groups together with the current physical elements
        /// to PhysicalElementGroups.Calculate, then saves the physical elements and whatever
        /// Calculate put into newGroups. The physical elements are saved only after Calculate runs.
        /// </summary>
        protected async Task CreatePhysicalElementGroups()
        {
            var existingGroups = await DataService.GetByColumnValueAsync<PhysicalElementGroupInfo>("project_id", projectId);
            var newGroups = new List<PhysicalElementGroupInfo>();
            PhysicalElementGroups.Calculate([.. existingGroups], newGroups, physicalElements, false);

            await DataService.CreateMultipleTranAsync(physicalElements);
            await DataService.CreateMultipleTranAsync(newGroups);
        }

        protected void LogInformation(string message)
        {
            Logger.LogInformation(message);
        }

        /// <summary>
        /// With an id, the message is logged with " with ID n" appended; otherwise it is logged
        /// unchanged.
        /// </summary>
        protected void LogWarning(string message, int? id = null)
        {
            if (id != null)
            {
                Logger.LogWarning($"{message} with ID {id.Value}");
            }
            else
            {
                Logger.LogWarning(message);
            }
        }

        /// <summary>
        /// Same id suffix rule as LogWarning, with the exception passed to the logger.
        /// </summary>
        protected void LogError(Exception ex, string message, int? id = null)
        {
            if (id != null)
            {
                Logger.LogError(ex, $"{message} with ID {id.Value}");
            }
            else
            {
                Logger.LogError(ex, message);
            }
        }
    }
}
