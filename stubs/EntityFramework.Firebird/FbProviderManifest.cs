// Stand-in for FbProviderManifest of the EntityFramework.Firebird package (the EF6 provider for
// Firebird is not to be had): maps the Firebird store types of ProviderManifest.xml to EDM types
// and back.
using System;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Xml;

namespace EntityFramework.Firebird
{
    public class FbProviderManifest : DbXmlEnabledProviderManifest
    {
        public FbProviderManifest()
            : base(XmlReader.Create(typeof(FbProviderManifest).Assembly.GetManifestResourceStream("EntityFramework.Firebird.ProviderManifest.xml")))
        {
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            var edmType = PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)storeType.EdmType).PrimitiveTypeKind);
            switch (edmType.PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.String:
                    Facet maxLength;
                    if (storeType.EdmType.Name == "varchar" && storeType.Facets.TryGetValue("MaxLength", false, out maxLength) && maxLength.Value is int)
                    {
                        return TypeUsage.CreateStringTypeUsage(edmType, true, false, (int)maxLength.Value);
                    }
                    return TypeUsage.CreateStringTypeUsage(edmType, true, false);
                case PrimitiveTypeKind.Binary:
                    return TypeUsage.CreateBinaryTypeUsage(edmType, false);
                case PrimitiveTypeKind.DateTime:
                    return TypeUsage.CreateDateTimeTypeUsage(edmType, null);
                case PrimitiveTypeKind.Decimal:
                    Facet precision, scale;
                    if (storeType.Facets.TryGetValue("Precision", false, out precision) && storeType.Facets.TryGetValue("Scale", false, out scale)
                        && precision.Value is byte && scale.Value is byte)
                    {
                        return TypeUsage.CreateDecimalTypeUsage(edmType, (byte)precision.Value, (byte)scale.Value);
                    }
                    return TypeUsage.CreateDecimalTypeUsage(edmType);
                default:
                    return TypeUsage.CreateDefaultTypeUsage(edmType);
            }
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
            string name;
            switch (kind)
            {
                case PrimitiveTypeKind.Int16: name = "smallint"; break;
                case PrimitiveTypeKind.Int32: name = "integer"; break;
                case PrimitiveTypeKind.Int64: name = "bigint"; break;
                case PrimitiveTypeKind.Boolean: name = "boolean"; break;
                case PrimitiveTypeKind.Double: name = "double precision"; break;
                case PrimitiveTypeKind.Decimal: name = "decimal"; break;
                case PrimitiveTypeKind.DateTime: name = "timestamp"; break;
                case PrimitiveTypeKind.Binary: name = "blob"; break;
                case PrimitiveTypeKind.String:
                    Facet maxLength;
                    if (edmType.Facets.TryGetValue("MaxLength", false, out maxLength) && maxLength.Value is int && (int)maxLength.Value <= 8191)
                    {
                        return TypeUsage.CreateStringTypeUsage(StoreType("varchar"), true, false, (int)maxLength.Value);
                    }
                    return TypeUsage.CreateStringTypeUsage(StoreType("blob sub_type text"), true, false);
                default:
                    throw new ProviderIncompatibleException("Firebird has no store type for " + kind);
            }
            return TypeUsage.CreateDefaultTypeUsage(StoreType(name));
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            // Every information type throws in this stub. The EntityFramework.Firebird manifest
            // instead returns XML readers for the store schema definition and mapping, which
            // schema discovery reads.
            throw new ProviderIncompatibleException("The Firebird provider holds no " + informationType);
        }

        private PrimitiveType StoreType(string name)
        {
            return GetStoreTypes().First(t => t.Name == name);
        }
    }
}
