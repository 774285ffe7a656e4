/*
 * Tests MemberForceIndex.Calculate and CsvReader without a server. Calculate keeps only the force
 * rows at the start analytical of a physical element, and of those only the extreme rows. With
 * true it treats a group of elements as one. CsvReader works out the delimiter, renames headers,
 * drops the lines it is told to drop and stops at the first empty line.
 */
using System.Text;
using ConnectionApp.Server.Core;
using ConnectionApp.Server.Models.Tables;
using Microsoft.AspNetCore.Http;

namespace ConnectionApp.Server.Tests;

public class ForceRulesTests
{
    private static MemberForceInfo Force(int analytical, float n, float fy = 0, string startEnd = "S") =>
        new() { Analytical = analytical, StartEnd = startEnd, N = n, Fy = fy };

    /// <summary>
    /// Only StartAnalytical is set, so the rows Calculate keeps must come from the start ("S") rows
    /// of that analytical.
    /// </summary>
    private static PhysicalElementInfo Physical(int startAnalytical) => new() { StartAnalytical = startAnalytical };

    [Fact]
    public void TheExtremeRowOfEachForceIsKept()
    {
        // The most N, the most Fy, the least N; the row between them and the rows of other ends are left out.
        var forces = new List<MemberForceInfo> { Force(1, 10, 2), Force(1, 5, 3), Force(1, 7, 2.5f), Force(1, -4, 1), Force(2, 99, 99), Force(1, 99, 99, "E") };

        // Of the analytical 1 "S" rows, N = 10 is the most N, (5, 3) has the most Fy and -4 is the
        // least N. The row (7, 2.5) beats none of them and is left out, so 3 rows remain.
        var indexed = MemberForceIndex.Calculate(forces, Physical(1)).ToList();

        Assert.Equal([-4f, 5f, 10f], indexed.Select(f => f.N).Order());
        Assert.All(indexed, f => Assert.Equal(1, f.IndexTotal));
    }

    [Fact]
    public void RowsBelowOneInEveryForceAreDropped()
    {
        // Both rows have N and Fy below 1 (0.5 and 0.9; -0.5 and 0.2), so nothing is kept.
        var forces = new List<MemberForceInfo> { Force(1, 0.5f, 0.9f), Force(1, -0.5f, 0.2f) };

        Assert.Empty(MemberForceIndex.Calculate(forces, Physical(1)));
    }

    [Fact]
    public void AGroupIsIndexedAcrossItsPhysicalElements()
    {
        var forces = new List<MemberForceInfo> { Force(1, 10), Force(2, 20) };
        var physicals = new[] { Physical(1), Physical(2) };

        // Without the flag each physical element is indexed on its own, giving one row each. With
        // true the two are taken as one group, and only the N = 20 row is left.
        Assert.Equal(2, MemberForceIndex.Calculate(forces, physicals).Count());
        Assert.Equal(20, MemberForceIndex.Calculate(forces, physicals, true).Single().N);
    }

    private static Task<CsvReader> Read(string text, List<int>? linesToDelete = null)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Wraps the text as an uploaded file named file.csv, so the reader gets the same input as
        // a form upload.
        return new CsvReader().ReadAsync(new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "file.csv"), linesToDelete);
    }

    [Fact]
    public async Task CsvReaderFindsTheDelimiter()
    {
        var semicolons = await Read("Coord/X;Value\n1;2,5\n3;4,5");
        var tabs = await Read("A\tB\n1\t2");

        // The "/" in the header Coord/X becomes "_", and 2,5 is kept as text with its comma.
        Assert.Equal(["1", "3"], semicolons.Data.Select(row => row["Coord_X"]));
        Assert.Equal("2,5", semicolons.Data[0]["Value"]);
        Assert.Equal("2", tabs.Data.Single()["B"]);
    }

    [Fact]
    public async Task CsvReaderSkipsLinesAndStopsAtTheFirstEmptyLine()
    {
        var reader = await Read("TABLE: Frames\nFrame,Length\nText,m\n1,3\n,\n2,6\n\n3,9", [0, 2]);

        Assert.Equal(["1", "2"], reader.Data.Select(row => row["Frame"]));
    }
}
