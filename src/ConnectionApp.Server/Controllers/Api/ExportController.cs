/*
 * Builds downloadable exports of one project's structural data. The zip export reads HTML/CSS
 * templates and images from Assets/reports under the current directory and fills their #...#
 * placeholders. It then adds two CSV files and the finished HTML report to an in-memory archive.
 * Both XML endpoints share GetXMLDocument, which loads the project, groups, elements, geometry and
 * member forces by project_id. It then emits one Beam object per physical element, converting
 * profile names into Lira- or Staad-style designations. Member forces in both exports are
 * recalculated through MemberForceIndex.Calculate before they are written.
 */
using ConnectionApp.Server.Core;
using ConnectionApp.Server.Models.Tables;
using Microsoft.AspNetCore.Mvc;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace ConnectionApp.Server.Controllers.Api;

/// <summary>
/// Every action below is served under api/export; DataService, Configuration and LogError used here
/// come from BaseController.
/// </summary>
[Route("api/export")]
public class ExportController : BaseController<ExportController>
{
    public ExportController(ILogger<ExportController> logger,
        IDataService dataService,
        IConfiguration configuration,
        IServiceProvider serviceProvider)
        : base(logger, dataService, configuration, serviceProvider)
    {
    }
    /// <summary>
    /// Each call queries DataService for all MemberForceInfo rows whose project_id column equals
    /// projectId and materializes them into a new list, which callers later filter, deduplicate or
    /// replace.
    /// </summary>
    private async Task<List<MemberForceInfo>> LoadOrGetFromCache(string projectId)
    {
        var memberForces = await DataService.GetByColumnValueAsync<MemberForceInfo>("project_id", projectId);
        return memberForces.ToList();
    }

