/*
 * Reads and writes the client's version record as LitJson JSON: one Version_Date object under each
 * of three keys. parseString replaces all three fields from the text. write emits them as a
 * pretty-printed object in a fixed key order.
 */
using LitJson;

/// <summary>
/// The client's version.txt: {"version": V, "allInOneVersion": V, "lastlyUpdated": V}, each V a
/// Version_Date object.
/// </summary>
public class VersionInfoForClient
{
    const string KeyVersion = "version";
    const string KeyAllInOneVersion = "allInOneVersion";
    const string KeyLastlyUpdated = "lastlyUpdated";

    /// <summary>
    /// Until parseString runs, all three are 0.0.0 with empty note lists, and write emits those.
    /// </summary>
    public Version_Date version = new Version_Date();
    public Version_Date allInOneVersion = new Version_Date();
    public Version_Date lastlyUpdated = new Version_Date();

    public void parseString(string text)
    {
        JsonData data = JsonMapper.ToObject(text);
        version = Version_Date.FromJson(data[KeyVersion]);
        allInOneVersion = Version_Date.FromJson(data[KeyAllInOneVersion]);
        lastlyUpdated = Version_Date.FromJson(data[KeyLastlyUpdated]);
    }

    public string write()
    {
        JsonWriter writer = new JsonWriter();
        writer.PrettyPrint = true;
        writer.WriteObjectStart();
        writer.WritePropertyName(KeyVersion);
        version.WriteJson(writer);
        writer.WritePropertyName(KeyAllInOneVersion);
        allInOneVersion.WriteJson(writer);
        writer.WritePropertyName(KeyLastlyUpdated);
        lastlyUpdated.WriteJson(writer);
        writer.WriteObjectEnd();
        return writer.ToString();
    }
}
