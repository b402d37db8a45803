using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using System;
using System.Text;

using ExtensionMethods = ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;

namespace ESRI.Solutions.LRSServer
{
	public static class JsonUtil
	{
		public static byte[] EncodeResponse(object response)
		{
			string jsonResponse = null;
			// Bytes that are already encoded are passed through unchanged. Other values become
			// UTF-8 text, and null becomes "{}", so the body is never empty.
			if (response is byte[])
				return (byte[])response;

			var jsonObj = response as JsonObject;
			if (jsonObj != null)
				jsonResponse = jsonObj.ToJson();
			else if (response != null)
				jsonResponse = response.ToString();
			else
				jsonResponse = "{}";

			return Encoding.UTF8.GetBytes(jsonResponse);
		}

		public static void AddNull(this JsonObject jsonObj, string name)
		{
			jsonObj.AddObject(name, null);
		}

		public static void AddLongEx(this JsonObject jsonObj, string name, long? value)
		{
			if (!value.HasValue)
				AddNull(jsonObj, name);
			else
				jsonObj.AddLong(name, value.Value);
		}
		public static void AddDoubleEx(this JsonObject jsonObj, string name, double? value)
		{
			// JSON has no literal for NaN or Infinity, so these are written as null.
			if (!value.HasValue || value.Value.IsNaNOrInfinity())
				AddNull(jsonObj, name);
			else
				jsonObj.AddDouble(name, value.Value);
		}
		public static void AddDateEx(this JsonObject jsonObj, string name, DateTime? dateTime)
		{
			if (!dateTime.HasValue)
				AddNull(jsonObj, name);
			else
				jsonObj.AddDate(name, dateTime.Value);
		}
		public static void AddStringIfNotEmpty(this JsonObject jsonObj, string name, string value)
		{
			// A null or empty value omits the property entirely instead of writing null.
			if (!String.IsNullOrEmpty(value))
				jsonObj.AddString(name, value);
		}

		public static bool TryGetStringEx(this JsonObject jsonObj, string name, out string value, string defaultValue = null)
		{
			// Numbers and booleans are also accepted and turned into text with Convert.ToString.
			// For example, 42 becomes "42" and true becomes "True", and doubles are formatted in
			// the current culture. Objects and arrays fall through to defaultValue with a false
			// result.
			if (jsonObj.TryGetString(name, out value))
				return true;

			// Default value is currently returned if there is not a matching string value, even if name value exists but
			//	is not a string or convertible to a string.
			if (!jsonObj.Exists(name))
			{
				value = defaultValue;
				return false;
			}

			long? longValue;
			if (jsonObj.TryGetAsLong(name, out longValue))
			{
				value = Convert.ToString(longValue);
				return true;
			}

			double? doubleValue;
			if (jsonObj.TryGetAsDouble(name, out doubleValue))
			{
				value = Convert.ToString(doubleValue);
				return true;
			}

			bool? boolValue;
			if (jsonObj.TryGetAsBoolean(name, out boolValue))
			{
				value = Convert.ToString(boolValue);
				return true;
			}

			value = defaultValue;
			return false;
		}

		public static bool TryGetSpatialReference(this JsonObject jsonObj, string name, out ISpatialReference spatialRef)
		{
			spatialRef = null;
			try
			{
				long? wkid;
				// A numeric value is looked up as a wkid. A nested object is parsed as a spatial
				// reference. Errors are logged, and the result is true only when a spatial
				// reference was produced.
				if (jsonObj.TryGetAsLong(name, out wkid) && wkid.HasValue)
				{
					IGeometryServer geomServer = new ESRI.ArcGIS.Geodatabase.GeometryServerClass();
					spatialRef = geomServer.FindSRByWKID(String.Empty, (int)wkid.Value, -1, true, true);
				}
				else
				{
					JsonObject jsonObject;
					if (jsonObj.TryGetJsonObject(name, out jsonObject) && (jsonObject != null))
					{
						spatialRef = Conversion.ToSpatialReference(jsonObject.ToJson());
					}
				}
			}
			catch (Exception ex)
			{
				LrsRestContext.LogErrorMessage("Invalid spatial reference in REST API parameter '" + name + "'. " + ex.ToString());
			}
			return (spatialRef != null);
		}

		/// <summary>
		/// Determines if the field type is a "simple" (i.e. JSON compatible) type that has a default value.
		/// </summary>
		/// <param name="fieldType"></param>
		/// <returns></returns>
		public static bool IsSimpleJsonType(this esriFieldType fieldType)
		{
			return (fieldType == esriFieldType.esriFieldTypeString)
				|| (fieldType == esriFieldType.esriFieldTypeDouble)
				|| (fieldType == esriFieldType.esriFieldTypeInteger)
				|| (fieldType == esriFieldType.esriFieldTypeOID)
				|| (fieldType == esriFieldType.esriFieldTypeSingle)
				|| (fieldType == esriFieldType.esriFieldTypeDate)
				|| (fieldType == esriFieldType.esriFieldTypeSmallInteger)
				|| (fieldType == esriFieldType.esriFieldTypeGUID)
				|| (fieldType == esriFieldType.esriFieldTypeGlobalID);
		}