    /// <summary>
    /// devider is forwarded unchanged to each CsvExport.Create call; the response is a zip holding
    /// physical_elements.csv, forces.csv and project_report.html, in that order of creation.
    /// </summary>
    [HttpGet("zip/{projectId}")]
    public async Task<IActionResult> ExportDataToZip(string projectId, [FromQuery] string devider)
    {
        // Any exception, such as a missing template file or image folder, is logged and turned
        // into a plain 500 response, so no partial archive is ever returned.
        try
        {
            // The archive is opened with leaveOpen set to true, so disposing it writes the zip
            // directory into this stream without closing it; the bytes are read only after the
            // archive's using block ends.
            using (var memoryStream = new MemoryStream())
            {
                // --- Загрузка данных проекта ---
                using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                {
                    // The project must be loaded before anything else, because its Software value
                    // selects the partial template and the image folder.
                    var project = await DataService.GetByIdAsync<ProjectInfo>(projectId);

                    // --- Определяем пути для ресурсов ---
                    string resourceBasePath = "Assets/reports";
                    string cssFilePath = "report_templates/css/style.css";
                    string layoutsPath = "report_templates/layout";
                    string partialsPath = "report_templates/partials";
                    string imagesPath = "images";
                    string language = "en";

                    // For example, Software "Lira" gives "lira", so the partial becomes
                    // report_templates/partials/lira_en.html and images come from images/lira.
                    string templateFolderName = project.Software.ToLower();

                    // --- Загружаем главный логотип ---
                    string logoPath = Path.Combine(Directory.GetCurrentDirectory(), resourceBasePath, imagesPath, "logo.png");
                    // Paths are resolved against the process's current directory, so the app must
                    // run with the folder containing Assets as its working directory.
                    byte[] imageData = System.IO.File.ReadAllBytes(logoPath);

                    // --- Загружаем шаблоны ---
                    string masterLayoutPath = Path.Combine(
                        Directory.GetCurrentDirectory(),
                        resourceBasePath,
                        layoutsPath,
                        $"general_layout_{language}.html"
                    );

                    // The partial is specific to the analysis program and is injected into the
                    // master layout below.
                    string partialPath = Path.Combine(
                        Directory.GetCurrentDirectory(),
                        resourceBasePath,
                        partialsPath,
                        $"{templateFolderName}_{language}.html"
                    );

                    string cssPath = Path.Combine(
                        Directory.GetCurrentDirectory(),
                        resourceBasePath,
                        cssFilePath
                    );

                    // All three templates are read whole into memory; a missing file throws here
                    // and ends in the 500 branch.
                    string htmlContent = System.IO.File.ReadAllText(masterLayoutPath);
                    string partialContent = System.IO.File.ReadAllText(partialPath);
                    string cssContent = System.IO.File.ReadAllText(cssPath);

                    htmlContent = htmlContent.Replace("#CSS#", cssContent);
                    // The timestamp uses server local time and the current culture's default
                    // format.
                    htmlContent = htmlContent.Replace("#DATE#", DateTime.Now.ToString());
                    htmlContent = htmlContent.Replace("#PROJECT_NAME#", project.Name);
                    htmlContent = htmlContent.Replace("#SOFTWARE_NAME#", project.Software.ToUpper());
                    htmlContent = htmlContent.Replace("#CLIENT_NAME#", project.Client);
                    htmlContent = htmlContent.Replace("#CREATED_AT#", project.CreatedAt.ToString());
                    // The partial is inserted before the logo, image and table placeholders are
                    // replaced, so any of those placeholders written inside the partial are still
                    // filled by the later steps.
                    htmlContent = htmlContent.Replace("#PROGRAM_SPECIFIC_CONTENT#", partialContent);
                    htmlContent = htmlContent.Replace("#LOGO#", $"data:image/png;base64,{Convert.ToBase64String(imageData)}");
                   
                    // Загрузка картинок
                    string imagesPathFull = Path.Combine(Directory.GetCurrentDirectory(), resourceBasePath, imagesPath, templateFolderName);
                    // Files are sorted by full path so numbering is stable; the i-th file fills
                    // #IMAGE_{i+1:00}#, e.g. the third file replaces #IMAGE_03#, and a 100th file
                    // would target #IMAGE_100#.
                    var imageFiles = Directory.GetFiles(imagesPathFull).Order().ToArray();

                    for (int i = 0; i < imageFiles.Length; i++)
                    {
                        string imgPath = imageFiles[i];
                        var imgData = System.IO.File.ReadAllBytes(imgPath);
                        // Every file is embedded with a PNG data URI regardless of its real
                        // extension.
                        htmlContent = htmlContent.Replace($"#IMAGE_{i + 1:00}#", $"data:image/png;base64,{Convert.ToBase64String(imgData)}");
                    }

                    // --- Получаем данные ---
                    List<PhysicalElementGroupInfo> groupsResult = new();
                    // These lists are reassigned inside the tasks below and must not be read until
                    // Task.WhenAll completes.
                    List<PhysicalElementInfo> physicalElementsResult = new();
                    List<AnalyticalElementInfo> analyticalElementsResult = new();
                    
                    // Member forces load sequentially before the three parallel queries start.
                    List<MemberForceInfo> memberForcesResult = await LoadOrGetFromCache(projectId);

                    var groupTask = Task.Run(async () =>
                    {
                        groupsResult = (await DataService.GetByColumnValueAsync<PhysicalElementGroupInfo>("project_id", projectId)).ToList();
                        // Groups sort by the text before the first '-' and then by the number
                        // after it, so "B-10", "A-1", "B-2" become "A-1", "B-2", "B-10"; a missing
                        // or non-numeric second part sorts as 0.
                        groupsResult = groupsResult
                            .OrderBy(g => g.GroupName.Split('-')[0])
                            .ThenBy(g => int.TryParse(g.GroupName.Split('-').ElementAtOrDefault(1), out var number) ? number : 0).ToList();
                    });

                    // --- Параллельная задача: Физические элементы ---
                    var physicalElementsTask = Task.Run(async () =>
                    {
                        physicalElementsResult = (await DataService.GetByColumnValueAsync<PhysicalElementInfo>("project_id", projectId)).ToList();
                    });

                    // --- Параллельная задача: Анал-е элементы ---
                    var analyticalElementsTask = Task.Run(async () =>
                    {
                        analyticalElementsResult = (await DataService.GetByColumnValueAsync<AnalyticalElementInfo>("project_id", projectId)).ToList();
                    });

                    // All three lists are filled only once this await returns.
                    await Task.WhenAll(groupTask, physicalElementsTask, analyticalElementsTask);

                    // Each element's group is found by a linear search; an element whose GroupId
                    // matches no group gets a null GroupName.
                    var csvFormatElements = physicalElementsResult.Select(pe =>
                    {
                        var group = groupsResult.Find(g => g.GroupId == pe.GroupId);
                        return new
                        {
                            pe.PhysicalElement,
                            pe.Profile,
                            Length = pe.Length.ToString().Replace(".", ","),
                            pe.Material,
                            pe.NamePhysical,
                            pe.StartMainPhysical,
                            pe.StartCondition,
                            pe.StartMainProfile,
                            pe.StartMainName,
                            pe.StartAnalytical,
                            pe.EndMainPhysical,
                            pe.EndCondition,
                            pe.EndMainProfile,
                            pe.EndMainName,
                            pe.EndAnalytical,
                            GroupName = group?.GroupName
                        };
                    });
                    // The query is lazy, so the projection and group lookups run again for each
                    // enumeration by HtmlExport and CsvExport.
                    csvFormatElements = csvFormatElements.OrderBy(pe => pe.PhysicalElement);

                    // --- PHYSICAL ELEMENTS ---
                    string htmlTable = HtmlExport.Create(csvFormatElements);
                    // The same rows feed both the report table and physical_elements.csv; Length
                    // has any '.' turned into ',', e.g. 12.5 prints as "12,5".
                    htmlContent = htmlContent.Replace("#PHYSICAL_ELEMENTS_TABLE#", htmlTable);
                    string csv = CsvExport.Create(csvFormatElements, devider);
                    AddFileToArchive(archive, csv, "physical_elements.csv");

                    // --- MEMBER FORCES --- 
                    List<MemberForceInfo> allMemberForcesByGroup = new();
                    // Forces are recalculated per group with that group's elements only; groups
                    // without elements are skipped, and elements outside every group add no
                    // forces.
                    foreach (var group in groupsResult)
                    {
                        var elementsInGroup = physicalElementsResult.Where(pe => pe.GroupId == group.GroupId).ToList();

                        if (elementsInGroup.Count > 0)
                        {
                            allMemberForcesByGroup.AddRange(
                                MemberForceIndex.Calculate(memberForcesResult!, elementsInGroup, true)
                            );
                        }
                    }

                    // From here on, only the recalculated forces are used; the raw rows loaded
                    // earlier are discarded.
                    memberForcesResult = allMemberForcesByGroup;

                    // This sequence is also lazy and is re-enumerated for the CSV and once per
                    // group below, repeating the element and group lookups each time.
                    var formattedData = memberForcesResult.OrderBy(mf => mf.Physical).Select(mf =>
                    {
                        var physical = physicalElementsResult.Find(pe => pe.Id == mf.PhysicalId);
                        var group = groupsResult.Find(g => g.GroupId == physical?.GroupId);

                        // Node is the analytical element's start or end node chosen by StartEnd,
                        // or -1 when the analytical item is not found; the numeric forces are
                        // formatted with the current culture.
                        return new
                        {
                            mf.Physical,
                            mf.Analytical,
                            mf.LoadCase,
                            mf.StartEnd,
                            Node = GetStartEndNode(mf.StartEnd, mf.Analytical, analyticalElementsResult),
                            N = mf.N.ToString(),
                            Fy = mf.Fy.ToString(),
                            Fz = mf.Fz.ToString(),
                            Mx = mf.Mx.ToString(),
                            My = mf.My.ToString(),
                            Mz = mf.Mz.ToString(),
                            Ry = mf.Ry.ToString(),
                            Rz = mf.Rz.ToString(),
                            Mw = mf.Mw.ToString(),
                            mf.IndexTotal,
                            GroupName = group?.GroupName
                        };
                    });
                    // The forces CSV carries every recalculated row in one file, ordered by
                    // Physical.
                    csv = CsvExport.Create(formattedData, devider);
                    AddFileToArchive(archive, csv, "forces.csv");

                    StringBuilder stringBuilder = new StringBuilder();
                    // The section heading uses the group's index in the sorted list, so groups
                    // without rows leave gaps: rows only in groups 0 and 2 produce headings 5.1
                    // and 5.3.
                    for (int i = 0; i < groupsResult.Count; ++i)
                    {
                        var group = groupsResult[i];
                        // Rows are matched by GroupName rather than GroupId, so two groups with
                        // the same name each receive all rows of that name.
                        var filtered = formattedData.Where(f => f.GroupName == group.GroupName);
                        if (filtered.Any())
                        {
                            stringBuilder.Append($"<h2>5.{i + 1} {group.GroupName}</h2>");
                            stringBuilder.Append(HtmlExport.Create(filtered));
                        }
                    }
                    // The report is added to the archive only after its last placeholder is
                    // filled.
                    htmlContent = htmlContent.Replace("#MEMBER_FORCES_BY_GROUP_TABLE#", stringBuilder.ToString());
                    AddFileToArchive(archive, htmlContent, "project_report.html");
                }
                // --- Отдаем архив ---
                memoryStream.Seek(0, SeekOrigin.Begin);
                // ToArray copies the whole buffer regardless of position; the file name uses the
                // server culture's short date pattern.
                return File(memoryStream.ToArray(), "application/zip",$"project_{projectId}_{DateTime.Now.ToShortDateString()}.zip");
            }
        }
        catch (Exception ex)
        {
            LogError(ex, "Error downloading project csv", null);
            return StatusCode(500, "Internal server error");
        }
    }

