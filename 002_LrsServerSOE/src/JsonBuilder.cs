/*
 * Builds the JSON the server sends back: success and error envelopes, and extension methods that
 * turn ArcObjects spatial references, fields, domains, versions and geometries into SOESupport
 * JsonObject values, plus a string code for each LocatingError. Every error overload ends in the
 * string[] form. Field conversion goes through ToJsonField and, when detailed, through the domain
 * converter. Version conversion first converts each version and then prunes by walking parent
 * chains. Geometry conversion can generalize the shape, and if the first conversion throws it
 * densifies polycurves and tries again.
 */
using ESRI.ArcGIS.Geodatabase;
using System.Linq;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using System;
using System.Collections.Generic;

using ExtensionMethods = ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using NLog;


namespace ESRI.Solutions.LRSServer
{
	public static class JsonBuilder
	{
		public static JsonObject BuildSuccessObject()
		{
			JsonObject success = new JsonObject();
			success.AddBoolean("success", true);
			return success;
		}

		public static JsonObject BuildErrorObject(int code, string message)
		{
			// Typed local so the call binds to the string[] overload; a bare null literal would be
			// ambiguous between the string and string[] overloads.
			string[] details = null;
			return BuildErrorObject(code, message, details);
		}

		public static JsonObject BuildErrorObject(int code, string message, string detail)
		{
			// A single detail becomes a one-element array, so a null detail gives [null] rather
			// than an empty array.
			string[] details = new[] { detail };
			return BuildErrorObject(code, message, details);
		}

		public static JsonObject BuildErrorObject(int code, string message, IList<string> detailsList)
		{
			// A null list stays null, so the final overload writes an empty details array for it.
			string[] details = (detailsList == null) ? null : detailsList.ToArray();
			return BuildErrorObject(code, message, details);
		}

		public static JsonObject BuildErrorObject(int code, string message, string[] details)
		{
			var error = new JsonObject();
			error.AddLong("code", code);
			error.AddString("message", message);
			// The details key is always written, e.g. code 400 with no details gives
			// {"error":{"code":400,"message":"...","details":[]}}.
			if (details == null)
				error.AddArray("details", new object[0]);
			else
				error.AddArray("details", details);
			// The code, message and details are nested under a top-level "error" key.
			var result = new JsonObject();
			result.AddJsonObject("error", error);
			return result;
		}

		/// <summary>
		/// Convert an ArcObjects spatial reference to its' JSON representation.
		/// </summary>
		public static JsonObject ToJson(this ISpatialReference sr)
		{
			JsonObject jsonSR = null;
			// Null input and unknown coordinate systems give null rather than an empty object.
			if (sr != null && !(sr is IUnknownCoordinateSystem))
			{
				// A positive factory code is written as wkid alone; otherwise the WKT export is
				// used.
				if (sr.FactoryCode > 0)
				{
					jsonSR = new JsonObject();
					jsonSR.AddLong("wkid", sr.FactoryCode);
				}
				else
				{
					IESRISpatialReferenceGEN esriSR = sr as IESRISpatialReferenceGEN;
					if (esriSR != null)
					{
						int code = 0;
						string wkt = null;
						esriSR.ExportToESRISpatialReference(out wkt, out code);
						// The result stays null when the reference can't export WKT or the export
						// is empty.
						if (!String.IsNullOrEmpty(wkt))
						{
							jsonSR = new JsonObject();
							jsonSR.AddString("wkt", wkt);
						}
					}
				}
			}
			return jsonSR;
		}

		/// <summary>
		/// Convert an ArcObjects list of fields into a JSON array.
		/// </summary>
		public static JsonObject[] ToJsonArray(this IFields fields, bool detailed = true)
		{
			int count = fields.FieldCount;
			// The output array has the same length and order as the field collection, so index i
			// describes field i.
			JsonObject[] jsonFields = new JsonObject[count];
			for (int i = 0; i < count; i++)
			{
				IField field = fields.Field[i];
				jsonFields[i] = ToJson(field, detailed);
			}
			return jsonFields;
		}


