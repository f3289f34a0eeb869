/*
 * Builds, once per process, a frozen Entity Framework Core runtime model for ScannerDbContext that
 * holds a single entity type, PluginScanJob, along with its relational mapping. The static
 * constructor creates the instance and runs Initialize, which registers the entity type through
 * PluginScanJobEntityType, adds annotations and then attaches the result of CreateRelationalModel.
 * CreateRelationalModel maps the eight properties twice: onto a default table base named after the
 * entity's full type name, and onto the table PluginScanJobs with a primary key on Id. Callers
 * reach the finished model only through Instance, which is assigned after initialization has
 * finished.
 */
#pragma warning disable 219, 612, 618
#nullable disable

using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NODE.Core.Models.PluginScan;
using NODE.Data;

namespace NODE.Data.CompiledModels
{
    /// <summary>
    /// The attribute names ScannerDbContext as the context type this model belongs to.
    /// </summary>
    [DbContext(typeof(ScannerDbContext))]
    public class ScannerDbContextModel : RuntimeModel
    {
        /// <summary>
        /// Read once in the static constructor. It is true only when the AppContext switch exists
        /// and is set to true, and in that case the model is built on the calling thread.
        /// </summary>
        private static readonly bool _useOldBehavior31751;

        static ScannerDbContextModel()
        {
            // TryGetSwitch returns false when the switch was never set, and the && also requires
            // its value to be true, so an unset switch and a switch set to false both give false.
            _useOldBehavior31751 = AppContext.TryGetSwitch("Microsoft.EntityFrameworkCore.Issue31751", out var enabled) && enabled;

            var model = new ScannerDbContextModel();

            if (_useOldBehavior31751)
            {
                model.Initialize();
            }
            else
            {
                // Otherwise Initialize runs on a new thread with a 10 * 1024 * 1024 = 10,485,760
                // byte stack instead of the calling thread's stack. Join blocks until that thread
                // ends, so the static constructor still completes only after the model is fully
                // built.
                var thread = new Thread(model.Initialize, 10 * 1024 * 1024);
                thread.Start();
                thread.Join();
            }

            // Assigned last, after either path finishes, so Instance never exposes a model whose
            // initialization is still running.
            _instance = model;
        }

        private static ScannerDbContextModel _instance;
        /// <summary>
        /// Returns the single shared model as IModel; the static constructor ensures it is built
        /// before the first read.
        /// </summary>
        public static IModel Instance => _instance;

        /// <summary>
        /// Order matters here: the entity type must be created before CreateRelationalModel runs,
        /// because that method looks the type up by name and calls FindProperty on it.
        /// </summary>
        private void Initialize()
        {
            var pluginScanJob = PluginScanJobEntityType.Create(this);

            PluginScanJobEntityType.CreateAnnotations(pluginScanJob);

            AddAnnotation("ProductVersion", "8.0.10");
            // Stored as a runtime annotation under Relational:RelationalModel, so code reading the
            // relational mapping finds it under this key.
            AddRuntimeAnnotation("Relational:RelationalModel", CreateRelationalModel());
        }