    /// <summary>
    /// Возвращает StartNode/EndNode по StartEnd/item.
    /// </summary>
    /// <param name="startEnd">"S" или "E"</param>
    /// <param name="item">Идентификатор item в AnalyticalElementInfo</param>
    /// <param name="elements">Список элементов</param>
    /// <returns>Значение StartNode или EndNode</returns>
    private int GetStartEndNode(string startEnd, int item, List<AnalyticalElementInfo> elements)
    {
        // The first analytical element whose Item equals item is used; "S" returns NodeStart and
        // any other value, including "E" or null, returns NodeEnd.
        var element = elements.FirstOrDefault(a => a.Item == item);

        if (element != null)
        {
            if (startEnd == "S")
                return element.NodeStart;
            else
                return element.NodeEnd;
        }

        // -1 marks an analytical item absent from the list and is written into the export as is.
        return -1;
    }

    /// <summary>
    /// Each entry must be fully written and its stream closed before the next CreateEntry, because
    /// a create-mode archive allows one open entry at a time; the using blocks here guarantee that.
    /// </summary>
    private void AddFileToArchive(ZipArchive archive, string content, string fileName)
    {
        var entry = archive.CreateEntry(fileName);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The text is written as UTF-8.
        Encoding enc = Encoding.GetEncoding("utf-8");

        // Disposing the writer flushes its buffer into the entry before the entry stream itself is
        // closed.
        using (var entryStream = entry.Open())
        using (var writer = new StreamWriter(entryStream, enc))
        {
            writer.Write(content);
        }
    }

