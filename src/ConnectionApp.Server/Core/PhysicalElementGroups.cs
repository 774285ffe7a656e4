/*
 * Assigns each physical element to a named group and records any new group in both lists passed
 * in. The name is a category code built from the element's kind, its end conditions and the kinds
 * of members at its ends. It is followed by a number that GetGroupProfileNumber hands out per
 * profile within that category. Those numbers live in the static groupCounters dictionary, which
 * Calculate clears and, when recalculating, seeds from existing group names before classifying the
 * elements. An element whose group name already exists reuses that group's id.
 */
using ConnectionApp.Server.Models.Tables;

namespace ConnectionApp.Server.Core;

public class PhysicalElementGroups
{
    /// <summary>
    /// Maps category code to a map of profile to number. It is cleared at the start of each
    /// Calculate call, so its contents are only meaningful inside that call's lock.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, int>> groupCounters = new Dictionary<string, Dictionary<string, int>>();

    private static int GetGroupProfileNumber(string group, string profile)
    {
        var g = group.Trim();
        var p = profile.Trim();

        if (!groupCounters.TryGetValue(g, out var profileCounters))
        {
            profileCounters = new Dictionary<string, int>();
            groupCounters[g] = profileCounters;
        }

        // A new profile gets the smallest positive number not yet taken in its category. Example:
        // if Pb already holds 1 and 3, the next new profile gets 2, while a profile seen before
        // keeps its number.
        if (!profileCounters.TryGetValue(p, out var number))
        {
            var usedNumbers = new HashSet<int>(profileCounters.Values);
            number = 1;
            while (usedNumbers.Contains(number))
                number++;

            profileCounters[p] = number;
        }

        return number;
    }

    /// <summary>
    /// A null or empty condition counts as both P and R, and an empty main name as both Beam and
    /// Column, so incomplete data satisfies the first rule below that accepts it.
    /// </summary>
    private static bool IsConditionP(string condition) => condition == "P" || string.IsNullOrEmpty(condition);
    private static bool IsConditionR(string condition) => condition == "R" || string.IsNullOrEmpty(condition);

    private static bool IsMainNameValid(string mainName, string expected) => mainName == expected || string.IsNullOrEmpty(mainName);

    private static bool IsMixedCondition(bool startP, bool endR, bool startR, bool endP) => (startP && endR) || (startR && endP);

    public static void Calculate(List<PhysicalElementGroupInfo> existingGroups, List<PhysicalElementGroupInfo> newGroups, PhysicalElementInfo physicalElement, bool recalculate = false)
    {
        Calculate(existingGroups, newGroups, new List<PhysicalElementInfo> { physicalElement }, recalculate);
    }

