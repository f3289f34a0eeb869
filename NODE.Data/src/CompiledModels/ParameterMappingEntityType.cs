/*
 * Builds the runtime metadata that Entity Framework Core uses to map ParameterMapping objects to
 * rows of the ParameterMappings table. Create registers the entity type with its nine scalar
 * properties and their store type mappings, plus the Id primary key and indexes on ParameterId and
 * ProfilePageId. CreateForeignKey1 and CreateForeignKey2 then tie ParameterId and ProfilePageId to
 * the Id keys of their principal types and add navigations. Both look properties and keys up by
 * name, so Create must have run first and each principal type must already hold a key on Id.
 * CreateAnnotations adds the relational table settings to the same entity type.
 */
namespace NODE.Data.CompiledModels
{
    /// <summary>
    /// Holds only static methods and keeps no state of its own; each method works on the
    /// RuntimeModel or RuntimeEntityType objects passed in by the caller.
    /// </summary>
    internal class ParameterMappingEntityType
    {
        /// <summary>
        /// Returns the entity type after adding it to model. A null baseEntityType, the default,
        /// registers ParameterMapping as a root type with no inheritance parent. Properties are
        /// added first because the key and indexes near the end refer to the local property
        /// objects, so a property must exist before any key or index that uses it.
        /// </summary>
        public static global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType Create(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeModel model, global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType? baseEntityType = null)
        {
            // With snapshot tracking the context keeps a copy of each loaded value and detects
            // changes by comparing against that copy, which is why every property below carries a
            // comparer with a snapshot function. The type is bound to one CLR class (not shared,
            // no property bag), and with no discriminator only one kind of row lives in the table.
            var runtimeEntityType = model.AddEntityType(
                "NODE.Core.Models.ParameterMapping",
                typeof(global::NODE.Core.Models.ParameterMapping),
                baseEntityType,
                sharedClrType: false,
                discriminatorProperty: null,
                changeTrackingStrategy: global::Microsoft.EntityFrameworkCore.ChangeTrackingStrategy.Snapshot,
                indexerPropertyInfo: null,
                propertyBag: false);

            // The store fills Id on insert. The sentinel 0 marks it as unset, so a new entity with
            // Id 0 gets a store-assigned value, while one with Id 12 is inserted as 12.
            // PropertySaveBehavior.Throw makes SaveChanges fail if Id is changed after the row has
            // been saved.
            var Id = runtimeEntityType.AddProperty(
                "Id",
                typeof(int),
                propertyInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetField("<Id>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.OnAdd,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                sentinel: 0);
            // The three comparers serve change tracking, key identity and provider values. For int
            // each compares with ==, uses the value itself as its hash, and snapshots by returning
            // the value, since a copied int cannot change afterwards.
            Id.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"));

            // The enum property is set by the application and never generated by the store; its
            // sentinel comes from a provider value further down rather than being passed here.
            var ControlBehaviorType = runtimeEntityType.AddProperty(
                "ControlBehaviorType",
                typeof(global::NODE.Core.Enums.ControlBehaviorType),
                propertyInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetProperty("ControlBehaviorType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetField("<ControlBehaviorType>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never);
            // Enum values are stored as their numbers through a plain cast in both directions. A
            // stored 3 therefore reads back as (ControlBehaviorType)3 even if the enum has no
            // member with that number, because a C# enum cast does not check membership. The
            // comparers use object.Equals, which boxes both values, while the provider comparer
            // works on the int. The JSON reader/writer goes through the same converter, so JSON
            // holds the number rather than the member name.
            ControlBehaviorType.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::NODE.Core.Enums.ControlBehaviorType, int>(
                    v => (int)v,
                    v => (global::NODE.Core.Enums.ControlBehaviorType)v),
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::NODE.Core.Enums.ControlBehaviorType>(
                    (v1, v2) => object.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::NODE.Core.Enums.ControlBehaviorType>(
                    (v1, v2) => object.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::NODE.Core.Enums.ControlBehaviorType, int>(
                    global::Microsoft.EntityFrameworkCore.Storage.Json.JsonInt32ReaderWriter.Instance,
                    new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::NODE.Core.Enums.ControlBehaviorType, int>(
                        v => (int)v,
                        v => (global::NODE.Core.Enums.ControlBehaviorType)v)),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"));
            // The sentinel is found by passing provider value 0 through the converter, which gives
            // the enum value whose number is 0. EF treats a property holding that value as not
            // explicitly set.
            ControlBehaviorType.SetSentinelFromProviderValue(0);

            // Mapped the same way as ControlBehaviorType: an enum kept in an INTEGER column, set
            // by the application and never generated.
            var ControlType = runtimeEntityType.AddProperty(
                "ControlType",
                typeof(global::NODE.Core.Enums.ControlType),
                propertyInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetProperty("ControlType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetField("<ControlType>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never);
            // Uses the same cast-based converter, comparers and JSON handling as
            // ControlBehaviorType. Changing the numbers behind ControlType members would change
            // how rows that are already stored read back.
            ControlType.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(
                converter: new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::NODE.Core.Enums.ControlType, int>(
                    v => (int)v,
                    v => (global::NODE.Core.Enums.ControlType)v),
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::NODE.Core.Enums.ControlType>(
                    (v1, v2) => object.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<global::NODE.Core.Enums.ControlType>(
                    (v1, v2) => object.Equals(v1, v2),
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                jsonValueReaderWriter: new global::Microsoft.EntityFrameworkCore.Storage.Json.JsonConvertedValueReaderWriter<global::NODE.Core.Enums.ControlType, int>(
                    global::Microsoft.EntityFrameworkCore.Storage.Json.JsonInt32ReaderWriter.Instance,
                    new global::Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<global::NODE.Core.Enums.ControlType, int>(
                        v => (int)v,
                        v => (global::NODE.Core.Enums.ControlType)v)),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"));
            // Marks the ControlType value whose number is 0 as the unset value, derived through
            // the converter.
            ControlType.SetSentinelFromProviderValue(0);

            // DeviceIndex is a plain int set by the application; 0 is the value EF treats as
            // unset.
            var DeviceIndex = runtimeEntityType.AddProperty(
                "DeviceIndex",
                typeof(int),
                propertyInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetProperty("DeviceIndex", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetField("<DeviceIndex>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                sentinel: 0);
            // Identity comparers, as for Id: plain equality, with the value as its own hash and
            // snapshot.
            DeviceIndex.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"));

            // MaxValue is a single-precision float stored as REAL with 0f as its unset value.
            // Nothing in this mapping ties it to MinValue, so any ordering between the two bounds
            // is left to the code that sets them.
            var MaxValue = runtimeEntityType.AddProperty(
                "MaxValue",
                typeof(float),
                propertyInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetProperty("MaxValue", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetField("<MaxValue>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                sentinel: 0f);
            // Floats are compared with float.Equals rather than ==. float.Equals treats NaN as
            // equal to NaN, so a value that stays NaN is not reported as modified; under == a NaN
            // would never equal its own snapshot. Hashing uses the float's GetHashCode.
            MaxValue.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.FloatTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<float>(
                    (v1, v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<float>(
                    (v1, v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<float>(
                    (v1, v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(
                    storeTypeName: "REAL"));

            // MinValue mirrors MaxValue: a float set by the application, stored as REAL, with 0f
            // as the unset value.
            var MinValue = runtimeEntityType.AddProperty(
                "MinValue",
                typeof(float),
                propertyInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetProperty("MinValue", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetField("<MinValue>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                sentinel: 0f);
            // Same float.Equals comparers as MaxValue, so both bounds handle NaN in the same way.
            MinValue.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.FloatTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<float>(
                    (v1, v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<float>(
                    (v1, v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<float>(
                    (v1, v2) => v1.Equals(v2),
                    v => v.GetHashCode(),
                    v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(
                    storeTypeName: "REAL"));

            // ParameterId is the foreign key column that CreateForeignKey1 finds by this exact
            // string, so renaming the property here means changing that lookup as well.
            var ParameterId = runtimeEntityType.AddProperty(
                "ParameterId",
                typeof(int),
                propertyInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetProperty("ParameterId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetField("<ParameterId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                sentinel: 0);
            // Plain int comparers, matching the int Id it refers to on the principal side.
            ParameterId.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"));

            // ProfilePageId is the foreign key column that CreateForeignKey2 looks up by this same
            // string name.
            var ProfilePageId = runtimeEntityType.AddProperty(
                "ProfilePageId",
                typeof(int),
                propertyInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetProperty("ProfilePageId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetField("<ProfilePageId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                sentinel: 0);
            // Plain int comparers, matching the principal's int Id.
            ProfilePageId.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.IntTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"));

            // The mapping names a field called steps rather than an auto-property backing field.
            // That field must keep this exact name and stay a non-public instance field declared
            // on ParameterMapping, because GetField returns null when no match exists.
            var Steps = runtimeEntityType.AddProperty(
                "Steps",
                typeof(ushort),
                propertyInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetProperty("Steps", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetField("steps", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                sentinel: (ushort)0);
            // ushort holds 0 to 65535 and is stored in an INTEGER column; the comparers use ==
            // with the value as hash and snapshot, as for the int properties.
            Steps.TypeMapping = global::Microsoft.EntityFrameworkCore.Storage.UShortTypeMapping.Default.Clone(
                comparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<ushort>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                keyComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<ushort>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                providerValueComparer: new global::Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<ushort>(
                    (v1, v2) => v1 == v2,
                    v => v,
                    v => v),
                mappingInfo: new global::Microsoft.EntityFrameworkCore.Storage.RelationalTypeMappingInfo(
                    storeTypeName: "INTEGER"));

            // Id alone forms the key, so two tracked ParameterMapping instances with the same Id
            // stand for the same row.
            var key = runtimeEntityType.AddKey(
                new[] { Id });
            // Making this the primary key is what the context uses to identify each tracked
            // instance and what the foreign key lookups rely on.
            runtimeEntityType.SetPrimaryKey(key);

            // No unique flag is set, so many mappings may share one ParameterId. The index backs
            // lookups by parameter and the relationship added in CreateForeignKey1.
            var index = runtimeEntityType.AddIndex(
                new[] { ParameterId });

            // Also non-unique, so one ProfilePage can have many mappings, matching the
            // ParameterMappings collection added in CreateForeignKey2.
            var index0 = runtimeEntityType.AddIndex(
                new[] { ProfilePageId });

            // The caller passes this entity type on to the foreign key and annotation methods
            // below.
            return runtimeEntityType;
        }

        /// <summary>
        /// Links ParameterId to the Id key of principalEntityType and adds a Parameter navigation
        /// on the mapping side only; the principal side gets no collection here. It relies on
        /// Create having added ParameterId and on the principal already having a key made from its
        /// Id. If that key is missing, FindKey returns null, and the ! only silences the nullable
        /// warning without guarding against it.
        /// </summary>
        public static global::Microsoft.EntityFrameworkCore.Metadata.RuntimeForeignKey CreateForeignKey1(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType declaringEntityType, global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType principalEntityType)
        {
            // With required: true and cascade delete, a mapping always belongs to a principal row,
            // and deleting that principal deletes its mappings rather than leaving ParameterId
            // pointing at a missing row. For example, deleting the principal with Id 7 removes
            // every mapping whose ParameterId is 7.
            var runtimeForeignKey = declaringEntityType.AddForeignKey(new[] { declaringEntityType.FindProperty("ParameterId")! },
                principalEntityType.FindKey(new[] { principalEntityType.FindProperty("Id")! })!,
                principalEntityType,
                deleteBehavior: global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade,
                required: true,
                ownership: false);

            // onDependent: true places the navigation on ParameterMapping, so mapping.Parameter is
            // resolved through ParameterId. The returned navigation object is not used further.
            var Parameter = declaringEntityType.AddNavigation("Parameter",
                runtimeForeignKey,
                onDependent: true,
                typeof(global::NODE.Core.Models.Parameter),
                propertyInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetProperty("Parameter", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetField("<Parameter>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly));
            return runtimeForeignKey;
        }

        /// <summary>
        /// Follows the same steps as CreateForeignKey1 for ProfilePageId, but registers navigations
        /// on both ends, so a ProfilePage also exposes its mappings as a collection.
        /// </summary>
        public static global::Microsoft.EntityFrameworkCore.Metadata.RuntimeForeignKey CreateForeignKey2(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType declaringEntityType, global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType principalEntityType)
        {
            // Also required with cascade delete: deleting a page whose Id is 4 deletes every
            // ParameterMapping whose ProfilePageId is 4.
            var runtimeForeignKey = declaringEntityType.AddForeignKey(new[] { declaringEntityType.FindProperty("ProfilePageId")! },
                principalEntityType.FindKey(new[] { principalEntityType.FindProperty("Id")! })!,
                principalEntityType,
                deleteBehavior: global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade,
                required: true,
                ownership: false);

            // Reference navigation from the mapping to its page, resolved through ProfilePageId.
            var ProfilePage = declaringEntityType.AddNavigation("ProfilePage",
                runtimeForeignKey,
                onDependent: true,
                typeof(global::NODE.Core.Models.ProfilePage),
                propertyInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetProperty("ProfilePage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::NODE.Core.Models.ParameterMapping).GetField("<ProfilePage>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly));

            // onDependent: false attaches this collection to the principal. It is typed as
            // ICollection<ParameterMapping> and read from ProfilePage, so principalEntityType has
            // to describe ProfilePage, although the method does not check this.
            var ParameterMappings = principalEntityType.AddNavigation("ParameterMappings",
                runtimeForeignKey,
                onDependent: false,
                typeof(global::System.Collections.Generic.ICollection<global::NODE.Core.Models.ParameterMapping>),
                propertyInfo: typeof(global::NODE.Core.Models.ProfilePage).GetProperty("ParameterMappings", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::NODE.Core.Models.ProfilePage).GetField("<ParameterMappings>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly));
            return runtimeForeignKey;
        }

        /// <summary>
        /// Takes the entity type returned by Create and adds only annotations, leaving its
        /// properties, keys and navigations untouched.
        /// </summary>
        public static void CreateAnnotations(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType)
        {
            // Null function, schema, SQL query and view entries mean the type maps to a plain
            // table in the default schema, not to a function, a raw query or a view.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Rows are read from and written to the table named ParameterMappings.
            runtimeEntityType.AddAnnotation("Relational:TableName", "ParameterMappings");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
