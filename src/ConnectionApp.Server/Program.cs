/*
 * Configures and starts the web server. Main registers body-size limits, snake_case JSON
 * controllers, Swagger, three in-memory caches, Identity over SqlSugar stores, JWT bearer
 * authentication read from a cookie, CORS and Serilog. Serilog logs verbosely to the console and
 * to daily files, keeping 31 of them. InitDatabase then builds a temporary service provider to
 * create any missing tables before builder.Build(), so the schema exists before any request is
 * served. After Build, the middleware order runs static files, routing, timeouts, CORS,
 * authentication and authorization before the controllers, and app.Run blocks until shutdown.
 */
using ConnectionApp.Server.Core;
using ConnectionApp.Server.Models.Tables;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using SqlSugar;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace ConnectionApp.Server
{
    public class Program
    {
        /// <summary>
        /// Everything before Build only registers services and options; most of the lambdas run
        /// later, when the container or the server first needs them.
        /// </summary>
        public static void Main(string[] args)
        {
            // define some constant strings first
            string connectionAppClientOrigin = "ConnectionAppClientOrigin";

            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);

            builder.WebHost.ConfigureKestrel((context, options) =>
            {
                // A missing Kestrel:Limits:MaxRequestBodySize key makes GetValue<long> return 0
                // instead of keeping Kestrel's default limit.
                options.Limits.MaxRequestBodySize = context.Configuration.GetValue<long>("Kestrel:Limits:MaxRequestBodySize");
            });

            builder.Services.Configure<FormOptions>(options =>
            {
                // The lambda reads builder.Configuration only when FormOptions is first resolved,
                // so the configuration sources added further down are already included by then.
                options.MultipartBodyLengthLimit = builder.Configuration.GetValue<long>("FormOptions:MultipartBodyLengthLimit");
            });

            builder.Services.AddControllers().AddJsonOptions(options =>
            {
                // Request and response JSON use lower snake_case names, so a LoadCase property is
                // written and read as load_case.
                options.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            });

            // Sources added later override earlier ones, so environment variables win over
            // appsettings.<Environment>.json, which wins over appsettings.json. appsettings.json
            // is not optional, so startup fails if it is missing from the current directory.
            builder.Configuration.SetBasePath(Directory.GetCurrentDirectory())
                       .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                       .AddJsonFile("appsettings." + builder.Environment.EnvironmentName + ".json", optional: true, reloadOnChange: true)
                       .AddEnvironmentVariables();

            // Registers request-timeout services; they act only together with UseRequestTimeouts
            // below and on endpoints that declare a timeout.
            builder.Services.AddRequestTimeouts();

            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen(options =>
            {
                // Swagger reads code comments from an XML file named after the assembly in the app
                // base directory, so the build has to emit that file.
                var xmlFilename = Assembly.GetExecutingAssembly().GetName().Name + ".xml";
                var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFilename);
                options.IncludeXmlComments(xmlPath);
            });

            // use memory cache
            var inMemoryCacheExpiration = TimeSpan.FromMinutes(60);
            // One shared IMemoryCache backs all three typed cache services below, and each is
            // handed the same 60-minute span.
            builder.Services.AddMemoryCache();
            // These are singletons, so each cache wrapper lives for the whole app. Consumers
            // resolve it by its closed generic type, for example InMemoryCacheService<string,
            // IEnumerable<MemberForceInfo>>.
            builder.Services.AddSingleton(sp =>
            {
                var cache = sp.GetRequiredService<IMemoryCache>();
                return new InMemoryCacheService<string, IEnumerable<MemberForceInfo>>(
                    cache,
                    inMemoryCacheExpiration);
            });
            builder.Services.AddSingleton(sp =>
            {
                var cache = sp.GetRequiredService<IMemoryCache>();
                return new InMemoryCacheService<string, IEnumerable<PhysicalElementGroupInfo>>(
                    cache,
                    inMemoryCacheExpiration);
            });

            builder.Services.AddSingleton(sp =>
            {
                var cache = sp.GetRequiredService<IMemoryCache>();
                return new InMemoryCacheService<string, IEnumerable<PhysicalElementInfo>>(
                    cache,
                    inMemoryCacheExpiration);
            });

            // Registered as scoped, like the UserManager and RoleManager that AddIdentity adds and
            // that consume these stores.
            builder.Services.AddScoped<IUserStore<UserInfo>, SqlSugarUserStore>();
            builder.Services.AddScoped<IRoleStore<UserRoleInfo>, SqlSugarRoleStore>();

            // AddIdentity makes its own cookie scheme the default, which is why the
            // AddAuthentication call below must set Bearer explicitly for both authenticate and
            // challenge.
            builder.Services.AddIdentity<UserInfo, UserRoleInfo>()
                .AddUserStore<SqlSugarUserStore>()
                .AddRoleStore< SqlSugarRoleStore>()
                .AddDefaultTokenProviders();

            builder.Services.AddAuthentication(options =>
            {
                options.DefaultAuthenticateScheme = "Bearer";
                options.DefaultChallengeScheme = "Bearer";
            })
            .AddJwtBearer(options =>
            {
                // A token is accepted only if its issuer and audience equal Jwt:Issuer and
                // Jwt:Audience, it has not expired, and its signature verifies with the UTF-8
                // bytes of Jwt:Key. If Jwt:Key is missing, GetBytes throws when these options are
                // first built.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = builder.Configuration.GetValue<string>("Jwt:Issuer"),
                    ValidAudience = builder.Configuration.GetValue<string>("Jwt:Audience"),
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(builder.Configuration.GetValue<string>("Jwt:Key")!))
                };
                // the login keeps the token in the accessToken cookie
                options.Events = new JwtBearerEvents
                {
                    OnMessageReceived = context =>
                    {
                        // When the cookie is present its token is used instead of any header. When
                        // the cookie is absent, Token is null and the handler falls back to the
                        // Authorization header, so header-based clients still work.
                        context.Token = context.Request.Cookies["accessToken"];
                        return Task.CompletedTask;
                    }
                };
            });

            builder.Services.AddCors(options =>
            {
                options.AddPolicy(name: connectionAppClientOrigin,
                    f =>
                    {
                        // AllowCredentials cannot be combined with any-origin CORS, so the origins
                        // are named one by one; browsers send the cookie cross-site only from
                        // these origins.
                        f.WithOrigins("http://localhost:5173", "http://localhost:8085", "https://dev.ixsatix.com")
                            .AllowCredentials()
                            .AllowAnyHeader()
                            .AllowAnyMethod();
                    });
            });

            // Adds view support on top of AddControllers above; the snake_case JSON options still
            // apply to the controllers.
            builder.Services.AddControllersWithViews();

            // Add Serilog
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.Console()
                .WriteTo.File(
                    path: "Logs/log-.txt",
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"
                )
                .CreateLogger();

            // Replace Default Logger with Serilog
            builder.Host.UseSerilog();

            // For Container launch setting
            builder.WebHost.UseUrls("http://localhost:5000");

            // Database
            InitDatabase(builder);

            // Build freezes the service collection, so every registration, including the
            // DataService added in InitDatabase, must come before this call.
            WebApplication app = builder.Build();

            //Configure the HTTP request pipeline.
            if (app.Environment.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
                app.UseSwagger(options =>
                {
                    // This template serves the v1 document at the same path the UI endpoint below
                    // points to.
                    options.RouteTemplate = "swagger/{documentName}/swagger.json";
                });
                app.UseSwaggerUI(c =>
                {
                    c.SwaggerEndpoint("/swagger/v1/swagger.json", "IxsaTix API V1");
                    c.DisplayRequestDuration();
                    c.EnableDeepLinking();
                });
            }

            // Static files are served before routing and authentication, so files from the web
            // root are returned without a token.
            app.UseStaticFiles();

            app.UseRouting();

            // Must come after UseRouting so the timeout middleware can see the selected endpoint's
            // timeout metadata.
            app.UseRequestTimeouts();

            // CORS sits between routing and authentication so that preflight requests are answered
            // before any token check.
            app.UseCors(connectionAppClientOrigin);

            // Authentication has to run before authorization so that the user taken from the
            // cookie token is known when authorization rules are checked.
            app.UseAuthentication();

            app.UseAuthorization();

            // MapControllers maps attribute routes only, so a controller is reachable only through
            // its route attributes.
            app.MapControllers();

            app.Run();
        }

        /// <summary>
        /// Creates a table for each listed entity only when none exists yet, so existing tables and
        /// their data are left as they are. A table whose columns no longer match its class is not
        /// altered here.
        /// </summary>
        private static void InitDatabase(WebApplicationBuilder builder)
        {
            // The transient registration also stays in the app's own container, so each later
            // resolution gets a new DataService.
            builder.Services.AddTransient<IDataService, DataService>();

            using ServiceProvider serviceProvider = builder.Services.BuildServiceProvider();

            // The provider built just above is a second container, separate from the app's. It and
            // the connection are disposed at the end of this method, so nothing from them outlives
            // startup.
            IDataService dataService = serviceProvider.GetRequiredService<IDataService>();

            // ORM
            using (ISqlSugarClient _context = dataService.Connection)
            {
                // CodeFirst
                Type[] types = [
                    typeof(ProjectInfo),
                    typeof(UserInfo),
                    typeof(UserRoleInfo),
                    typeof(GeometryInfo),
                    typeof(AnalyticalElementInfo),
                    typeof(PhysicalElementInfo),
                    typeof(PhysicalElementGroupInfo),
                    typeof(MemberForceInfo),
                    typeof(PythonScriptInfo),
                    typeof(UserSelectedForceInfo)
                ];

                foreach (Type type in types)
                {
                    // GetTableName reads the SugarTable attribute, so MemberForceInfo resolves to
                    // member_forces.
                    string tableName = _context.EntityMaintenance.GetTableName(type);
                    if (!_context.DbMaintenance.IsAnyTable(tableName))
                    {
                        // InitTables builds the table from the SugarColumn attributes. It skips
                        // IsIgnore properties such as MemberForceInfo.Ns and stores IsJson
                        // properties in json columns.
                        _context.CodeFirst.InitTables(type);
                    }
                }
            }
        }
    }
}