    public static void Calculate(List<PhysicalElementGroupInfo> existingGroups, List<PhysicalElementGroupInfo> newGroups, List<PhysicalElementInfo> physicalElements, bool recalculate = false)
    {
        // the counters are shared: one grouping at a time
        lock (groupCounters)
        {
            groupCounters.Clear();

            var groupsSet = new HashSet<string>(existingGroups.Select(g => g.GroupName));

            if (recalculate)
            {
                // A name such as "Pb-2" reserves number 2 in category Pb under a key of the form
                // profile_2, so new profiles skip that number. Names with no numeric part after
                // the first '-', such as "Mm", are skipped.
                foreach (var group in groupsSet)
                {
                    var groupAndProfile = group.Split('-')[0];
                    if (group.Split('-').Length < 2 || !int.TryParse(group.Split('-')[1], out var profile))
                        continue;

                    if (!groupCounters.ContainsKey(groupAndProfile))
                    {
                        groupCounters.Add(groupAndProfile, new Dictionary<string, int>());
                    }

                    groupCounters[groupAndProfile].Add($"profile_{profile}", profile);
                }
            }

            foreach (var physicalElement in physicalElements)
            {
                var mainName = physicalElement.NamePhysical?.Trim() ?? "";
                var group = new PhysicalElementGroupInfo
                {
                    GroupId = Guid.NewGuid().ToString(),
                    ProjectId = physicalElement.ProjectId
                };

                // The end main names are compared case-sensitively with "Beam" and "Column",
                // unlike the case-insensitive check on the element's own name.
                if (string.Equals(mainName, "Beam", StringComparison.OrdinalIgnoreCase))
                {
                    var startCondition = physicalElement.StartCondition!;
                    var endCondition = physicalElement.EndCondition!;
                    var startMainName = physicalElement.StartMainName!;
                    var endMainName = physicalElement.EndMainName!;

                    var startP = IsConditionP(startCondition);
                    var endP = IsConditionP(endCondition);
                    var startR = IsConditionR(startCondition);
                    var endR = IsConditionR(endCondition);

                    var startBeam = IsMainNameValid(startMainName, "Beam");
                    var endBeam = IsMainNameValid(endMainName, "Beam");
                    var startColumn = IsMainNameValid(startMainName, "Column");
                    var endColumn = IsMainNameValid(endMainName, "Column");

                    bool isPb = startP && endP && startBeam && endBeam;
                    bool isPc = startP && endP && startColumn && endColumn;
                    bool isRb = startR && endR && startBeam && endBeam;
                    bool isRc = startR && endR && startColumn && endColumn;
                    bool isMb = IsMixedCondition(startP, endR, startR, endP) && startBeam && endBeam;
                    bool isMc = IsMixedCondition(startP, endR, startR, endP) && startColumn && endColumn;
                    bool isPm = startP && endP && startMainName != endMainName;
                    bool isRm = startR && endR && startMainName != endMainName;

                    // The first matching rule wins. Example: P at a Beam start and R at a Beam end
                    // gives Mb. P at both ends with a Beam at the start and a Column at the end
                    // fails Pb and Pc and gives Pm. Anything unmatched falls to Mm.
                    if (isPb) group.GroupName = "Pb";
                    else if (isPc) group.GroupName = "Pc";
                    else if (isRb) group.GroupName = "Rb";
                    else if (isRc) group.GroupName = "Rc";
                    else if (isMb) group.GroupName = "Mb";
                    else if (isMc) group.GroupName = "Mc";
                    else if (isPm) group.GroupName = "Pm";
                    else if (isRm) group.GroupName = "Rm";
                    else group.GroupName = "Mm";

                    // In this branch Mm also gets a profile number, unlike the bare Mm given below
                    // to elements of an unknown kind.
                    group.GroupName = $"{group.GroupName}-{GetGroupProfileNumber(group.GroupName, physicalElement.Profile)}";
                }
                else if (string.Equals(mainName, "Column", StringComparison.OrdinalIgnoreCase))
                {
                    group.GroupName = $"C-{GetGroupProfileNumber("C", physicalElement.Profile)}";
                }
                else if (string.Equals(mainName, "H-Brace", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(mainName, "V-Brace", StringComparison.OrdinalIgnoreCase))
                {
                    var groupBrace = string.Equals(mainName, "H-Brace", StringComparison.OrdinalIgnoreCase) ? "Hb" : "Vb";
                    group.GroupName = $"{groupBrace}-{GetGroupProfileNumber(groupBrace, physicalElement.Profile)}";
                }
                else
                {
                    group.GroupName = "Mm";
                }

                // Group names stay unique. A name already present, whether from the caller or from
                // an earlier element in this loop, reuses that group's id, and the freshly built
                // group is discarded.
                if (!groupsSet.Contains(group.GroupName))
                {
                    physicalElement.GroupId = group.GroupId;
                    existingGroups.Add(group);
                    newGroups.Add(group);
                    groupsSet.Add(group.GroupName);
                }
                else
                {
                    var groupAdded = existingGroups.First(g => g.GroupName == group.GroupName);
                    physicalElement.GroupId = groupAdded.GroupId;
                }
            }
        }
    }
}
