/*
 * Provides an immutable three-component vector whose only operation is a parallel test, plus
 * static helpers that order physical-element groups by name and join values with hyphens.
 * IsParallelTo builds the cross product and compares each component with a fixed absolute
 * tolerance. CombineToString produces the same name-number form that SortGroups splits apart.
 */
using ConnectionApp.Server.Models.Tables;
using Microsoft.Extensions.Primitives;
using System;
namespace ConnectionApp.Server.Core
{
    public class Vector3D
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        /// <summary>
        /// The tolerance is absolute and not scaled by length. So (1000,0,0) and (1000,0.01,0) have
        /// a Z cross component of 10 and are not parallel.
        /// </summary>
        private const double Tolerance = 0.000001;

        public Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public bool IsParallelTo(Vector3D other)
        {
            // Opposite vectors pass too, since (1,0,0) and (-2,0,0) give a zero cross product, and
            // a zero vector is parallel to any vector.
            var cross = CrossProduct(this, other);
            return Math.Abs(cross.X) < Tolerance && Math.Abs(cross.Y) < Tolerance && Math.Abs(cross.Z) < Tolerance;
        }

        private static Vector3D CrossProduct(Vector3D a, Vector3D b)
        {
            return new Vector3D(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }
    }

    public static class Utils
    {
        /// <summary>
        /// Orders groups named prefix-number by prefix, then by the number read as an integer, so
        /// A-2 comes before A-10. For example, B-1, A-10, A-2 and C come out as A-2, A-10, B-1, C.
        /// </summary>
        public static IEnumerable<PhysicalElementGroupInfo> SortGroups(List<PhysicalElementGroupInfo> unsortedGroups)
        {
            List<PhysicalElementGroupInfo> sortedGroups = [];
            Dictionary<string, List<int>> groupedItems = [];

            foreach (var group in unsortedGroups)
            {
                // Only the first two hyphen-separated parts are used, and a null GroupName makes
                // Split throw.
                string[] parts = group.GroupName.Split('-');
                if (!groupedItems.ContainsKey(parts[0]))
                {
                    groupedItems.Add(parts[0], []);
                }

                // A suffix that is not an integer records no number, so that group ends up among
                // the leftovers; a repeated number is recorded once.
                if (parts.Length > 1 && int.TryParse(parts[1], out int subGroup) && !groupedItems[parts[0]].Contains(subGroup))
                {
                    groupedItems[parts[0]].Add(subGroup);
                }
            }
            // Prefixes are ordered with the default string comparer, and the numbers within each
            // prefix numerically.
            foreach (var pair in groupedItems.OrderBy(x => x.Key))
            {
                var subGroups = pair.Value.Order().ToList();
                foreach (var val in subGroups)
                {
                    string groupName = $"{pair.Key}-{val}";
                    // The name is rebuilt from the parsed number, so A-02 becomes A-2, is not
                    // found, and falls to the leftovers. When names repeat, Find takes only the
                    // first.
                    var item = unsortedGroups.Find(gr => gr.GroupName == groupName);
                    if (item != null)
                    {
                        sortedGroups.Add(item);
                    }
                }
            }
            // a group whose name is not {name}-{number} comes last, in the order given
            sortedGroups.AddRange(unsortedGroups.Except(sortedGroups));

            // Except returns distinct leftovers, so repeated unmatched entries appear only once.
            return sortedGroups;
        }

        /// <summary>
        /// Joins each item's text with '-', and null items become empty text; ("A", 3) gives A-3,
        /// the form SortGroups reads.
        /// </summary>
        public static string CombineToString(params object[] items)
        {
            return string.Join('-', items);
        }
    }
}
