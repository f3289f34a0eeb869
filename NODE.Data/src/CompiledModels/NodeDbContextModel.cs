/*
 * Builds the Entity Framework Core runtime model for NodeDbContext once, in the static
 * constructor, and exposes it through Instance. Initialize runs in three passes: it creates all
 * eleven entity types, links them with foreign keys, and then adds annotations to each one.
 * Model-wide annotations and the relational model are added last. The foreign key calls take
 * entity type objects as arguments, so those types must already exist.
 */
using System;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

#pragma warning disable 219, 612, 618
#nullable disable

namespace NODE.Data.CompiledModels
{
    [DbContext(typeof(NodeDbContext))]
    public partial class NodeDbContextModel : RuntimeModel
    {
        /// <summary>
        /// Read once, when the type is initialized; it is true only if the AppContext switch is
        /// present and set to true, so a missing switch selects the thread path.
        /// </summary>
        private static readonly bool _useOldBehavior31751 =
            System.AppContext.TryGetSwitch("Microsoft.EntityFrameworkCore.Issue31751", out var enabled31751) && enabled31751;
        public NodeDbContextModel()
        {
        }

        static NodeDbContextModel()
        {
            var model = new NodeDbContextModel();

            if (_useOldBehavior31751)
            {
                model.Initialize();
            }
            else
            {
                // Runs Initialize on its own thread with a 10 MiB (10,485,760-byte) stack instead
                // of the caller's stack; Join blocks until the build finishes.
                var thread = new Thread(model.Initialize, 10 * 1024 * 1024);
                thread.Start();
                thread.Join();
            }

            // Set on both paths only after Initialize returns; because a static constructor
            // finishes before any static member is read, Instance always returns a fully built
            // model.
            _instance = model;
        }

        private static NodeDbContextModel _instance;
        public static IModel Instance => _instance;

        private void Initialize()
        {
            var appVersionInfo = AppVersionInfoEntityType.Create(this);
            var backgroundImage = BackgroundImageEntityType.Create(this);
            var configurationFile = ConfigurationFileEntityType.Create(this);
            var image = ImageEntityType.Create(this);
            var parameter = ParameterEntityType.Create(this);
            var parameterMapping = ParameterMappingEntityType.Create(this);
            var plugin = PluginEntityType.Create(this);
            var pluginSyncStatus = PluginSyncStatusEntityType.Create(this);
            var profile = ProfileEntityType.Create(this);
            var profilePage = ProfilePageEntityType.Create(this);
            var token = TokenEntityType.Create(this);

            // Plugin is the second argument in five of these eight calls, and ParameterMapping
            // takes part in two keys.
            ConfigurationFileEntityType.CreateForeignKey1(configurationFile, plugin);
            ImageEntityType.CreateForeignKey1(image, plugin);
            ParameterEntityType.CreateForeignKey1(parameter, plugin);
            ParameterMappingEntityType.CreateForeignKey1(parameterMapping, parameter);
            ParameterMappingEntityType.CreateForeignKey2(parameterMapping, profilePage);
            PluginSyncStatusEntityType.CreateForeignKey1(pluginSyncStatus, plugin);
            ProfileEntityType.CreateForeignKey1(profile, plugin);
            ProfilePageEntityType.CreateForeignKey1(profilePage, profile);

            AppVersionInfoEntityType.CreateAnnotations(appVersionInfo);
            BackgroundImageEntityType.CreateAnnotations(backgroundImage);
            ConfigurationFileEntityType.CreateAnnotations(configurationFile);
            ImageEntityType.CreateAnnotations(image);
            ParameterEntityType.CreateAnnotations(parameter);
            ParameterMappingEntityType.CreateAnnotations(parameterMapping);
            PluginEntityType.CreateAnnotations(plugin);
            PluginSyncStatusEntityType.CreateAnnotations(pluginSyncStatus);
            ProfileEntityType.CreateAnnotations(profile);
            ProfilePageEntityType.CreateAnnotations(profilePage);
            TokenEntityType.CreateAnnotations(token);

            AddAnnotation("ProductVersion", "8.0.10");
            // Called last, after every entity type, key and annotation has been added to this
            // model.
            AddRuntimeAnnotation("Relational:RelationalModel", CreateRelationalModel());
        }
    }
}