    /// <summary>
    /// Возвращает designation для Lira по названию профиля и словарю данных из PropSections.
    /// </summary>
    private string ComputeProfileDesignationLira(string profile, List<Dictionary<string, string>> propSections)
    {
        // Blank or null names give an empty designation. Otherwise the keyword for the section
        // type is found, and the text after it becomes the lookup key with spaces removed. That
        // key is then matched against the "sect" values in propSections. For example, "Двутавр
        // 20Б1" gives the key "20Б1"; a row with H=200, Tw=5,6, Tf=8,5 and Bf=100 yields
        // "HI200-5.6-8.5*100".
        if (string.IsNullOrWhiteSpace(profile))
            return string.Empty;

        // The keywords are lowercase Cyrillic, so the comparison runs on a lowercased copy while
        // the key is cut from the original text.
        string lower = profile.ToLower();

        // The flags may overlap, and key extraction checks them in the order I-beam, channel,
        // angle, T-profile.
        bool isIBeam = lower.Contains("двутавр");
        bool isChannel = lower.Contains("швеллер");
        bool isAngle = lower.Contains("уголок") || lower.Contains("уголки");
        bool isTProfile = lower.Contains("т-профиль") || lower.Contains("т профиль");

        // With no recognised keyword the whole name is used as the key; a matching row then
        // reaches the final return and the name comes back unchanged.
        string baseKey = profile; // default baseKey

        if (isIBeam)
        {
            int idx = lower.IndexOf("двутавр");
            if (idx != -1)
            {
                // The key starts after the keyword, so any text before it is dropped, e.g. "Балка
                // двутавр 30 Ш1" gives "30Ш1".
                baseKey = profile.Substring(idx + "двутавр".Length).Trim().Replace(" ", "");
            }
        }
        else if (isChannel)
        {
            int idx = lower.IndexOf("швеллер");
            if (idx != -1)
            {
                baseKey = profile.Substring(idx + "швеллер".Length).Trim().Replace(" ", "");
            }
        }
        else if (isAngle)
        {
            int idx = lower.IndexOf("уголок");
            if (idx == -1)
            {
                idx = lower.IndexOf("уголки");
                // The plural "уголки" is used only when the singular form is absent.
                if (idx != -1)
                    baseKey = profile.Substring(idx + "уголки".Length).Trim().Replace(" ", "");
            }
            else
            {
                baseKey = profile.Substring(idx + "уголок".Length).Trim().Replace(" ", "");
            }
        }
        else if (isTProfile)
        {
            int idx = lower.IndexOf("т-профиль");
            if (idx == -1)
            {
                idx = lower.IndexOf("т профиль");
                if (idx != -1)
                    baseKey = profile.Substring(idx + "т профиль".Length).Trim().Replace(" ", "");
            }
            else
            {
                baseKey = profile.Substring(idx + "т-профиль".Length).Trim().Replace(" ", "");
            }
        }

        // Поиск записи в propSections по baseKey.
        var matchingDict = propSections
            .FirstOrDefault(d => d.ContainsKey("sect") &&
                                 d["sect"].Equals(baseKey, StringComparison.OrdinalIgnoreCase));

        if (matchingDict == null)
            return profile; // не нашли данных – возвращаем исходное название

        // Missing keys default to "0" and decimal commas become dots, e.g. "5,6" becomes "5.6".
        // The values stay strings, so they are not rescaled, unlike the Staad variant.
        string h = (matchingDict.ContainsKey("H") ? matchingDict["H"] : "0").Replace(",", ".");
        string tw = (matchingDict.ContainsKey("Tw") ? matchingDict["Tw"] : "0").Replace(",", ".");
        string bf = (matchingDict.ContainsKey("Bf") ? matchingDict["Bf"] : "0").Replace(",", ".");
        string tf = (matchingDict.ContainsKey("Tf") ? matchingDict["Tf"] : "0").Replace(",", ".");

        if (isIBeam)
        {
            // I-beam format is height, web and flange thickness, then flange width after '*'.
            return $"HI{h}-{tw}-{tf}*{bf}";
        }
        else if (isChannel)
        {
            return $"UI{h}-{tw}-{tf}-{bf}";
        }
        else if (isTProfile)
        {
            // Output checks the T-profile before the angle, the reverse of the extraction order
            // above.
            return $"T{h}-{tw}-{tf}-{bf}";
        }
        else if (isAngle)
        {
            // The angle designation uses height, width and flange thickness only; Tw is ignored.
            return $"L{h}*{bf}*{tf}";
        }

        return profile;
    }