        /// <summary>
        /// Builds two mapping layers for the one entity type and returns them frozen. Both layers
        /// follow the same sequence: create a table object, add its columns with store types,
        /// register the table, link it to the entity type through a mapping object, then pair each
        /// column with its property.
        /// </summary>
        private IRelationalModel CreateRelationalModel()
        {
            var relationalModel = new RelationalModel(this);

            // The null-forgiving operator assumes Initialize already added this type; if it did
            // not, the calls made on pluginScanJob below would throw a null reference exception.
            var pluginScanJob = FindEntityType("NODE.Core.Models.PluginScan.PluginScanJob")!;

            // The list is attached to the entity type as the Relational:DefaultMappings annotation
            // before it is filled, so the entries added below are visible through that annotation.
            var defaultTableMappings = new List<TableMappingBase<ColumnMappingBase>>();
            pluginScanJob.SetRuntimeAnnotation("Relational:DefaultMappings", defaultTableMappings);
            // The default table base takes the entity's full type name rather than a table name,
            // and it has no schema.
            var pluginScanJobTableBase = new TableBase("NODE.Core.Models.PluginScan.PluginScanJob", null, relationalModel);
            // ErrorMessage and SessionId are the only columns in either layer with IsNullable set
            // to true; the other six are created without setting it.
            var pluginScanJobErrorMessageColumnBase = new ColumnBase<ColumnMappingBase>("ErrorMessage", "TEXT", pluginScanJobTableBase)
            {
                IsNullable = true
            };
            pluginScanJobTableBase.Columns.Add("ErrorMessage", pluginScanJobErrorMessageColumnBase);
            var pluginScanJobIdColumnBase = new ColumnBase<ColumnMappingBase>("Id", "INTEGER", pluginScanJobTableBase);
            pluginScanJobTableBase.Columns.Add("Id", pluginScanJobIdColumnBase);
            var pluginScanJobIsBundleColumnBase = new ColumnBase<ColumnMappingBase>("IsBundle", "INTEGER", pluginScanJobTableBase);
            pluginScanJobTableBase.Columns.Add("IsBundle", pluginScanJobIsBundleColumnBase);
            var pluginScanJobPluginPathColumnBase = new ColumnBase<ColumnMappingBase>("PluginPath", "TEXT", pluginScanJobTableBase);
            pluginScanJobTableBase.Columns.Add("PluginPath", pluginScanJobPluginPathColumnBase);
            var pluginScanJobScannerIdColumnBase = new ColumnBase<ColumnMappingBase>("ScannerId", "INTEGER", pluginScanJobTableBase);
            pluginScanJobTableBase.Columns.Add("ScannerId", pluginScanJobScannerIdColumnBase);
            var pluginScanJobSessionIdColumnBase = new ColumnBase<ColumnMappingBase>("SessionId", "TEXT", pluginScanJobTableBase)
            {
                IsNullable = true
            };
            pluginScanJobTableBase.Columns.Add("SessionId", pluginScanJobSessionIdColumnBase);
            var pluginScanJobStatusColumnBase = new ColumnBase<ColumnMappingBase>("Status", "INTEGER", pluginScanJobTableBase);
            pluginScanJobTableBase.Columns.Add("Status", pluginScanJobStatusColumnBase);
            var pluginScanJobTimestampColumnBase = new ColumnBase<ColumnMappingBase>("Timestamp", "TEXT", pluginScanJobTableBase);
            pluginScanJobTableBase.Columns.Add("Timestamp", pluginScanJobTimestampColumnBase);
            relationalModel.DefaultTables.Add("NODE.Core.Models.PluginScan.PluginScanJob", pluginScanJobTableBase);
            var pluginScanJobTableMappingBase = new TableMappingBase<ColumnMappingBase>(pluginScanJob, pluginScanJobTableBase, true);
            pluginScanJobTableBase.AddTypeMapping(pluginScanJobTableMappingBase, false);
            defaultTableMappings.Add(pluginScanJobTableMappingBase);
            // Each call pairs one column with the property of the same name. The names passed must
            // match the entity type's properties, because FindProperty followed by ! assumes each
            // one exists.
            RelationalModel.CreateColumnMapping(pluginScanJobIdColumnBase, pluginScanJob.FindProperty("Id")!, pluginScanJobTableMappingBase);
            RelationalModel.CreateColumnMapping(pluginScanJobErrorMessageColumnBase, pluginScanJob.FindProperty("ErrorMessage")!, pluginScanJobTableMappingBase);
            RelationalModel.CreateColumnMapping(pluginScanJobIsBundleColumnBase, pluginScanJob.FindProperty("IsBundle")!, pluginScanJobTableMappingBase);
            RelationalModel.CreateColumnMapping(pluginScanJobPluginPathColumnBase, pluginScanJob.FindProperty("PluginPath")!, pluginScanJobTableMappingBase);
            RelationalModel.CreateColumnMapping(pluginScanJobScannerIdColumnBase, pluginScanJob.FindProperty("ScannerId")!, pluginScanJobTableMappingBase);
            RelationalModel.CreateColumnMapping(pluginScanJobSessionIdColumnBase, pluginScanJob.FindProperty("SessionId")!, pluginScanJobTableMappingBase);
            RelationalModel.CreateColumnMapping(pluginScanJobStatusColumnBase, pluginScanJob.FindProperty("Status")!, pluginScanJobTableMappingBase);
            RelationalModel.CreateColumnMapping(pluginScanJobTimestampColumnBase, pluginScanJob.FindProperty("Timestamp")!, pluginScanJobTableMappingBase);

            var tableMappings = new List<TableMapping>();
            pluginScanJob.SetRuntimeAnnotation("Relational:TableMappings", tableMappings);
            // The concrete table PluginScanJobs repeats the same eight columns and store types,
            // with Id added first, and also adds the primary key.
            var pluginScanJobs = new Table("PluginScanJobs", null, relationalModel);
            var pluginScanJobsIdColumn = new Column("Id", "INTEGER", pluginScanJobs);
            pluginScanJobs.Columns.Add("Id", pluginScanJobsIdColumn);
            var pluginScanJobsErrorMessageColumn = new Column("ErrorMessage", "TEXT", pluginScanJobs)
            {
                IsNullable = true
            };
            pluginScanJobs.Columns.Add("ErrorMessage", pluginScanJobsErrorMessageColumn);
            var pluginScanJobsIsBundleColumn = new Column("IsBundle", "INTEGER", pluginScanJobs);
            pluginScanJobs.Columns.Add("IsBundle", pluginScanJobsIsBundleColumn);
            var pluginScanJobsPluginPathColumn = new Column("PluginPath", "TEXT", pluginScanJobs);
            pluginScanJobs.Columns.Add("PluginPath", pluginScanJobsPluginPathColumn);
            var pluginScanJobsScannerIdColumn = new Column("ScannerId", "INTEGER", pluginScanJobs);
            pluginScanJobs.Columns.Add("ScannerId", pluginScanJobsScannerIdColumn);
            var pluginScanJobsSessionIdColumn = new Column("SessionId", "TEXT", pluginScanJobs)
            {
                IsNullable = true
            };
            pluginScanJobs.Columns.Add("SessionId", pluginScanJobsSessionIdColumn);
            var pluginScanJobsStatusColumn = new Column("Status", "INTEGER", pluginScanJobs);
            pluginScanJobs.Columns.Add("Status", pluginScanJobsStatusColumn);
            var pluginScanJobsTimestampColumn = new Column("Timestamp", "TEXT", pluginScanJobs);
            pluginScanJobs.Columns.Add("Timestamp", pluginScanJobsTimestampColumn);
            // The key is linked in both directions: the constraint records the model's Id key in
            // MappedKeys, and the key's unique-constraint list receives the constraint. The
            // constraint is then also registered on the table under the name PK_PluginScanJobs.
            var pluginScanJobsPkUniqueConstraint = new UniqueConstraint("PK_PluginScanJobs", pluginScanJobs, new[] { pluginScanJobsIdColumn });
            pluginScanJobs.PrimaryKey = pluginScanJobsPkUniqueConstraint;
            var pluginScanJobsPkey = RelationalModel.GetKey(this, "NODE.Core.Models.PluginScan.PluginScanJob", new[] { "Id" });
            pluginScanJobsPkUniqueConstraint.MappedKeys.Add(pluginScanJobsPkey);
            RelationalModel.GetOrCreateUniqueConstraints(pluginScanJobsPkey).Add(pluginScanJobsPkUniqueConstraint);
            pluginScanJobs.UniqueConstraints.Add("PK_PluginScanJobs", pluginScanJobsPkUniqueConstraint);
            // Tables are keyed by name and schema; because the schema is null, a lookup for
            // ("PluginScanJobs", null) finds this table.
            relationalModel.Tables.Add(("PluginScanJobs", null), pluginScanJobs);
            var pluginScanJobTableMapping = new TableMapping(pluginScanJob, pluginScanJobs, true);
            pluginScanJobs.AddTypeMapping(pluginScanJobTableMapping, false);
            tableMappings.Add(pluginScanJobTableMapping);
            RelationalModel.CreateColumnMapping(pluginScanJobsIdColumn, pluginScanJob.FindProperty("Id")!, pluginScanJobTableMapping);
            RelationalModel.CreateColumnMapping(pluginScanJobsErrorMessageColumn, pluginScanJob.FindProperty("ErrorMessage")!, pluginScanJobTableMapping);
            RelationalModel.CreateColumnMapping(pluginScanJobsIsBundleColumn, pluginScanJob.FindProperty("IsBundle")!, pluginScanJobTableMapping);
            RelationalModel.CreateColumnMapping(pluginScanJobsPluginPathColumn, pluginScanJob.FindProperty("PluginPath")!, pluginScanJobTableMapping);
            RelationalModel.CreateColumnMapping(pluginScanJobsScannerIdColumn, pluginScanJob.FindProperty("ScannerId")!, pluginScanJobTableMapping);
            RelationalModel.CreateColumnMapping(pluginScanJobsSessionIdColumn, pluginScanJob.FindProperty("SessionId")!, pluginScanJobTableMapping);
            RelationalModel.CreateColumnMapping(pluginScanJobsStatusColumn, pluginScanJob.FindProperty("Status")!, pluginScanJobTableMapping);
            RelationalModel.CreateColumnMapping(pluginScanJobsTimestampColumn, pluginScanJob.FindProperty("Timestamp")!, pluginScanJobTableMapping);
            // MakeReadOnly freezes the relational model, and the frozen value it returns is what
            // Initialize stores as the annotation.
            return relationalModel.MakeReadOnly();
        }
    }
}
