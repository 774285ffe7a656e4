/*
 * Checks the export endpoints on a project brought in by ServerFixture.ImportAsync, and on small
 * projects built through the API. The zip holds CSV files and an HTML report, and the XML has one
 * Object per physical element. Profile names are turned into designations from each project's
 * PropSections, in a different way for staad and lira. CsvExport and HtmlExport are also called
 * directly on anonymous rows.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ConnectionApp.Server.Core;
using ConnectionApp.Server.Models.Tables;

namespace ConnectionApp.Server.Tests;

[Collection("Server")]
public class ExportTests(ServerFixture server)
{
    private readonly HttpClient client = server.CreateClient();

    /// <summary>
    /// Throws if the entry is missing, because of the ! on GetEntry.
    /// </summary>
    private static string Read(ZipArchive zip, string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();

    [Fact]
    public async Task ZipHoldsTheCsvFilesAndAFilledReport()
    {
        var (projectId, _) = await server.ImportAsync("lira");

        // The query parameter is spelled devider. Without it the same request gets 400, as checked
        // at the end of the test.
        var response = await client.GetAsync($"/api/export/zip/{projectId}?devider=;");
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());

        Assert.Equal("application/zip", response.Content.Headers.ContentType!.MediaType);
        // Rows are split on CRLF, and each field, the last one included, is followed by the
        // delimiter, so a row ends with ";Mc-1;".
        var elements = Read(zip, "physical_elements.csv").Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(4, elements.Length);
        Assert.EndsWith(";Mc-1;", elements.Single(e => e.StartsWith("3;")));
        Assert.Contains(Read(zip, "forces.csv").Split("\r\n"), row => row.StartsWith("3;3;1;S;2;") && row.EndsWith(";Mc-1;"));
        var report = Read(zip, "project_report.html");
        // The report must have no #NAME# token left, so every placeholder in the template has been
        // filled.
        Assert.DoesNotMatch(new Regex("#[A-Z_0-9]+#"), report);
        Assert.Contains("5.2 Mc-1", report);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/export/zip/{projectId}")).StatusCode);
    }

    [Fact]
    public async Task XmlModelHasAnObjectPerPhysicalElement()
    {
        var (projectId, _) = await server.ImportAsync("lira");
        // Adds an element whose start analytical, 99, is not in the imported project.
        await client.PostAsJsonAsync("/api/physical-elements", new PhysicalElementInfo { ProjectId = projectId, GroupId = "none", PhysicalElement = 9, StartAnalytical = 99 }, ServerFixture.Json);

        var file = await client.GetAsync($"/api/export/xml/{projectId}");
        var model = XDocument.Parse(await client.GetStringAsync($"/api/export/xml/text/{projectId}")).Root!;

        Assert.Equal("application/xml", file.Content.Headers.ContentType!.MediaType);
        // The download and the text endpoint must give the same document.
        Assert.Equal(XDocument.Load(await file.Content.ReadAsStreamAsync()).ToString(), model.Document!.ToString());
        Assert.Equal(4, model.Elements("Object").Count());
        var beam = model.Elements("Object").Single(o => o.Element("UserDefinedAttributes")!.Element("PhysicalElement")!.Value == "3");
        var attributes = beam.Element("UserDefinedAttributes")!;
        Assert.Equal("HI200-5.6-8.5*100", beam.Element("Attributes")!.Attribute("Profile")!.Value);
        // Start point, then " / ", then end point, each written as three coordinates separated by
        // spaces.
        Assert.Equal("0 0 3000 / 6000 0 3000", beam.Element("StartEndPoints")!.Value);
        Assert.Equal(("Mc-1", "2_-6_-3_-1_-4_-6"), (attributes.Element("Group")!.Value, attributes.Element("S")!.Value));
    }

    /// <summary>
    /// Exports the XML of a project whose physical elements have these profiles, and gives back each one's Profile attribute.
    /// </summary>
    private async Task<string[]> ProfileDesignations(string software, List<Dictionary<string, string>> propSections, params string[] profiles)
    {
        // The project gets a new Id in its constructor and is posted with that Id. Element i then
        // gets Profile profiles[i - 1] and starts and ends at analytical i, and the objects are
        // sorted by element number so the result lines up with profiles.
        var project = new ProjectInfo { Software = software, PropSections = propSections };
        await client.PostAsJsonAsync("/api/projects", project, ServerFixture.Json);
        var items = Enumerable.Range(1, profiles.Length).ToArray();
        await client.PostAsJsonAsync("/api/analyticalelements/batch", items.Select(i => new AnalyticalElementInfo { ProjectId = project.Id, Item = i }), ServerFixture.Json);
        await client.PostAsJsonAsync("/api/physical-elements/batch", items.Select(i => new PhysicalElementInfo
        {
            ProjectId = project.Id, GroupId = "none", PhysicalElement = i, Profile = profiles[i - 1], StartAnalytical = i, EndAnalytical = i
        }), ServerFixture.Json);

        var model = XDocument.Parse(await client.GetStringAsync($"/api/export/xml/text/{project.Id}")).Root!;
        return model.Elements("Object")
            .OrderBy(o => int.Parse(o.Element("UserDefinedAttributes")!.Element("PhysicalElement")!.Value))
            .Select(o => o.Element("Attributes")!.Attribute("Profile")!.Value)
            .ToArray();
    }

    /// <summary>
    /// Depth and width are read under keys that can be changed, because the lira rows use H and Bf
    /// while the staad rows use Depth and Width.
    /// </summary>
    private static Dictionary<string, string> Section(string key, string name, string depth, string width, string tw, string tf, string depthKey = "Depth", string widthKey = "Width") =>
        new() { [key] = name, [depthKey] = depth, [widthKey] = width, ["Tw"] = tw, ["Tf"] = tf };

    [Fact]
    public async Task StaadProfilesAreDesignatedFromTheirSections()
    {
        var sections = new List<Dictionary<string, string>>
        {
            Section("Name", "W12X26", "0.25", "0.125", "0.0078125", "0.015625"),
            Section("Name", "UPN200", "0.25", "0.0625", "0.0078125", "0.015625"),
            Section("Name", "100X100X10", "0.125", "0.125", "0", "0.015625"),
            Section("Name", "1143", "0.125", "0", "0", "0.0078125"),
        };

        var designations = await ProfileDesignations("staad", sections, "W12X26", "UPN200", "L100X100X10", "PIP1143", "CHS1143", "W99X99");

        // Traced from the sections: W12X26 is HI, then depth-Tw-Tf*width. UPN200 is UI, then
        // depth-Tw-Tf-width. L100X100X10 finds section 100X100X10 and gives depth X width X Tf.
        // PIP1143 and CHS1143 both find 1143 and give PIP, depth 125 and Tf 7.8125. W99X99 has no
        // section and stays as it is.
        Assert.Equal(["HI250-7.8125-15.625*125", "UI250-7.8125-15.625-62.5", "L125X125X15.625", "PIP1257.8125", "PIP1257.8125", "W99X99"], designations);
    }

    [Fact]
    public async Task LiraProfilesAreDesignatedFromTheirSections()
    {
        var sections = new List<Dictionary<string, string>>
        {
            Section("sect", "20Б1", "200", "100", "5,6", "8,5", "H", "Bf"),
            Section("sect", "20П", "200", "76", "5,2", "9", "H", "Bf"),
            Section("sect", "100x8", "100", "100", "0", "8", "H", "Bf"),
        };

        var designations = await ProfileDesignations("lira", sections, "Двутавр 20Б1", "Швеллер 20П", "Уголок 100x8", "Двутавр 99Б9");

        // A lira profile is found by the section name after its first word. The angle uses *
        // between its values where staad uses X. 99Б9 has no section and keeps its text.
        Assert.Equal(["HI200-5.6-8.5*100", "UI200-5.2-9-76", "L100*100*8", "Двутавр 99Б9"], designations);
    }

    [Fact]
    public void CsvExportWritesTheLengthWithTheDecimalSeparatorOfTheDevider()
    {
        var rows = new[] { new { Name = "a", Length = "2.5" } };
        var commaRows = new[] { new { Name = "a", Length = "2,5" } };

        // Each field is followed by the delimiter and each line ends in CRLF. With ";" the point
        // in 2.5 becomes a comma, and with "," the comma in 2,5 becomes a point.
        Assert.Equal("Name;Length;\r\na;2,5;\r\n", CsvExport.Create(rows, ";"));
        Assert.Equal("Name,Length,\r\na,2.5,\r\n", CsvExport.Create(commaRows, ","));
    }

    [Fact]
    public void HtmlExportEncodesValuesAndShowsNullAsNotAvailable()
    {
        var html = HtmlExport.Create(new[] { new { Name = "<b>&", Group = (string?)null } });

        // Values are HTML-encoded, and null is shown as N/A. The header cells come from the
        // property names.
        Assert.Contains("<td>&lt;b&gt;&amp;</td><td>N/A</td>", html);
        Assert.Contains("<th>Name</th><th>Group</th>", html);
    }
}