		/// <summary>
		/// Convenience method to get a JsonObject dictionary entry as a corresponding row value.
		/// Handles basic data type conversions and NULL, e.g. for SQL insert statements.
		/// </summary>
		public static object GetAsRowValue(this JsonObject jsonObj, FieldInfo field, out bool isInvalidType)
		{
			return GetAsRowValue(jsonObj, field.Name, field.Type, out isInvalidType);
		}

		/// <summary>
		/// Convenience method to get a JsonObject dictionary entry as a corresponding row value.
		/// Handles basic data type conversions and NULL, e.g. for SQL insert statements.
		/// </summary>
		public static object GetAsRowValue(this JsonObject jsonObj, string name, esriFieldType fieldType, out bool isInvalidType)
		{
			isInvalidType = false;
			object rowValue = DBNull.Value;
			// A missing or null entry becomes DBNull.Value. A type mismatch is only flagged, and
			// conversion is still tried. For example, the number 7 for a String field gives "7"
			// with isInvalidType true, while "abc" for an Integer gives DBNull. Field types
			// outside the switch always give DBNull and are flagged.
			if (jsonObj.Exists(name) && !jsonObj.IsNull(name))
			{
				if (!IsMatchingDataType(jsonObj, name, fieldType))
					isInvalidType = true;

				switch(fieldType)
				{
					case esriFieldType.esriFieldTypeString:
					case esriFieldType.esriFieldTypeGUID:
					case esriFieldType.esriFieldTypeGlobalID:
					{
						string value;
						jsonObj.TryGetStringEx(name, out value);
						rowValue = value;
						break;
					}
					case esriFieldType.esriFieldTypeInteger:
					case esriFieldType.esriFieldTypeOID:
					case esriFieldType.esriFieldTypeSmallInteger:
					{
						long? value;
						jsonObj.TryGetAsLong(name, out value);
						if (value.HasValue)
							rowValue = value.Value;
						break;
					}
					case esriFieldType.esriFieldTypeDouble:
					case esriFieldType.esriFieldTypeSingle:
					{
						double? value;
						jsonObj.TryGetAsDouble(name, out value);
						if (value.HasValue)
							rowValue = value.Value;
						break;
					}
					case esriFieldType.esriFieldTypeDate:
					{
						DateTime? value;
						jsonObj.TryGetAsDate(name, out value);
						if (value.HasValue)
							rowValue = value.Value;
						break;
					}
				}
			}

			return rowValue;
		}

		/// <summary>
		/// Convenience method for checking if a JsonObject dictionary contains a defined (i.e. 'not empty') entry.
		/// </summary>
		public static bool IsAttributeDefined(this JsonObject jsonObj, string name)
		{
			if (String.IsNullOrEmpty(name))
				return false;

			if (!jsonObj.Exists(name) || jsonObj.IsNull(name))
				return false;

			object objValue;
			if (!jsonObj.TryGetObject(name, out objValue))
				return false;

			string strValue = objValue as string;
			// Only the empty string counts as undefined. Whitespace, 0 and false count as defined.
			if ((strValue != null) && String.IsNullOrEmpty(strValue))
				return false;

			return true;
		}

		/// <summary>
		/// Convenience method for checking if a JsonObject dictionary value is a basic data type (or NULL).
		/// </summary>
		public static bool IsMatchingType(this JsonObject jsonObj, string name, esriFieldType fieldType)
		{
			// We don't check if the field exists, or if it's employing a default or null values, etc.
			return (!jsonObj.Exists(name) || jsonObj.IsNull(name))
				|| IsMatchingDataType(jsonObj, name, fieldType);
		}

		private static bool IsMatchingDataType(JsonObject jsonObj, string name, esriFieldType fieldType)
		{
			object value;
			jsonObj.TryGetObject(name, out value);

			switch(fieldType)
			{
				case esriFieldType.esriFieldTypeString:
				case esriFieldType.esriFieldTypeGUID:
				case esriFieldType.esriFieldTypeGlobalID:
					return (value is string);
				case esriFieldType.esriFieldTypeInteger:
				case esriFieldType.esriFieldTypeOID:
				case esriFieldType.esriFieldTypeSmallInteger:
				// Date fields accept only integer numbers. Double and Single accept both
				// floating-point and integer values.
				case esriFieldType.esriFieldTypeDate:
					return ((value is int) || (value is long) || (value is short) ||
						(value is uint) || (value is ulong) || (value is ushort));
				case esriFieldType.esriFieldTypeDouble:
				case esriFieldType.esriFieldTypeSingle:
					return ((value is double) || (value is float) || (value is Decimal) ||
						(value is int) || (value is long) || (value is short) ||
						(value is uint) || (value is ulong) || (value is ushort));
				default:
					return false;
			}
		}
	}
}
