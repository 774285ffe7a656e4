/*
 * Marks which member-force rows govern a connection by setting IndexTotal to 1 on rows that hold
 * an extreme value of some float force component, and returns only those rows. The public
 * overloads collect the rows whose analytical id and start/end flag match each physical element's
 * ends. The private Calculate runs SetIndexBy over every significant component, and SetIndexBy
 * takes that component's minimum and maximum. SetIndexTotalByValue then separates rows tied at an
 * extreme by ranking them on the other components. The rows are the caller's own objects and are
 * changed in place.
 */
using System.Reflection;
using ConnectionApp.Server.Models.Tables;

namespace ConnectionApp.Server.Core;

public class MemberForceIndex
{
    #region Properties
    private static class MemberForceInfoField
    {
        /// <summary>
        /// Public instance float properties of MemberForceInfo, found once by reflection in the
        /// static constructor; these are the components compared when rows are ranked.
        /// </summary>
        public static PropertyInfo[] MemberForceInfoProperties { get; private set; }

        static MemberForceInfoField()
        {
            MemberForceInfoProperties = typeof(MemberForceInfo)
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.PropertyType == typeof(float))
                .ToArray();
        }
    }
    #endregion

    #region Methods
    public static IEnumerable<MemberForceInfo> Calculate(
        List<MemberForceInfo> rawMemberForces, 
        PhysicalElementInfo physicalElement,
        bool indexByGroup = false)
    {
        return Calculate(
            rawMemberForces, 
            new List<PhysicalElementInfo> { physicalElement }, 
            indexByGroup
        );
    }

    public static IEnumerable<MemberForceInfo> Calculate(
        List<MemberForceInfo> rawMemberForces, 
        IEnumerable<PhysicalElementInfo> physicalElements,
        bool indexByGroup = false)
    {
        if (!physicalElements.Any())
            return Enumerable.Empty<MemberForceInfo>();

        var result = new List<MemberForceInfo>();

        foreach (var physical in physicalElements)
        {
            // An id of zero or less means that end has no analytical member, so no rows are looked
            // up for it.
            if (physical.StartAnalytical > 0)
            {
                var forces = rawMemberForces
                    .Where(mf => mf.StartEnd == "S" && mf.Analytical == physical.StartAnalytical)
                    .ToArray();

                if (forces.Length > 0)
                {
                    result.AddRange(Calculate(forces));
                }
            }
            
            if (physical.EndAnalytical > 0)
            {
                var forces = rawMemberForces
                    .Where(mf => mf.StartEnd == "E" && mf.Analytical == physical.EndAnalytical)
                    .ToArray();

                if (forces.Length > 0)
                {
                    result.AddRange(Calculate(forces));
                }
            }
        }

        // With several elements, each end is ranked again across all elements together, so a row
        // marked within its own element can lose its mark to a larger value on another element;
        // the inner Calculate resets IndexTotal before ranking.
        if (indexByGroup && physicalElements.Count() > 1)
        {
            var startForces = result.Where(mf => mf.StartEnd == "S").ToArray();
            var endForces = result.Where(mf => mf.StartEnd == "E").ToArray();

            result.Clear();

            if (startForces.Length > 0)
            {
                result.AddRange(Calculate(startForces));
            }

            if (endForces.Length > 0)
            {
                result.AddRange(Calculate(endForces));
            }
        }

        // Rows never marked keep IndexTotal 0 and are dropped; Distinct removes repeats according
        // to MemberForceInfo's equality.
        return result.Where(mf => mf.IndexTotal > 0).Distinct();
    }

    private static IEnumerable<MemberForceInfo> Calculate(IEnumerable<MemberForceInfo> forces)
    {
        var forcesArray = forces.ToArray();

        foreach (var force in forcesArray)
        {
            // Clears marks from an earlier pass, so a row marked only in a former grouping does
            // not keep its mark here.
            force.IndexTotal = 0;
        }

        // A component whose magnitude stays below 1 on every row is treated as insignificant and
        // never ranked.
        var memberForceInfoProperties = new HashSet<PropertyInfo>(
            MemberForceInfoField.MemberForceInfoProperties
                .Where(x => forcesArray.Select(y => GetValueOrZero(x, y)).Any(z => Math.Abs(z) >= 1))
        );

        foreach (var memberForceInfoProp in memberForceInfoProperties)
        {
            // Example: rows A (N=5, V=2), B (N=5, V=3), C (N=-4, V=0). For N, the minimum -4 marks
            // C alone. The maximum 5 is shared by A and B, so V breaks the tie and its maximum 3
            // marks B. Ranking V then marks B again, and A stays 0.
            SetIndexBy(forcesArray, memberForceInfoProp, memberForceInfoProperties.Where(x => x != memberForceInfoProp));
        }

        return forcesArray;
    }

    private static void SetIndexBy(MemberForceInfo[] forcesArray, PropertyInfo property, IEnumerable<PropertyInfo> propertyToProcess)
    {
        var minValue = forcesArray.Min(x => GetValueOrZero(property, x));
        // A minimum above -1 or a maximum below 1 is skipped, so a component marks rows only on a
        // side where it is significant.
        if (minValue <= -1)
        {
            SetIndexTotalByValue(forcesArray, property, propertyToProcess, minValue);
        }
        var maxValue = forcesArray.Max(x => GetValueOrZero(property, x));
        if (maxValue >= 1)
        {
            SetIndexTotalByValue(forcesArray, property, propertyToProcess, maxValue);
        }
    }

    private static void SetIndexTotalByValue(
        MemberForceInfo[] forcesArray, 
        PropertyInfo property, 
        IEnumerable<PropertyInfo> propertyToProcess, 
        float filterValue)
    {
        // Exact float equality selects the rows tied at the extreme.
        var filteredForcesArray = forcesArray.Where(x => GetValueOrZero(property, x) == filterValue).ToArray();

        var propertyToProcessHashSet = new HashSet<PropertyInfo>(
            propertyToProcess
                .Where(x => filteredForcesArray.Select(y => GetValueOrZero(x, y)).Any(z => Math.Abs(z) >= 1))
        );

        var filteredForcesLength = filteredForcesArray.Length;
        if (filteredForcesLength > 1)
        {
            // When several rows tie, they are ranked by any other component that is significant
            // among them; if there is none, every tied row is marked.
            if (propertyToProcessHashSet.Count() > 0)
            {
                foreach (var p in propertyToProcessHashSet)
                {
                    SetIndexBy(filteredForcesArray, p, propertyToProcessHashSet.Where(x => x != property));
                }
            }
            else
            {
                foreach (var filteredForce in filteredForcesArray)
                {
                    filteredForce.IndexTotal = 1;
                }
            }
        }
        else
        {
            if (filteredForcesLength == 1)
            {
                filteredForcesArray[0].IndexTotal = 1;
            }
        }
    }

    public static float GetValueOrZero(PropertyInfo property, MemberForceInfo memberForceInfo)
    {
        return (float)(property.GetValue(memberForceInfo) ?? 0);
    }
    #endregion
}
