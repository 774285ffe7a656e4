/*
 * Reads seven CSV uploads describing a structural model into node, beam, beta-angle, release,
 * block-group and member-force lists, then builds analytical elements, end conditions for physical
 * elements, and end forces from those lists. ParseFiles decides which upload index feeds which
 * parser and in what order, because beams need nodes and sections to be loaded already. Each
 * list-filling parser clears its list first, so a repeated run replaces the data rather than
 * appending to it. CreateMemberForces also needs analyticalElements and physicalElements to be
 * filled, and it writes end labels, node ids and sign changes back into the parsed force rows.
 */
using ConnectionApp.Server.Models.Data;
using ConnectionApp.Server.Models.Tables;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ConnectionApp.Server.Core;

public class LiraParser(string projectId, ILogger logger, IDataService dataService, IServiceProvider serviceProvider)
    : BaseParser(projectId, logger, dataService, serviceProvider)
{
    /// <summary>
    /// Keeps the reader used for the forces file after ParseForces returns; no other code here
    /// reads it.
    /// </summary>
    protected CsvReader? memberForcesCsv;
    /// <summary>
    /// Raw rows of the sections file; ParseBeams searches them by their "Number" column to turn a
    /// beam's stiffness number into a section name.
    /// </summary>
    protected List<Dictionary<string, string>> rawSections = [];

    /// <summary>
    /// Needs at least seven uploads in a fixed order, and any extra uploads are ignored. Every
    /// failure is logged and rethrown, so the caller always sees the original exception.
    /// </summary>
    public override async Task ParseFiles(List<IFormFile> files)
    {
        try
        {
            if (files == null || files.Count < 7)
                throw new ArgumentException("There are not enough files to process. 7 files were expected.");

            // Sections (index 5) and nodes (index 4) are parsed before beams (index 0), because
            // ParseBeams looks up section names and node coordinates in the lists these two fill.
            await ParseSections(files[5]);
            await ParseNodes(files[4]);
            await ParseBeams(files[0]);
            await ParseBetaAngles(files[0]);
            await ParseReleases(files[1]);
            await ParseBlockGroups(files[2]);
            await ParseForces(files[3]);
            await ParsePropSections(files[6]);

            // This is reached only if every parser succeeded, because a failure rethrows before
            // it. ParsePropSections has already updated the project entity by this point.
            await RemoveAllData();

            await CreateAllData();
        }
        catch (Exception e)
        {
            LogError(e, "Error parsing files");
            throw;
        }
    }

    /// <summary>
    /// Stores the raw rows of the seventh upload on the project's ProjectInfo record and saves that
    /// record straight away, without going through a raw list.
    /// </summary>
    private async Task ParsePropSections(IFormFile file)
    {
        try
        {
            var reader = await new CsvReader().ReadAsync(file);
            var entity = await DataService.GetByIdAsync<ProjectInfo>(projectId);
            entity.PropSections = reader.Data;
            await DataService.UpdateAsync(entity);
        }
        catch (Exception e)
        {
            LogError(e, e.Message);
            throw;
        }
    }

    /// <summary>
    /// Keeps the section rows unchanged, one dictionary per CSV row.
    /// </summary>
    private async Task ParseSections(IFormFile file)
    {
        try
        {
            rawSections.Clear();
            var reader = await new CsvReader().ReadAsync(file);
            rawSections.AddRange(reader.Data);
        }
        catch (Exception e)
        {
            LogError(e, e.Message);
            throw;
        }
    }

    /// <summary>
    /// Fills the block-group rows held by the base class, unchanged.
    /// </summary>
    private async Task ParseBlockGroups(IFormFile file)
    {
        try
        {
            rawBlockGroups.Clear();
            var reader = await new CsvReader().ReadAsync(file);
            rawBlockGroups.AddRange(reader.Data);
        }
        catch (Exception e)
        {
            LogError(e, "Error parsing nodes from file");
            throw;
        }
    }

    /// <summary>
    /// The file's Coord_Z value goes into Y and Coord_Y goes into Z, so code reading Y gets the
    /// file's Z column. Connection flags are kept as raw strings and compared with "+" and "-" in
    /// CreateCondition. A missing column throws KeyNotFoundException.
    /// </summary>
    private async Task ParseNodes(IFormFile file)
    {
        try
        {
            rawNodes.Clear();
            var reader = await new CsvReader().ReadAsync(file);
            foreach (var dic in reader.Data)
                rawNodes.Add(new NodeInfo
                {
                    Node = ParseInt(dic["Node"]),
                    X = ParseFloat(dic["Coord_X"]),
                    Y = ParseFloat(dic["Coord_Z"]),
                    Z = ParseFloat(dic["Coord_Y"]),
                    ConnX = dic["Conn_X"],
                    ConnY = dic["Conn_Y"],
                    ConnZ = dic["Conn_Z"],
                    ConnUX = dic["Conn_UX"],
                    ConnUY = dic["Conn_UY"],
                    ConnUZ = dic["Conn_UZ"],
                    ConnW = dic["Conn_W"]
                });
        }
        catch (Exception e)
        {
            LogError(e, "Error parsing nodes from file");
            throw;
        }
    }

    private async Task ParseBeams(IFormFile file)
    {
        try
        {
            rawBeams.Clear();
            var reader = await new CsvReader().ReadAsync(file);
            foreach (var dic in reader.Data)
            {
                // "Node" holds a comma-separated list of node ids. Blank entries are dropped, so
                // "12, 15, 18," becomes ["12","15","18"].
                var values = dic["Node"]
                    .Split(',')
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToArray();
                // Only the first and last ids become the beam ends (12 and 18 in the example). An
                // empty list makes values[0] throw.
                var keyA = ParseInt(values[0]);
                var keyB = ParseInt(values[^1]);
                // If either end node is missing from rawNodes, Length is set to 0 instead of a
                // distance.
                var nodeA = rawNodes.Find(n => n.Node == keyA);
                var nodeB = rawNodes.Find(n => n.Node == keyB);
                var item = ParseInt(dic["Element"]);
                // If no section row has a matching Number, the beam gets an empty section name.
                // Material is always empty for this format.
                var section = FindDicInListByKey(rawSections, "Number", dic["Stiffness"]);
                var sectionName = section != null ? section["Name"] : "";
                rawBeams.Add(new BeamInfo
                {
                    Item = item,
                    NodeA = keyA,
                    NodeB = keyB,
                    Sec = sectionName,
                    Material = "",
                    Length = nodeA != null && nodeB != null ? nodeA.Distance(nodeB) : 0
                });
            }
        }
        catch (Exception e)
        {
            LogError(e, "Error parsing beams from file");
            throw;
        }
    }

    /// <summary>
    /// Reads the same first upload as ParseBeams, taking the element number and the value from the
    /// column named "Angel".
    /// </summary>
    private async Task ParseBetaAngles(IFormFile file)
    {
        try
        {
            rawAngles.Clear();
            var reader = await new CsvReader().ReadAsync(file);
            foreach (var dic in reader.Data)
                rawAngles.Add(new BetaAngleInfo
                {
                    Item = ParseInt(dic["Element"]),
                    BetaAngle = ParseFloat(dic["Angel"])
                });
        }
        catch (Exception e)
        {
            LogError(e, "Error parsing beta angles from file");
            throw;
        }
    }

    /// <summary>
    /// Release rows are kept as raw dictionaries. CreateAnalyticalElements and CreateCondition
    /// later match them on their "Element" value.
    /// </summary>
    private async Task ParseReleases(IFormFile file)
    {
        try
        {
            rawReleases.Clear();
            var reader = await new CsvReader().ReadAsync(file);
            foreach (var dic in reader.Data)
                rawReleases.Add(dic);
        }
        catch (Exception e)
        {
            LogError(e, "Error parsing releases from file");
            throw;
        }
    }

    /// <summary>
    /// The identifiers and the StartEnd label are left empty here. CreateMemberForces fills them
    /// once physical and analytical elements exist.
    /// </summary>
    private async Task ParseForces(IFormFile file)
    {
        try
        {
            rawForces.Clear();
            memberForcesCsv = new CsvReader();
            var reader = await memberForcesCsv.ReadAsync(file);
            // Rows are collected in a local list and added only after the whole file succeeds, so
            // a failure part-way leaves rawForces empty rather than partly filled.
            var forces = new List<MemberForceInfo>();
            foreach (var dic in reader.Data)
                forces.Add(new MemberForceInfo
                {
                    ProjectId = projectId,
                    AnalyticalId = string.Empty,
                    LoadCase = dic["Loading"],
                    PhysicalId = string.Empty,
                    Analytical = ParseInt(dic["ELEM"]),
                    StartEnd = "",
                    N = ParseFloat(dic["N"], true),
                    Fy = ParseFloat(dic["QY"], true),
                    Fz = ParseFloat(dic["QZ"], true),
                    Mx = ParseFloat(dic["MK"], true),
                    My = ParseFloat(dic["MY"], true),
                    Mz = ParseFloat(dic["MZ"], true),
                    Ry = ParseFloat(dic["RY"], true),
                    Rz = ParseFloat(dic["RZ"], true),
                    Mw = 0,
                    Ns = ParseInt(dic["NS"])
                });
            rawForces.AddRange(forces);
        }
        catch (Exception e)
        {
            LogError(e, "Error parsing forces from file");
            throw;
        }
    }

    /// <summary>
    /// Builds one analytical element per parsed beam, persists the whole list in a single call, and
    /// returns that same list.
    /// </summary>
    public override async Task<List<AnalyticalElementInfo>> CreateAnalyticalElements()
    {
        analyticalElements.Clear();
        foreach (var element in rawBeams)
        {
            // A beam with no beta-angle row gets an angle of 0.
            var angle = rawAngles.Find(ba => ba.Item == element.Item);
            
            // Matches releases by comparing "Element" with the item number as a string. When no
            // row is found, an empty dictionary is stored instead of null.
            var releaseValues = FindDicInListByKey(rawReleases,"Element",element.Item.ToString()) ?? new Dictionary<string, string>();

            analyticalElements.Add(new AnalyticalElementInfo
            {
                ProjectId = projectId,
                Item = element.Item,
                NodeStart = element.NodeA,
                NodeEnd = element.NodeB,
                Profile = element.Sec,
                Material = element.Material,
                Length = element.Length,
                Release = releaseValues,
                BetaAngle = angle != null ? angle.BetaAngle : 0
            });
        }

        await DataService.CreateMultipleTranAsync(analyticalElements);
        return analyticalElements;
    }

    /// <summary>
    /// CreateCondition runs second, so it works on the physical elements and chain ends as
    /// ConnectorSearchFromGroups leaves them. Nothing is persisted here.
    /// </summary>
    public override Task<List<PhysicalElementInfo>> CreatePhysicalElements()
    {
        ConnectorSearchFromGroups();
        CreateCondition();
        return Task.FromResult(physicalElements);
    }

    /// <summary>
    /// The start and end of each physical element get a condition only when a main name is set on
    /// that side. A release row for the end's analytical element takes priority over the node's
    /// connection flags.
    /// </summary>
    private void CreateCondition()
    {
        foreach (var physicalElement in physicalElements)
        {
            if (physicalElement.StartMainName != "")
            {
                var startRelease = rawReleases.Where(r =>
                    r.ContainsKey("Element") && r["Element"] == physicalElement.StartAnalytical.ToString());

                // The start uses the first matching release row and the end uses the last one. If
                // a row lacks Uy or Uz, the condition is left unchanged.
                if (startRelease is { } && startRelease.Count() > 0)
                {
                    var dicStart = startRelease.First();
                    if (dicStart.ContainsKey("Uy") && dicStart.ContainsKey("Uz"))
                    {
                        var uy = dicStart["Uy"];
                        var uz = dicStart["Uz"];

                        // "P" when Uy or Uz is exactly "0", otherwise "R". For example, Uy "-" and
                        // Uz "0" gives "P".
                        if ((uy != "-" && uy == "0") || (uz != "-" && uz == "0"))
                            physicalElement.StartCondition = "P";

                        else physicalElement.StartCondition = "R";
                    }
                }
                else
                {
                    // With no release row, the chain's start node supplies the condition instead.
                    var nodeId = chainEnds[physicalElement.PhysicalElement].Start;

                    var node = rawNodes.FirstOrDefault(n => n.Node == nodeId);

                    if (node is { })
                    {
                        // Rotations must all be "-" to go further. Then all three translations "+"
                        // gives "P", and any one "+" gives "S". For example, ConnX "+" with ConnY
                        // and ConnZ "-" gives "S". Every other case, including a missing node,
                        // gives "R".
                        if (node.ConnUX == "-" && node.ConnUY == "-" && node.ConnUZ == "-")
                        {
                            if (node.ConnX == "+" && node.ConnY == "+" && node.ConnZ == "+")
                                physicalElement.StartCondition = "P";

                            else if (node.ConnX == "+" || node.ConnY == "+" || node.ConnZ == "+")
                                physicalElement.StartCondition = "S";

                            else physicalElement.StartCondition = "R";
                        }
                        else physicalElement.StartCondition = "R";
                    }
                    else physicalElement.StartCondition = "R";
                }
            }

            // Similar logic for EndCondition
            if (physicalElement.EndMainName != "")
            {
                {
                    var endRelease = rawReleases.Where(r =>
                        r.ContainsKey("Element") && r["Element"] == physicalElement.EndAnalytical.ToString());

                    if (endRelease is { } && endRelease.Count() > 0)
                    {
                        // Same rule as the start, using the last matching release row and the
                        // chain's end node.
                        var dicEnd = endRelease.Last();
                        if (dicEnd.ContainsKey("Uy") && dicEnd.ContainsKey("Uz"))
                        {
                            var uy = dicEnd["Uy"];
                            var uz = dicEnd["Uz"];

                            if ((uy != "-" && uy == "0") || (uz != "-" && uz == "0"))
                                physicalElement.EndCondition = "P";
                            else physicalElement.EndCondition = "R";
                        }
                    }
                    else
                    {
                        var nodeIdEnd = chainEnds[physicalElement.PhysicalElement].End;

                        var node = rawNodes.FirstOrDefault(n => n.Node == nodeIdEnd);

                        if (node is { })
                        {
                            if (node.ConnUX == "-" && node.ConnUY == "-" && node.ConnUZ == "-")
                            {
                                if (node.ConnX == "+" && node.ConnY == "+" && node.ConnZ == "+")
                                    physicalElement.EndCondition = "P";

                                else if (node.ConnX == "+" || node.ConnY == "+" || node.ConnZ == "+")
                                    physicalElement.EndCondition = "S";

                                else physicalElement.EndCondition = "R";
                            }
                            else physicalElement.EndCondition = "R";
                        }
                        else physicalElement.EndCondition = "R";
                    }
                }
            }
        }
    }

    /// <summary>
    /// Needs physicalElements and analyticalElements to be filled first. Each physical element's
    /// analyticals are found by Item, and their force rows are labelled in place before being
    /// persisted.
    /// </summary>
    public override async Task<List<MemberForceInfo>> CreateMemberForces()
    {
        memberForces.Clear();
        foreach (var physicalElement in physicalElements)
        {
            // Computing the first and last analytical related with the physical elements.
            var analyticals = analyticalElements.Where(a => physicalElement.AllAnalyticals.Contains(a.Item));
            

            foreach (var analytical in analyticals)
            {
                // The smallest and largest Ns of an element mark its start and end sections. For
                // example, Ns 1, 2 and 3 make 1 the start and 3 the end. An element with no force
                // rows is skipped.
                var rfs = rawForces.Where(rf => rf.Analytical == analytical.Item);                
                
                var sections = rfs.Select(f => f.Ns).ToArray();
                if (sections.Length == 0) continue;
                var minSection = sections.Min();
                var maxSection = sections.Max();
                
                // IMPORTANT
                // Computing of the forces based in the analytical.
                // Checking if the force is start or end of the physical and setting the values needed.
                foreach (var f in rfs)
                {
                    f.PhysicalId = physicalElement.Id;
                    f.Physical = physicalElement.PhysicalElement;
                    f.AnalyticalId = analytical.Id;
                    // Start rows get "S", negated Fy and Fz, and the start node. End rows get "E"
                    // and the end node. When min equals max, every row takes the start branch.
                    // Middle sections are labelled with ids but never added.
                    if (f.Ns == minSection)
                    {
                        f.StartEnd = "S";
                        f.Fy = f.Fy * -1;
                        f.Fz = f.Fz * -1;
                        f.Node = analytical.NodeStart;
                        memberForces.Add(f);
                    }
                    else if (f.Ns == maxSection)
                    {
                        f.StartEnd = "E";
                        f.Node = analytical.NodeEnd;
                        memberForces.Add(f);
                    }

                    // Inverting of Mx and My.
                    f.Mx = f.Mx * -1;
                    // Mx and My are negated on every row, including middle sections that are not
                    // returned.
                    f.My = f.My * -1;
                }
            }
        }

        // Only the start and end rows collected above are persisted and returned.
        await DataService.CreateMultipleTranAsync(memberForces);

        return memberForces;
    }
}
