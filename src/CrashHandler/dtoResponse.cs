/*
 * JSON response objects that use Newtonsoft.Json's default settings. GetJson serializes the
 * runtime object, so a dtoTraceLogResponse writes out its Success, SendUrl and LogId.
 */
using System.IO;
using Newtonsoft.Json;

namespace IxneVia.Client.CrashHandler {
  public class dtoResponse {
    public string GetJson() {
      var jsonSerializer = new JsonSerializer();
      TextWriter textWriter = new StringWriter();
      jsonSerializer.Serialize(textWriter, this);
      return textWriter.ToString();
    }
  }

  public class dtoTraceLogResponse : dtoResponse {
    public bool Success;
    public string SendUrl;
    /// <summary>
    /// Nullable, so a response without a log id reads back as null instead of 0.
    /// </summary>
    public int? LogId;

    public static dtoTraceLogResponse GetFromJson(string json) {
      var jsonSerializer = new JsonSerializer();
      JsonReader jsonReader = new JsonTextReader(new StringReader(json));
      return (dtoTraceLogResponse)jsonSerializer.Deserialize(jsonReader, typeof(dtoTraceLogResponse));
    }
  }
}