		/// <summary>
		/// Convert an ArcObjects field into a JSON field, extract subset of properties if not detailed.
		/// </summary>
		public static JsonObject ToJson(this IField field, bool detailed)
		{
			// A null field leaves a null slot in the array built by ToJsonArray.
			if (field == null)
				return null;

			// Without detailed, the output has only name, type, alias and, for text-like types,
			// length.
			JsonObject jsonField = ToJsonField(field.Name, field.Type, field.AliasName, field.Length);
			if (detailed)
			{
				jsonField.AddBoolean("editable", field.Editable);
				jsonField.AddBoolean("nullable", field.IsNullable);

				// Don't output values for BLOB, GEOMETRY, RASTER, XML
				if (JsonUtil.IsSimpleJsonType(field.Type))
					jsonField.AddObject("defaultValue", field.DefaultValue);

				// When detailed, the domain key is always present; it is null when there is no
				// domain or the domain is neither coded-value nor range.
				jsonField.AddJsonObject("domain", (field.Domain == null) ? null : ToJson(field.Domain));
			}

			return jsonField;
		}


		/// <summary>
		/// Convenience method to construct a JSON field object.
		/// </summary>
		public static JsonObject ToJsonField(string name, esriFieldType type, string alias = null, int length = 0)
		{
			JsonObject jsonField = new JsonObject();
			jsonField.AddString("name", name);
			jsonField.AddString("type", type.ToString());
			// A null alias falls back to the field name; an empty alias is kept as it is.
			jsonField.AddString("alias", (alias != null) ? alias : name);
			// Length is written only for these types and only when positive, e.g. a string field
			// of length 50 gets "length":50, while an integer field never gets one.
			if ((type == esriFieldType.esriFieldTypeString)
				|| (type == esriFieldType.esriFieldTypeDate)
				|| (type == esriFieldType.esriFieldTypeGlobalID)
				|| (type == esriFieldType.esriFieldTypeGUID)
				|| (type == esriFieldType.esriFieldTypeXML))
			{
				if (length > 0)
					jsonField.AddLong("length", length);
			}
			return jsonField;
		}


		/// <summary>
		/// Convert an ArcObjects enumeration of versions into a JSON array.
		/// </summary>
		public static JsonObject[] ToJsonArray(this IEnumVersionInfo versionEnum, bool ignoreInaccessibleParent = false)
		{
			// Keyed by version name, so a later entry with the same name replaces the earlier one.
			Dictionary<string,JsonObject> rtn = new Dictionary<string,JsonObject>();
			HashSet<string> inaccessibleParents = new HashSet<string>();

			// Reset so the walk starts at the first version even if the enumerator was partly read
			// before.
			versionEnum.Reset();
			IVersionInfo version;
			while ((version = versionEnum.Next()) != null)
			{
				JsonObject jsonVersionInfo = version.ToJson(ignoreInaccessibleParent);
				// Null is returned only when reading the parent threw and the flag is false; such
				// versions are recorded here and left out of the output.
				if (jsonVersionInfo == null)
					inaccessibleParents.Add(version.VersionName);
				else
					rtn[version.VersionName] = jsonVersionInfo;
			}

			List<JsonObject> results = new List<JsonObject>(rtn.Count);
			// With the flag set, ToJson never returns null, so every converted version is kept and
			// no hierarchy check is done.
			if (ignoreInaccessibleParent)
				results.AddRange(rtn.Values);
			else
			{
				// Now validate the hierarchy - filter out where parent is inaccessible
				foreach (var jsonVersion in rtn.Values)
				{
					bool useVersion = true;
					String parent;
					JsonUtil.TryGetStringEx(jsonVersion, "parentVersion", out  parent);
					// Walks up the parent chain and drops the version if any ancestor is in the
					// recorded set. For example, if B's parent couldn't be read, C has parent B
					// and D has parent C, then D's walk goes C, then B, finds B and drops D.
					while (!String.IsNullOrEmpty(parent))
					{
						if (inaccessibleParents.Contains(parent))
						{
							useVersion = false;
							break;
						}
						JsonObject jsonParent;
						// A parent that isn't among the converted versions ends the walk, and the
						// version is kept.
						if (!rtn.TryGetValue(parent, out jsonParent) || (jsonParent == null))
							break;
						JsonUtil.TryGetStringEx(jsonParent, "parentVersion", out  parent);
					}

					if (useVersion)
						results.Add(jsonVersion);
				}
			}

			return results.ToArray();
		}


