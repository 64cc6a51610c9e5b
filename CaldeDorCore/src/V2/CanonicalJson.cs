/*
 * Parses JSON under size, depth and shape limits and writes a canonical text form: keys in ordinal
 * order, no whitespace, and only safe integers as numbers. Parse runs Serialize once as a
 * validation pass, so a document it returns can be serialized without error. Fields then checks
 * that an object has exactly the expected property names.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace CaldeDor.Core.V2;
public static class StrictJson {
 public const int MaxBytes=32768;
 /// <summary>
 /// The caller owns the returned document and must dispose it; a rejected document is disposed here
 /// before the exception is rethrown.
 /// </summary>
 public static JsonDocument Parse(string json) { if(System.Text.Encoding.UTF8.GetByteCount(json)>MaxBytes) throw new InvalidDataException("Oversized JSON."); var doc=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=8}); try { CanonicalJson.Serialize(doc.RootElement); return doc; } catch { doc.Dispose(); throw; } }
 /// <summary>
 /// Both name lists are sorted before comparison, so order is ignored, but an extra, missing or
 /// repeated name fails.
 /// </summary>
 public static void Fields(JsonElement element,params string[] names) { if(element.ValueKind!=JsonValueKind.Object||!element.EnumerateObject().Select(p=>p.Name).OrderBy(x=>x,StringComparer.Ordinal).SequenceEqual(names.OrderBy(x=>x,StringComparer.Ordinal))) throw new InvalidDataException("Unexpected or missing fields."); }
}
public static class CanonicalJson {
 public static string Serialize(JsonElement element){var b=new StringBuilder();Write(element,b);return b.ToString();}
 /// <summary>
 /// Numbers must pass TryGetInt64 and stay within plus or minus 2^53−1, so fractions and larger
 /// values are rejected. Duplicate keys throw instead of keeping one value.
 /// </summary>
 static void Write(JsonElement v,StringBuilder o){switch(v.ValueKind){case JsonValueKind.Object:var props=v.EnumerateObject().ToArray();if(props.Select(p=>p.Name).Distinct(StringComparer.Ordinal).Count()!=props.Length)throw new InvalidDataException("Duplicate JSON key.");o.Append('{');bool first=true;foreach(var p in props.OrderBy(p=>p.Name,StringComparer.Ordinal)){if(!first)o.Append(',');first=false;String(p.Name,o);o.Append(':');Write(p.Value,o);}o.Append('}');break;case JsonValueKind.Array:o.Append('[');first=true;foreach(var item in v.EnumerateArray()){if(!first)o.Append(',');first=false;Write(item,o);}o.Append(']');break;case JsonValueKind.String:String(v.GetString()!,o);break;case JsonValueKind.Number:if(!v.TryGetInt64(out long n)||n<-9007199254740991L||n>9007199254740991L)throw new InvalidDataException("Only safe integers are supported.");o.Append(n.ToString(CultureInfo.InvariantCulture));break;case JsonValueKind.True:o.Append("true");break;case JsonValueKind.False:o.Append("false");break;case JsonValueKind.Null:o.Append("null");break;default:throw new InvalidDataException("Invalid JSON value.");}}
 static void String(string value,StringBuilder o){o.Append('"');for(int i=0;i<value.Length;i++){char c=value[i];switch(c){case '"':o.Append("\\\"");continue;case '\\':o.Append("\\\\");continue;case '\b':o.Append("\\b");continue;case '\t':o.Append("\\t");continue;case '\n':o.Append("\\n");continue;case '\f':o.Append("\\f");continue;case '\r':o.Append("\\r");continue;case '\v':break;}if(c<' '){o.Append("\\u").Append(((int)c).ToString("x4"));}else if(char.IsHighSurrogate(c)){if(i+1>=value.Length||!char.IsLowSurrogate(value[i+1]))throw new InvalidDataException("Invalid Unicode.");o.Append(c).Append(value[++i]);}else if(char.IsLowSurrogate(c))throw new InvalidDataException("Invalid Unicode.");else o.Append(c);}o.Append('"');}
}
