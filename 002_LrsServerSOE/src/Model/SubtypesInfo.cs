using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;

namespace ESRI.Solutions.LRSServer.Model
{
    /// <summary>
    /// Holds the subtype field, the default subtype code and, per subtype, default values and
    /// domains for editable fields.
    /// </summary>
    internal class SubtypesInfo
    {
        private class Subtype
        {
            /// <summary>Initializing</summary>
            public Subtype(ISubtypes subtypes, int subtypeCode, string subtypeName, List<string> editableFieldNames)
            {
                Code = subtypeCode;
                Name = subtypeName;

                // Field based default values
                foreach (var fieldName in editableFieldNames)
                {
                    // Every editable field gets a default value entry, whatever value the subtype
                    // returns.
                    DefaultValues[fieldName] = subtypes.get_DefaultValue(subtypeCode, fieldName);

                    var domain = subtypes.get_Domain(subtypeCode, fieldName);
                    // Only fields whose domain is not null get a domain entry, so "domains" can
                    // list fewer fields than "defaultValues".
                    if (domain != null)
                    {
                        Domains[fieldName] = domain;
                    }
                }
            }

            private readonly int Code;
            private readonly string Name;
            private readonly IDictionary<string, object> DefaultValues = new Dictionary<string, object>();
            private readonly IDictionary<string, IDomain> Domains = new Dictionary<string, IDomain>();

            /// <summary>Export</summary>
            public JsonObject ToJson()
            {
                var result = new JsonObject();
                result.AddLong("code", Code);
                result.AddString("name", Name);

                var defaultValues = new JsonObject();
                foreach (var item in DefaultValues)
                {
                    defaultValues.AddObject(item.Key, item.Value);
                }
                result.AddJsonObject("defaultValues", defaultValues);

                var domains = new JsonObject();
                foreach (var item in Domains)
                {
                    var domain = JsonBuilder.ToJson(item.Value);
                    // A domain that does not convert to JSON is left out rather than written as
                    // null.
                    if (domain != null)
                    {
                        domains.AddJsonObject(item.Key, domain);
                    }
                }
                result.AddJsonObject("domains", domains);

                return result;
            }
        }

        private readonly bool HasSubtypes;
        private readonly string SubtypeFieldName;
        private readonly int DefaultSubtypeCode;
        private readonly List<Subtype> Subtypes = new List<Subtype>();        

        /// <summary>Initializing</summary>
        public SubtypesInfo(ISubtypes subtypes, IFields fields)
        {
            // Null input leaves HasSubtypes false, so ToJson then adds nothing.
            if (subtypes == null || fields == null)
            {
                return;
            }

            HasSubtypes = subtypes.HasSubtype;
            if (!HasSubtypes)
            {
                return;
            }

            SubtypeFieldName = fields.Canonicalize(subtypes.SubtypeFieldName);
            DefaultSubtypeCode = subtypes.DefaultSubtypeCode;

            var enumSubtype = subtypes.Subtypes;
            if (enumSubtype != null)
            {
                // The field list is computed once and shared by every subtype.
                var editableFieldNames = GetEditableFieldNames(fields);

                System.Int32 subtypeCode;
                string subtypeName;

                // Next returns a null name once the subtypes run out; subtypeCode is only used
                // while a name was returned.
                while ((subtypeName = enumSubtype.Next(out subtypeCode)) != null)
                {
                    var subtype = new Subtype(subtypes, subtypeCode, subtypeName, editableFieldNames);
                    Subtypes.Add(subtype);
                }
            }
        }

        /// <summary>Get list of editable field names.</summary>
        private List<string> GetEditableFieldNames(IFields fields)
        {
            var fieldCount = fields.FieldCount;
            var result = new List<string>(fieldCount);
            for (int i = 0; i < fieldCount; i++)
            {
                var field = fields.get_Field(i);
                // Restricted to simple JSON types so each default value can be written with
                // AddObject.
                if (field.Editable && JsonUtil.IsSimpleJsonType(field.Type))
                {
                    result.Add(field.Name);
                }
            }
            return result;
        }

        /// <summary>Export</summary>
        public void ToJson(JsonObject json)
        {
            // Without subtypes the target object is left untouched, with no subtype keys at all.
            if (!HasSubtypes)
            {
                return;
            }
            json.AddString("subtypeFieldName", SubtypeFieldName);
            json.AddLong("defaultSubtypeCode", DefaultSubtypeCode);

            var subtypes = Subtypes.Select(item => item.ToJson()).ToArray();
            json.AddArray("subtypes", subtypes);
        }
    }
}