		/// <summary>
		/// Convert an ArcObjects version into a JSON version, return null if can't convert it.
		/// </summary>
		public static JsonObject ToJson(this IVersionInfo versionInfo, bool ignoreInaccessibleParent = false)
		{
			String parentName = null;
			// Reading Parent can throw when the current user can't access the parent.
			try
			{
				var parent = versionInfo.Parent;
				if (parent != null)
					parentName = parent.VersionName;
			}
			catch
			{
				// Parent isn't accessible from the current user
				//  will return null if ignoreInaccessibleParent = false
				if (!ignoreInaccessibleParent)
					return null;
			}

			JsonObject jsonVersion = new JsonObject();
			jsonVersion.AddString("name", versionInfo.VersionName);
			jsonVersion.AddString("description", versionInfo.Description);
			jsonVersion.AddString("access", versionInfo.Access.ToString());
			// parentVersion is null for a root version, or when the parent couldn't be read but
			// the flag allowed the version.
			jsonVersion.AddString("parentVersion", parentName);
			return jsonVersion;
		}



		/// <summary>
		/// Convert an ArcObjects domain into a JSON domain.
		/// </summary>
		internal static JsonObject ToJson(this IDomain domain)
		{
			JsonObject jsonDomain = null;
			// Only coded-value and range domains produce output; any other domain gives null.
			if (domain is ICodedValueDomain)
			{
				ICodedValueDomain cvd = (ICodedValueDomain)domain;
				int codeCount = cvd.CodeCount;
				List<JsonObject> codedValues = new List<JsonObject>(codeCount);
				for (int i = 0; i < codeCount; i++)
				{
					JsonObject jsonCodedValue = new JsonObject();
					jsonCodedValue.AddString("name", cvd.Name[i]);
					// Names and codes are paired by index, and each code keeps its stored value's
					// runtime type.
					jsonCodedValue.AddObject("code", cvd.Value[i]);
					codedValues.Add(jsonCodedValue);
				}
				jsonDomain = new JsonObject();
				jsonDomain.AddString("type", "codedValue");
				jsonDomain.AddString("name", domain.Name);
				jsonDomain.AddArray("codedValues", codedValues.ToArray());
			}
			else if (domain is IRangeDomain)
			{
				IRangeDomain rd = (IRangeDomain)domain;
				jsonDomain = new JsonObject();
				jsonDomain.AddString("type", "range");
				jsonDomain.AddString("name", domain.Name);

				if (domain.FieldType == esriFieldType.esriFieldTypeDate)
				{
					// A null date bound becomes DateTime.MinValue or MaxValue before conversion to
					// UTC milliseconds; non-date ranges output their raw values.
					DateTime min = rd.MinValue.ToNullableDateTime() ?? DateTime.MinValue;
					DateTime max = rd.MaxValue.ToNullableDateTime() ?? DateTime.MaxValue;
					jsonDomain.AddArray("range", new object[] { min.ToUtcMilliseconds(), max.ToUtcMilliseconds() });
				}
				else
					jsonDomain.AddArray("range", new object[] { rd.MinValue, rd.MaxValue } );
			}

			return jsonDomain;
		}

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Convenience method for converting an ArcObjects IGeometry to ArcGIS JSON with
		/// optional generalization and densification for true-curves (arcs, circles, etc.)
		/// </summary>
		public static JsonObject ToJson(this IGeometry geom, bool includeSpatialRef = false, double? maxAllowableOffset = null)
		{
			// A null or empty geometry returns null before anything is generalized.
			if (geom.IsNullOrEmpty())
				return null;

			IPolycurve polycurve = geom as IPolycurve;
			// The polycurve is the same object as geom, so generalizing changes the caller's
			// geometry too.
			if (maxAllowableOffset.HasValue && (polycurve != null))
			{
				try
				{
					// Generalize to reduce the number of vertices to return in the response
					polycurve.Generalize(maxAllowableOffset.Value);
				}
				catch (Exception e)
				{
					// On failure the error is logged and conversion goes on with the ungeneralized
					// shape.
					_logger.ErrorException("Unable to generalize geometry with maxAllowableOffset = " + maxAllowableOffset, e);
				}
			}

			JsonObject geomResult = null;
			try
			{
				// The first attempt converts the geometry as it is; any exception sends it to the
				// densify fallback.
				geomResult = Conversion.ToJsonObject(geom, includeSpatialRef);
			}
			catch
			{
				try
				{
					// Densify true-curves to enable output ArcGIS JSON
					if (polycurve != null)
					{
						// The densified shape is generalized again, so the requested offset also
						// applies to the new vertices.
						polycurve.Densify(-1, 0);
						if (maxAllowableOffset.HasValue)
							polycurve.Generalize(maxAllowableOffset.Value);

						// A geometry that isn't a polycurve and fails the first conversion gets no
						// retry, so the result stays null.
						geomResult = Conversion.ToJsonObject(geom, includeSpatialRef);
					}
				}
				catch (Exception e)
				{
					// When the fallback also fails, the error is logged and null is returned.
					_logger.ErrorException("Unable to densify true-curve geometry or generalize with maxAllowableOffset = " + maxAllowableOffset, e);
				}
			}
			return geomResult;
		}

