/*
 * Builds Entity Framework Core runtime metadata for the ProfilePage entity, which maps to a SQLite
 * table named ProfilePages. Create registers the entity with its four scalar properties, a primary
 * key on Id and an index on ProfileId. CreateForeignKey1 then links ProfileId to the principal
 * entity's Id key and adds navigations on both sides. It finds both properties by name, so Create
 * must already have run for ProfilePage and for the principal entity. CreateAnnotations attaches
 * the table mapping.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NODE.Core.Models;

namespace NODE.Data.CompiledModels
{
    internal class ProfilePageEntityType
    {
        /// <summary>
        /// Registers the entity under its full type name, optionally deriving from baseEntityType,
        /// and returns it so the foreign key and annotations can be added to the same instance
        /// later.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            var runtimeEntityType = model.AddEntityType(
                "NODE.Core.Models.ProfilePage",
                typeof(ProfilePage),
                baseEntityType);

            // With ValueGenerated.OnAdd and sentinel 0, a new page whose Id is still 0 gets its
            // value from the database on insert. A nonzero Id is sent as given.
            // AfterSaveBehavior.Throw makes saving a changed Id on an already saved page raise an
            // exception.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(int),
                propertyInfo: typeof(NODE.Core.Models.ProfilePage).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(NODE.Core.Models.ProfilePage).GetField("<Id>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                valueGenerated: ValueGenerated.OnAdd,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                sentinel: 0);
            // Each comparer compares with == and snapshots by returning the value itself, which is
            // enough for an immutable int. The column is stored as INTEGER.
            id.TypeMapping = IntTypeMapping.Default.Clone(
                comparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                keyComparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                providerValueComparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"));
            // PageIndex is required, never generated and may be updated after save. Its sentinel 0
            // matters only for deciding whether a value was set.
            var pageIndex = runtimeEntityType.AddProperty(
                "PageIndex",
                typeof(int),
                propertyInfo: typeof(NODE.Core.Models.ProfilePage).GetProperty("PageIndex", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(NODE.Core.Models.ProfilePage).GetField("<PageIndex>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: false,
                propertyAccessMode: PropertyAccessMode.PreferField,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                sentinel: 0);
            // Same plain int comparers and INTEGER column as Id.
            pageIndex.TypeMapping = IntTypeMapping.Default.Clone(
                comparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                keyComparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                providerValueComparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"));
            // PreferField makes EF read and write the auto-property backing field directly,
            // bypassing the property accessors. If the property stops having that backing field,
            // GetField returns null. The 255 length limit is recorded in the model metadata.
            var pageName = runtimeEntityType.AddProperty(
                "PageName",
                typeof(string),
                propertyInfo: typeof(NODE.Core.Models.ProfilePage).GetProperty("PageName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(NODE.Core.Models.ProfilePage).GetField("<PageName>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: false,
                maxLength: 255,
                propertyAccessMode: PropertyAccessMode.PreferField,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save);
            // Strings use the provider's default SQLite mapping unchanged, with no custom
            // comparers.
            pageName.TypeMapping = SqliteStringTypeMapping.Default;
            // ProfileId is the dependent column of the relationship built in CreateForeignKey1,
            // where it is marked required.
            var profileId = runtimeEntityType.AddProperty(
                "ProfileId",
                typeof(int),
                propertyInfo: typeof(NODE.Core.Models.ProfilePage).GetProperty("ProfileId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(NODE.Core.Models.ProfilePage).GetField("<ProfileId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                sentinel: 0);
            profileId.TypeMapping = IntTypeMapping.Default.Clone(
                comparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                keyComparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                providerValueComparer: new ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                mappingInfo: new RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"));

            // The key holds only Id, so two pages may share any PageIndex, PageName or ProfileId.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            // A non-unique index on ProfileId supports fetching all pages of one profile.
            var index = runtimeEntityType.AddIndex(
                new[] { profileId });

            return runtimeEntityType;
        }

        /// <summary>
        /// Must be called after both entity types exist, because it resolves ProfileId and the
        /// principal's Id key by name.
        /// </summary>
        public static RuntimeForeignKey CreateForeignKey1(RuntimeEntityType declaringEntityType, RuntimeEntityType principalEntityType)
        {
            // Cascade delete removes a profile's pages with it. unique: false lets one profile own
            // many pages. required: true means every page must reference a profile.
            var runtimeForeignKey = declaringEntityType.AddForeignKey(new[] { declaringEntityType.FindProperty("ProfileId") }, principalEntityType.FindKey(new[] { principalEntityType.FindProperty("Id") }), principalEntityType, deleteBehavior: DeleteBehavior.Cascade, unique: false, required: true);

            // Dependent-side reference from a page to its Profile. It is not eager loaded, and it
            // may be lazy loaded when lazy loading is configured.
            var profile = declaringEntityType.AddNavigation("Profile",
                runtimeForeignKey,
                onDependent: true,
                typeof(NODE.Core.Models.Profile),
                propertyInfo: typeof(NODE.Core.Models.ProfilePage).GetProperty("Profile", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(NODE.Core.Models.ProfilePage).GetField("<Profile>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                eagerLoaded: false,
                lazyLoadingEnabled: true);

            // Principal-side collection on Profile that holds its pages. It is backed by the same
            // foreign key, so changing either side keeps the other in step during change tracking.
            var profilePages = principalEntityType.AddNavigation("ProfilePages",
                runtimeForeignKey,
                onDependent: false,
                typeof(System.Collections.Generic.ICollection<NODE.Core.Models.ProfilePage>),
                propertyInfo: typeof(NODE.Core.Models.Profile).GetProperty("ProfilePages", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(NODE.Core.Models.Profile).GetField("<ProfilePages>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField,
                eagerLoaded: false,
                lazyLoadingEnabled: true);

            return runtimeForeignKey;
        }

        /// <summary>
        /// The null values leave schema, view, function and SQL query unset, so the entity maps
        /// only to the ProfilePages table.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "ProfilePages");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