    /// <summary>
    /// Возвращает designation для Staad по названию профиля и словарю данных из PropSections.
    /// </summary>
    private string ComputeProfileDesignationStaad(string profile, List<Dictionary<string, string>> propSections)
    {
        // The profile type is chosen by substrings of the name, and the lookup key is cut after
        // the type marker. That key is matched against "Name" in propSections. The found
        // dimensions are converted from metres to millimetres and formatted per type. Unmatched
        // names and names containing "cir", "rect" or "user defined" are returned unchanged.
        if (string.IsNullOrWhiteSpace(profile))
            return string.Empty;

        // (1) Определяем тип профиля
        string lower = profile.ToLower();

        // Группа "PIP" – это трубы, в которых отрезаем префикс "PIP".
        bool isPIP = (lower.Contains("pip") || lower.Contains("chs"));

        // Группа "TUB" – также трубы (например, "TUB108X8").
        bool isTUB = (lower.Contains("tub") || lower.Contains("rhs") || lower.Contains("shs"));

        // Группа "TEE" – Т-профили.
        bool isTEE = lower.Contains("tee");

        // Группа "C"/"UP" – швеллеры.
        bool isC = !isPIP && (lower.Contains("c") || lower.Contains("up"));

        // Группа такая, что в профиле содержится буква "L" (uppercase след.) – обрабатывается как уголок.
        bool isL = (profile.IndexOf("L", StringComparison.OrdinalIgnoreCase) >= 0);

        // isT marks double angles ("2L") and star angles; it only matters inside the L branch.
        bool isT = (profile.Contains("STAR", StringComparison.OrdinalIgnoreCase) ||
                                   profile.Contains("2L", StringComparison.OrdinalIgnoreCase));

        // This check runs after the flags are computed, so it overrides every type, e.g. "RECT
        // 0.3X0.2" returns unchanged.
        if (lower.Contains("cir") || lower.Contains("user defined") || lower.Contains("rect"))
        {
            return profile;
        }

        // default baseKey
        string baseKey = profile;

        // (2) Вычленяем "базовый ключ" согласно формату профиля.
        if (isTEE)
        {
            int idx = profile.IndexOf("Tee", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                // For example "Tee WT8X25" gives the key "WT8X25".
                baseKey = profile.Substring(idx + "Tee".Length).Trim();
            }
        }
        else if (isL)
        {
            // Если профиль начинается с "L", то baseKey = всё, что идёт после "L".
            if (profile.StartsWith("L", StringComparison.OrdinalIgnoreCase))
            {
                // For example "L50X50X5" gives the key "50X50X5".
                baseKey = profile.Substring(1).Trim();
            }
            else if (isT)
            {
                int idx = profile.IndexOf("STAR", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    // STAR is checked before 2L, so a name containing both uses the text after
                    // STAR.
                    baseKey = profile.Substring(idx + "STAR".Length).Trim();
                }
                else
                {
                    idx = profile.IndexOf("2L", StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0)
                    {
                        baseKey = profile.Substring(idx + "2L".Length).Trim();
                    }
                }
            }
        }
        else if (isPIP)
        {
            int idx = profile.IndexOf("PIP", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                // PIP is preferred over CHS when both appear.
                baseKey = profile.Substring(idx + "PIP".Length).Trim();
            } else
            {
                idx = profile.IndexOf("CHS", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    baseKey = profile.Substring(idx + "CHS".Length).Trim();
                }
            }
        }
        else if (isTUB)
        {
            int idx = profile.IndexOf("TUB", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                // TUB, RHS and SHS are tried in that order; the first found sets the key.
                baseKey = profile.Substring(idx + "TUB".Length).Trim();
            }
            else
            {
                idx = profile.IndexOf("RHS", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    baseKey = profile.Substring(idx + "RHS".Length).Trim();
                }
                else
                {
                    idx = profile.IndexOf("SHS", StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0)
                    {
                        baseKey = profile.Substring(idx + "SHS".Length).Trim();
                    }
                }
            }
        }
        else
        {
            // Если ни одно из условий не сработало, можно, например, взять последнее слово.
            string[] tokens = profile.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Names with no recognised marker use their last space-separated word, e.g. "HE 300A"
            // gives "300A".
            if (tokens.Length >= 2)
                baseKey = tokens[^1];
            else
                baseKey = profile;
        }

        // (3) Ищём в словаре запись с ключом "Name"
        var matchingDict = propSections
            .FirstOrDefault(d => d.ContainsKey("Name") &&
                                 d["Name"].Equals(baseKey, StringComparison.OrdinalIgnoreCase));

        // The comparison is case-insensitive, but the key must equal the whole Name value.
        if (matchingDict == null)
        {
            // Не нашли – возвращаем исходное название
            return profile;
        }

        // (4) Вытаскиваем из matchingDict числовые поля Depth, Tw, Tf, Width.
        var depth = Convert.ToDouble(matchingDict.ContainsKey("Depth") ? matchingDict["Depth"].Replace(",", ".") : "0", CultureInfo.InvariantCulture) * 1000; // converting from m to mm
        // Commas become dots and parsing uses the invariant culture, so "0,2" and "0.2" both give
        // 200; a non-numeric value throws FormatException, which the XML endpoints turn into a
        // 500.
        var tw = Convert.ToDouble(matchingDict.ContainsKey("Tw") ? matchingDict["Tw"].Replace(",", ".") : "0", CultureInfo.InvariantCulture) * 1000;
        var width = Convert.ToDouble(matchingDict.ContainsKey("Width") ? matchingDict["Width"].Replace(",", ".") : "0", CultureInfo.InvariantCulture) * 1000;
        var tf = Convert.ToDouble(matchingDict.ContainsKey("Tf") ? matchingDict["Tf"].Replace(",", ".") : "0", CultureInfo.InvariantCulture) * 1000;

        // (5) Строим строку формата в зависимости от типа.
        // Для профилей TEE
        if (isTEE)
        {
            // The numbers are interpolated with the current culture, so fractional millimetres may
            // print with a comma in some cultures.
            return $"T{depth}-{tw}-{tf}-{width}";
        }
        // Для швеллеров – формат: UI{Depth}-{Tw}-{Tf}-{Width}
        if (isC)
        {
            // isC is true for any name with a 'c' or "up" outside the pipe group and is tested
            // before L, PIP and TUB, so it wins whenever it is set.
            return $"UI{depth}-{tw}-{tf}-{width}";
        }
        // Для профилей L – формат: L{Depth}X{Width}X{Tf}
        if (isL)
        {
            if (isT)
            {
                // Double and star angles share the "2L" prefix; plain angles get "L".
                return $"2L{depth}X{width}X{tf}";
            }
            else
                return $"L{depth}X{width}X{tf}";
        }
        // Для труб PIP – формат: PIP{Depth}{Tf}
        if (isPIP)
        {
            // Depth and Tf are joined with no separator, e.g. 108 and 8 give "PIP1088".
            return $"PIP{depth}{tf}";
        }
        // Для труб TUB – формат: TUB{Depth}X{Width}X{Tf}
        if (isTUB)
        {
            return $"TUB{depth}X{width}X{tf}";
        }
        // Иначе – формат двутавра: HI{Depth}-{Tw}-{Tf}*{Width}
        return $"HI{depth}-{tw}-{tf}*{width}";
    }

