/*
 * Boots the web host by reading the public app URL and the MyContext connection string from
 * configuration, registering controllers with Newtonsoft JSON, migrating the database and
 * initialising tokens before it serves anything. Requests then go through static files (wwwroot,
 * plus layui's dist folder under /lib/layui) to attribute-routed controllers or the conventional
 * routes below.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

namespace App
{
    public class Program
    {
        /// <summary>
        /// 应用对外访问地址（设置 iAppUrl），为空时取 iCenter 中登记的地址
        /// </summary>
        public static string iAppUrl;

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            iAppUrl = builder.Configuration["iAppUrl"];
            // Set on a static before any context exists, because the parameterless MyContext
            // constructed below relies on it.
            Models.MyContext.ConnectionString = builder.Configuration.GetConnectionString("MyContext");
            builder.Services.AddControllersWithViews().AddNewtonsoftJson();
            var app = builder.Build();
            using (var db = new Models.MyContext())
            {
                db.Database.Migrate();
            }
            Models.Token.Init();
            app.UseStaticFiles();
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.Combine(builder.Environment.ContentRootPath, "node_modules", "layui", "dist")),
                RequestPath = "/lib/layui"
            });
            app.MapControllers();
            // A root segment like verify_abc.txt goes to xcenter.verify, while other single
            // segments such as /about fall to the app controller as action names.
            app.MapControllerRoute("verify", "{filename:regex(verify_.+\\.txt$)}", new { controller = "xcenter", action = "verify" });
            app.MapControllerRoute("wx", "wx/{action=index}", new { controller = "wx" });
            app.MapControllerRoute("chart", "chart/{action=index}/{id?}", new { controller = "chart" });
            app.MapControllerRoute("app", "{action=index}", new { controller = "app" });
            app.Run();
        }
    }
}
