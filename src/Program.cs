/*
 * Composes the web host. It registers MVC with views, in-memory session, the HTTP client factory,
 * the EF Core context and the application services. It then sets the chat address used by all AI
 * clients and builds a pipeline of static files, routing, session and the default controller
 * route.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using SubdomainPlatform.Data;
using SubdomainPlatform.Services;
using SubdomainPlatform.Services.Admin;
using SubdomainPlatform.Services.Interfaces;
using SubdomainPlatform.Services.User;
using SubdomainPlatform.Services.Utilities;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllersWithViews();
builder.Services.AddDistributedMemoryCache();
// Session state is stored in the distributed memory cache registered just above.
builder.Services.AddSession();
builder.Services.AddHttpClient();
builder.Services.AddHttpContextAccessor();
builder.Services.AddDbContext<AppDbContext>(options => options.UseNpgsql(new SqlConnection(builder.Configuration.GetConnectionString("DefaultConnection")), contextOwnsConnection: true));
// Singletons live for the whole app, so they must not take scoped services such as AppDbContext in
// their constructors.
builder.Services.AddSingleton<IOpenAIFailureNotificationService, OpenAIFailureNotificationService>();
builder.Services.AddScoped<IFormService, FormService>();
builder.Services.AddScoped<IUserService, UserService>();
builder.Services.AddScoped<IDomainService, DomainService>();
builder.Services.AddSingleton<IDynamicConfigurationService, DynamicConfigurationService>();
builder.Services.AddScoped<ISSOService, SSOService>();
builder.Services.AddScoped<IAdminService, AdminService>();
builder.Services.AddSingleton<IDomainProvisioningFailureNotificationService, DomainProvisioningFailureNotificationService>();
builder.Services.AddScoped<IAIRecommendationService, AIRecommendationService>();
builder.Services.AddScoped<VersionControlService>();
builder.Services.AddScoped<IReplicateImageService, ReplicateImageService>();
builder.Services.AddScoped<BrandingService>();
builder.Services.AddSingleton<IErrorLogService, ErrorLogService>();
// Set before Build because it is a static shared by every chat client; a missing setting leaves it
// empty.
ChatCompletionClient.ChatCompletionsUrl = builder.Configuration["OpenAI:ChatCompletionsUrl"] ?? string.Empty;

var app = builder.Build();

app.UseStaticFiles();
app.UseRouting();
// Sits after UseRouting and before the endpoints, so controller actions can read the session.
app.UseSession();
// With an empty path, the request runs the Step action of SubdomainFormController.
app.MapControllerRoute(name: "default", pattern: "{controller=SubdomainForm}/{action=Step}/{id?}");

app.Run();

public partial class Program { }