    /// <summary>
    /// The document is rebuilt on every request; the file name carries the server's local date in
    /// yyyy-MM-dd form.
    /// </summary>
    [HttpGet("xml/{id}")]
    public async Task<IActionResult> ExportDataToXml(string id)
    {
        try
        {
            using (var memoryStream = new MemoryStream())
            {
                var document = await GetXMLDocument(id);
                // Saving to a stream writes the XML declaration with the document.
                document.Save(memoryStream);
                memoryStream.Seek(0, SeekOrigin.Begin);

                return File(memoryStream.ToArray(), "application/xml", $"project_{id}_{DateTime.Now:yyyy-MM-dd}.xml");
            }
        }
        catch (Exception ex)
        {
            LogError(ex, "Error downloading project csv", null);
            return StatusCode(500, "Internal server error");
        }
    }

    /// <summary>
    /// Returns the same document as text; XDocument.ToString omits the XML declaration.
    /// </summary>
    [HttpGet("xml/text/{id}")]
    public async Task<ActionResult<string>> ExportDataToXmlText(string id)
    {
        try
        {
            var document = await GetXMLDocument(id);
            return Ok(document.ToString());
        }
        catch (Exception ex)
        {
            LogError(ex, "Error downloading project csv", null);
            return StatusCode(500, "Internal server error");
        }
    }