		/// <summary>
		/// Convenience method for converting a LocatingError enum value to its' JSON (i.e. string)
		/// representation.
		/// </summary>
		public static String ToJson(LocatingError value)
		{
			// Each listed member maps to its name with an "esriLocating" prefix; any other value
			// maps to "esriLocatingUnknown".
			switch (value)
			{
				case LocatingError.LocatingOK:
					return "esriLocatingOK";
				case LocatingError.InvalidRouteId:
					return "esriLocatingInvalidRouteId";
				case LocatingError.InvalidMeasure:
					return "esriLocatingInvalidMeasure";
				case LocatingError.CannotFindRoute:
					return "esriLocatingCannotFindRoute";
				case LocatingError.RouteShapeEmpty:
					return "esriLocatingRouteShapeEmpty";
				case LocatingError.RouteMeasuresNull:
					return "esriLocatingRouteMeasuresNull";
				case LocatingError.RouteNotMAware:
					return "esriLocatingRouteNotMAware";
				case LocatingError.MultipleLocation:
					return "esriLocatingMultipleLocation";
				case LocatingError.NullExtent:
					return "esriLocatingNullExtent";
				case LocatingError.CannotFindLocation:
					return "esriLocatingCannotFindLocation";
				case LocatingError.CannotFindExtent:
					return "esriLocatingCannotFindExtent";
				case LocatingError.FromPartialMatch:
					return "esriLocatingFromPartialMatch";
				case LocatingError.ToPartialMatch:
					return "esriLocatingToPartialMatch";
				case LocatingError.FromToPartialMatch:
					return "esriLocatingFromToPartialMatch";
				case LocatingError.CannotFindParentEvent:
					return "esriLocatingCannotFindParentEvent";
				case LocatingError.ParentEventInvalidMeasure:
					return "esriLocatingParentEventInvalidMeasure";
				case LocatingError.ParentEventInvalidLength:
					return "esriLocatingParentEventInvalidLength";
				case LocatingError.InvalidXYLocation:
					return "esriLocatingInvalidXYLocation";
				case LocatingError.InvalidReferentMethod:
					return "esriLocatingInvalidReferentMethod";
				case LocatingError.FromReferentNotFound:
					return "esriLocatingFromReferentNotFound";
				case LocatingError.ToReferentNotFound:
					return "esriLocatingToReferentNotFound";
				case LocatingError.FromToReferentsNotFound:
					return "esriLocatingFromToReferentsNotFound";
				case LocatingError.InvalidDates:
					return "esriLocatingInvalidDates";
				case LocatingError.InvalidLineId:
					return "esriLocatingInvalidLineId";
				case LocatingError.DifferentLineIds:
					return "esriLocatingDifferentLineIds";
				case LocatingError.InvalidLineOrder:
					return "esriLocatingInvalidLineOrder";
				case LocatingError.ReversedLineOrder:
					return "esriLocatingReversedLineOrder";
				default:
					return "esriLocatingUnknown";
			}
		}
	}
}