    /// <summary>
    /// Loads all project data, then computes forces per physical element with bounded concurrency.
    /// It then emits one Object element per physical element. Element, analytical item, node and
    /// group are cross-referenced through linear searches.
    /// </summary>
    private async Task<XDocument> GetXMLDocument(string id)
    {
        // This placeholder is replaced by the loadDataTask result before any property is read.
        var project = new ProjectInfo();
        var groupsResult = new List<PhysicalElementGroupInfo>();
        var physicalElementsResult = new List<PhysicalElementInfo>();
        var analyticalElementsResult = new List<AnalyticalElementInfo>();
        var geometriesResult = new List<GeometryInfo>();

        // --- Параллельное выполнение задач разбора модели ---
        var memberForcesResult = await LoadOrGetFromCache(id);
        // Duplicates are removed using MemberForceInfo's own equality before any calculation.
        memberForcesResult = memberForcesResult.Distinct().ToList();

        // Five independent queries run concurrently; each writes only its own captured variable.
        var loadDataTask = Task.Run(async () =>
        {
            project = await DataService.GetByIdAsync<ProjectInfo>(id);
        });

        // --- Параллельная задача: Группы ---
        var groupsTask = Task.Run(async () =>
        {
            var dbGroups = await DataService.GetByColumnValueAsync<PhysicalElementGroupInfo>("project_id", id);
            groupsResult = dbGroups
                .OrderBy(g => g.GroupName.Split('-')[0])
                .ThenBy(g => int.TryParse(g.GroupName.Split('-').ElementAtOrDefault(1), out var number) ? number : 0).ToList();
        });

        // --- Параллельная задача: Физические элементы ---
        var physicalElementsTask = Task.Run(async () =>
        {
            physicalElementsResult = (await DataService.GetByColumnValueAsync<PhysicalElementInfo>("project_id", id)).ToList();
        });

        // --- Параллельная задача: Анал-е элементы ---
        var analyticalElementsTask = Task.Run(async () =>
        {
            analyticalElementsResult = (await DataService.GetByColumnValueAsync<AnalyticalElementInfo>("project_id", id)).ToList();
        });

        // --- Параллельная задача: Геометрия ---
        var geometriesTask = Task.Run(async () =>
        {
            geometriesResult = (await DataService.GetByColumnValueAsync<GeometryInfo>("project_id", id)).ToList();
        });

        // The captured variables hold query results only after this await.
        await Task.WhenAll(loadDataTask, groupsTask, physicalElementsTask, analyticalElementsTask, geometriesTask);
        int maxConcurrency = 20;
        // At most 20 force calculations run at once; each is pushed to the thread pool.
        SemaphoreSlim semaphore = new SemaphoreSlim(maxConcurrency);

        // ToArray starts every task immediately, and the semaphore then throttles them.
        var tasks = physicalElementsResult.Select(async pe =>
        {
            await semaphore.WaitAsync();
            try
            {
                return new
                {
                    Id = pe.Id,
                    Forces = await Task.Run(() => MemberForceIndex.Calculate(memberForcesResult!, pe, true))
                };
            }
            finally
            {
                // The slot is released even when the calculation throws, so remaining tasks can
                // proceed.
                semaphore.Release();
            }
        }).ToArray();

        // Element Ids must be unique; a duplicate makes ToDictionary throw, which ends in the 500
        // branch.
        var forcesByElement = (await Task.WhenAll(tasks)).ToDictionary(x => x.Id, x => x.Forces);

        // The root carries the project name with ".db1" appended and a fixed identity coordinate
        // system, followed by one Object per physical element.
        XDocument xmlDocument = new XDocument(
            new XDeclaration("1.0", "utf-8", "yes"),
            new XElement("Model",
                new XAttribute("Name", project.Name + ".db1"),
                new XElement("CoordinateSystem",
                    new XElement("Origin", "0 0 0"),
                    new XElement("AxisX", "1 0 0"),
                    new XElement("AxisY", "0 1 0")
                ),
                physicalElementsResult.Select(physicalElement =>
                {
                    // The lookup succeeds because the dictionary was built from this same list.
                    var physicalForces = forcesByElement[physicalElement.Id];

                    var start = physicalForces
                        .Where(f => f.StartEnd == "S")
                        .ToList();

                    var end = physicalForces
                        .Where(f => f.StartEnd == "E")
                        .ToList();

                    // Six values per force record are joined with "_", and the records are joined
                    // with "_" as well, so two start records yield twelve values in one flat
                    // string.
                    string startForces = string.Join("_", start.Select(f => $"{f.N}_{f.Fy}_{f.Fz}_{f.Mx}_{f.My}_{f.Mz}"));
                    string endForces = string.Join("_", end.Select(f => $"{f.N}_{f.Fy}_{f.Fz}_{f.Mx}_{f.My}_{f.Mz}"));

                    // Start coordinates come from the start analytical element's NodeStart and end
                    // coordinates from the end analytical element's NodeEnd.
                    var anlStart = analyticalElementsResult.FirstOrDefault(g => g.Item == physicalElement.StartAnalytical);

                    var anlEnd = analyticalElementsResult.FirstOrDefault(g => g.Item == physicalElement.EndAnalytical);


                    var firstGeometry = geometriesResult.FirstOrDefault(g => g.Node == anlStart?.NodeStart);
                    var secondGeometry = geometriesResult.FirstOrDefault(g => g.Node == anlEnd?.NodeEnd);

                    // If either node is not found, the points fall back to "0 0 0 / 0 0 0".
                    string startEndPoints;
                    string profileName = "";
                    // Software is compared case-sensitively here. Coordinates are scaled by 1000,
                    // so node (1, 2, 3) prints as "1000 3000 2000" for lira, "1000 -3000 2000" for
                    // staad and "1000 2000 3000" otherwise.
                    if (project.Software == "lira")
                    {
                        startEndPoints = firstGeometry != null && secondGeometry != null ? $"{firstGeometry.X * 1000f} {firstGeometry.Z * 1000f} {firstGeometry.Y * 1000f} / {secondGeometry.X * 1000f} {secondGeometry.Z * 1000f} {secondGeometry.Y * 1000f}" : "0 0 0 / 0 0 0";
                        profileName = ComputeProfileDesignationLira(physicalElement.Profile, project.PropSections);
                    } else if (project.Software == "staad")
                    {
                        startEndPoints = firstGeometry != null && secondGeometry != null ? $"{firstGeometry.X * 1000f} {- firstGeometry.Z * 1000f} {firstGeometry.Y * 1000f} / {secondGeometry.X * 1000f} {- secondGeometry.Z * 1000f} {secondGeometry.Y * 1000f}" : "0 0 0 / 0 0 0";
                        profileName = ComputeProfileDesignationStaad(physicalElement.Profile, project.PropSections);
                    } else
                    {
                        // Other programs keep axis order and leave the profile name empty.
                        startEndPoints = firstGeometry != null && secondGeometry != null ? $"{firstGeometry.X * 1000f} {firstGeometry.Y * 1000f} {firstGeometry.Z * 1000f} / {secondGeometry.X * 1000f} {secondGeometry.Y * 1000f} {secondGeometry.Z * 1000f}" : "0 0 0 / 0 0 0";
                    }

                    // Elements whose GroupId matches no group are labelled "Unknown".
                    var group = groupsResult.FirstOrDefault(x => x.GroupId == physicalElement.GroupId)?.GroupName ?? "Unknown";

                    // Marking, numbering, phase and offsets are fixed values; the element data
                    // sits in ID, Profile, Material, the start analytical BetaAngle (0 if absent),
                    // StartEndPoints and the user-defined attributes, including the S and E force
                    // strings.
                    return new XElement("Object",
                        new XAttribute("ID", physicalElement.Id),
                        new XAttribute("Type", "Beam"),
                        new XElement("Marking", new XAttribute("Part", "A1"),
                            new XAttribute("Assembly", "A1")),
                        new XElement("Numbering",
                            new XAttribute("PartPrefix", "A_"),
                            new XAttribute("PartStartNumber", "1"),
                            new XAttribute("AssemblyPrefix", "A"),
                            new XAttribute("AssemblyStartNumber", "1"),
                            new XAttribute("NumberPart", "A1"),
                            new XAttribute("NumberAssembly", "A1")),
                        new XElement("Attributes",
                            new XAttribute("Name", "TE"),
                            new XAttribute("Profile", profileName),
                            new XAttribute("Material", physicalElement.Material),
                            new XAttribute("Finish", ""),
                            new XAttribute("Class", "0")),
                        new XElement("Position",
                            new XElement("Plane",
                                new XAttribute("Place", "MIDDLE"),
                                new XAttribute("Offset", "0")),
                            new XElement("Rotation",
                                new XAttribute("Place", "TOP"),
                                new XAttribute("Offset", "0")),
                                new XElement("Depth",
                                new XAttribute("Place", "MIDDLE"),
                                new XAttribute("Offset", "0"))
                            ),
                        new XElement("Offset",
                            new XElement("Begin",
                                new XAttribute("Dx", "0"),
                                new XAttribute("Dy", "0"),
                                new XAttribute("Dz", "0")),
                            new XElement("End",
                                new XAttribute("Dx", "0"),
                                new XAttribute("Dy", "0"),
                                new XAttribute("Dz", "0"))),
                        new XElement("DeformingData",
                            new XAttribute("Angle", anlStart?.BetaAngle ?? 0),
                            new XAttribute("Angle2", "0"),
                            new XAttribute("Cambering", "0"),
                            new XAttribute("Shortening", "0")),
                        new XElement("StartEndPoints", startEndPoints),
                        new XElement("Phase",
                            new XAttribute("PhaseName", "Lot A"),
                            new XAttribute("PhaseNumber", "1000")),
                        new XElement("UserDefinedAttributes",
                            new XElement("importXml", "1"),
                            new XElement("PhysicalElement", physicalElement.PhysicalElement),
                            new XElement("ProfileXml", physicalElement.Profile),
                            new XElement("NamePhysical", physicalElement.NamePhysical),

                            new XElement("StartCondition", physicalElement.StartCondition),
                            new XElement("EndCondition", physicalElement.EndCondition),

                            new XElement("StartAnalytical", physicalElement.StartAnalytical),
                            new XElement("EndAnalytical", physicalElement.EndAnalytical),
                            new XElement("Group", group),
                            new XElement("S", startForces),
                            new XElement("E", endForces))
                    );
                })
            )
        );
        // The document is built eagerly because each Select result is enumerated by the XElement
        // constructor, so no query remains pending after return.
        return xmlDocument;
    }
}
